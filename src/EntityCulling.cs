/*
 * Culls GPU-instanced factory entities on worker threads instead of with the game's compute
 * shaders, then feeds the results to the game's own renderers. Launch takes a snapshot of the
 * camera, planet and LOD inputs, registers each renderer as a Target split into 1024-instance
 * chunks, and starts Cull over every chunk; BeforeRender launches again when that snapshot no
 * longer matches. While a patched Render method runs with arguments matching the snapshot, its
 * compute-shader calls are redirected: the parameter setters are skipped, and Dispatch waits for
 * the workers, merges each LOD's chunk lists and uploads them to the batch id buffers. Empty LOD
 * batches are skipped, and AfterRender waits for the workers and clears the per-frame state.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FenneLor
{
    static class EntityCulling
    {
        public static bool Enabled = true;
        static readonly int LodMulId = Shader.PropertyToID("_Global_LOD_Culling_Mul");

        /// <summary>
        /// Per-renderer culling state, kept in Targets for as long as its renderer lives and reused
        /// across frames.
        /// </summary>
        sealed class Target
        {
            public ObjectRenderer Renderer;
            public float CullingRadius;
            /// <summary>
            /// Per LOD, the visible instance indices; chunk k writes only into the slice starting
            /// at k * ChunkSize, so chunks never overlap.
            /// </summary>
            public readonly uint[][] Lists = new uint[MaxLods][];
            /// <summary>
            /// MaxLods entries per chunk, each the number of indices that chunk wrote into that
            /// LOD's slice.
            /// </summary>
            public int[] ChunkCounts = new int[MaxLods];
            public int FirstChunk;
            public int ChunkCount;
            /// <summary>
            /// Visible count per LOD after merging and clamping to the id buffer, read by Empty to
            /// skip batches.
            /// </summary>
            public readonly int[] Counts = new int[MaxLods];
            /// <summary>
            /// Set per LOD when a shadow-casting batch has no instance in cascade buckets 0 through
            /// 3, so RenderBatch draws it with castShadow at 0.
            /// </summary>
            public readonly bool[] Shadowless = new bool[MaxLods];
            public bool Shadows;
            /// <summary>
            /// Cascade bucket of each entry in Lists, at the same index.
            /// </summary>
            public readonly byte[][] Cascade = new byte[MaxLods][];
            /// <summary>
            /// Per LOD, the chunk slices packed end to end; with shadows they are also grouped by
            /// cascade.
            /// </summary>
            public readonly uint[][] Merged = new uint[MaxLods][];
            public readonly CascadeCounts[] CascadeCounts = new CascadeCounts[MaxLods];
            /// <summary>
            /// Caster height and footprint radius from the LOD mesh bounds, worked out once because
            /// Measured stays set.
            /// </summary>
            public float Height, Radius;
            public bool Measured;
            /// <summary>
            /// Frame of the last Add; RenderPatch ignores a target that was not added this frame.
            /// </summary>
            public int Frame = -1;
        }

        const int ChunkSize = 1024;
        const int MaxLods = 4;

        /// <summary>
        /// Weak keys let a renderer be collected without this table keeping it alive.
        /// </summary>
        static readonly ConditionalWeakTable<ObjectRenderer, Target> Targets = new ConditionalWeakTable<ObjectRenderer, Target>();
        static readonly List<Target> Job = new List<Target>();
        /// <summary>
        /// Work items of (target, first instance, end instance, chunk index); RunChunk reads them
        /// by index.
        /// </summary>
        static readonly List<(Target, int, int, int)> Chunks = new List<(Target, int, int, int)>();
        static Vector3 _eye, _fwd;
        static float _cullDot, _radius, _lodMul;
        static Cascades _cascades;
        static Target _current;

        /// <summary>
        /// Frame number and manager of the last launch, so BeforeRender can skip a second launch in
        /// the same frame.
        /// </summary>
        static int _launched = -1;
        static GPUInstancingManager _launchedFor;
        static Vector3 _lastEye;
        static Quaternion _lastRot;
        static float _lastFov;
        /// <summary>
        /// False until a first pose is stored, so the first launch sees no motion.
        /// </summary>
        static bool _posed;

        public static void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(EntityCulling));
            harmony.CreateClassProcessor(typeof(RenderPatch)).Patch();
        }

        /// <summary>
        /// Starting the cull early gives the workers time to run before GPUInstancingManager.Render
        /// needs the results.
        /// </summary>
        public static void BeginFrame()
        {
            var gpui = GameMain.localPlanet?.factoryModel?.gpuiManager;
            if (Enabled && gpui?.activeFactory != null) Launch(gpui);
        }

        [HarmonyPatch(typeof(GPUInstancingManager), "Render"), HarmonyPrefix]
        static void BeforeRender(GPUInstancingManager __instance)
        {
            // With culling off, workers still running must finish before the lists are dropped,
            // since Cull writes into them.
            if (!Enabled || __instance.activeFactory == null)
            {
                Workers.Wait(Workers.Entities);
                Job.Clear();
                Chunks.Clear();
                return;
            }

            // Launches again when the camera or LOD scale changed since BeginFrame, or BeginFrame
            // did not launch for this manager this frame.
            if (_launched != Time.frameCount || _launchedFor != __instance
                || Inputs(__instance) != (_eye, _fwd, _cullDot, _radius, _lodMul)) Launch(__instance);
        }

        /// <summary>
        /// The tangent of half the vertical FOV times aspect gives the horizontal half-angle,
        /// widened by 5%; e.g. 60° at 16:9 gives tan 1.078, an angle near 47°, and a cosine near
        /// 0.68 used as the view-cone threshold.
        /// </summary>
        static (Vector3 eye, Vector3 fwd, float dot, float radius, float lodMul) Inputs(GPUInstancingManager gpui)
        {
            var cam = GameCamera.main;
            float tan = Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f) * cam.aspect * 1.05f;
            return (cam.transform.position, cam.transform.forward, Mathf.Cos(Mathf.Atan(tan)),
                gpui.activePlanet.realRadius, Shader.GetGlobalFloat(LodMulId));
        }

        static void Launch(GPUInstancingManager gpui)
        {
            // The previous job still writes into the shared lists, so it must finish before Job
            // and Chunks are reset.
            Workers.Wait(Workers.Entities);
            Job.Clear();
            Chunks.Clear();

            var planet = gpui.activePlanet;
            (_eye, _fwd, _cullDot, _radius, _lodMul) = Inputs(gpui);

            var cam = GameCamera.main;
            var rot = cam.transform.rotation;
            // Rotation in degrees plus FOV change since the last launch; both are zero on the
            // first launch.
            float turn = _posed ? Quaternion.Angle(_lastRot, rot) + Mathf.Abs(cam.fieldOfView - _lastFov) : 0f;
            float move = _posed ? (_eye - _lastEye).magnitude : 0f;
            _lastEye = _eye;
            _lastRot = rot;
            _lastFov = cam.fieldOfView;
            _posed = true;
            // The cascade margins grow with motion; e.g. a move of 2 units and a turn of 3° give 4
            // and 6.5.
            _cascades = new Cascades(cam, FrameCulling.LightDirection(), _radius - 5f, move * 1.5f + 1f, turn * 1.5f + 2f);

            float baseRadius = LDB.themes.Select(planet.theme).CullingRadius;
            // In sandbox mode, vegetation and veins use a culling radius 10 smaller than the
            // theme's.
            float sandboxRadius = GameMain.data.gameDesc.isSandboxMode ? baseRadius - 10f : baseRadius;
            var renderers = gpui.objectRenderers;
            var prebuilds = gpui.prebuildRenderers;
            for (int i = 0; i < renderers.Length; i++)
            {
                float radius = baseRadius;
                var r = renderers[i];
                if (r != null)
                {
                    var type = gpui.objectTypes[i];
                    if (type == EObjectType.Vegetable || type == EObjectType.Vein) radius = sandboxRadius;
                    Add(r, radius);
                }
                // The prebuild renderer of the same slot shares the radius, which stays the base
                // radius whenever the slot has no object renderer.
                if (prebuilds[i] != null) Add(prebuilds[i], radius);
            }

            _launched = Time.frameCount;
            _launchedFor = gpui;
            if (Chunks.Count > 0) Workers.Begin(Workers.Entities, Chunks.Count, RunChunk);
        }

        static void Add(ObjectRenderer r, float cullingRadius)
        {
            // Renderers with at most one used slot, or with no LOD data, are left out of Job and
            // keep the game's own path.
            if (r.instCursor <= 1 || r.lodBatches == null || r.objectDesc == null || r.objectDesc.lodCount == 0) return;

            var t = Targets.GetValue(r, key => new Target { Renderer = key });
            t.CullingRadius = cullingRadius;
            t.Frame = Time.frameCount;

            // The cursor may run past the pool, so the scan stops at the pool's length.
            int count = Math.Min(r.instCursor, r.instPool.Length);

            if (!t.Measured)
            {
                float height = r.objectDesc.cullingHeight;
                float footprint = 0f;
                for (int j = 0; j < r.objectDesc.lodCount; j++)
                {
                    var b = r.objectDesc.lodMeshes[j].bounds;
                    height = Mathf.Max(height, b.max.y);
                    // Footprint is the largest xz distance from the origin to a corner of the
                    // bounds, taken over all LOD meshes.
                    footprint = Mathf.Max(footprint, Mathf.Sqrt(Mathf.Max(b.min.x * b.min.x, b.max.x * b.max.x)
                        + Mathf.Max(b.min.z * b.min.z, b.max.z * b.max.z)));
                }

                t.Height = height;
                t.Radius = footprint + 1f;
                switch (r)
                {
                    case VegeRenderer: t.Height *= 3f; t.Radius *= 3f; break;
                    case InserterRenderer: t.Radius += 5f; break;
                }

                t.Measured = true;
            }

            // A renderer with no shadows skips the cascades.
            t.Shadows = false;
            // Shadows stay off when the cascades are not valid, which makes Merge take its plain
            // concatenation path.
            if (_cascades.Valid) foreach (var batch in r.lodBatches) t.Shadows |= batch.castShadow > 0;

            for (int lod = 0; lod < Math.Min(r.objectDesc.lodCount, MaxLods); lod++)
            {
                // Lists, Merged and Cascade are grown together to the pool length so that every
                // index a chunk can write fits in all three.
                if (t.Lists[lod] == null || t.Lists[lod].Length < r.instPool.Length)
                {
                    t.Lists[lod] = new uint[r.instPool.Length];
                    t.Merged[lod] = new uint[r.instPool.Length];
                    t.Cascade[lod] = new byte[r.instPool.Length];
                }
            }

            t.FirstChunk = Chunks.Count;
            // Rounds up; e.g. 2500 instances give 3 chunks covering 0-1024, 1024-2048 and
            // 2048-2500.
            t.ChunkCount = (count + ChunkSize - 1) / ChunkSize;
            if (t.ChunkCounts.Length < t.ChunkCount * MaxLods) t.ChunkCounts = new int[t.ChunkCount * MaxLods];
            for (int i = 0; i < t.ChunkCount; i++)
                Chunks.Add((t, i * ChunkSize, Math.Min(count, (i + 1) * ChunkSize), i));
            Job.Add(t);
        }

        [HarmonyPatch(typeof(ObjectRenderer), "Free"), HarmonyPostfix]
        static void Free(ObjectRenderer __instance)
        {
            if (!Targets.TryGetValue(__instance, out var t)) return;
            // Cascade count buffers are released before the entry is dropped, as no later Dispatch
            // can reach them.
            foreach (var counts in t.CascadeCounts) counts?.Release();
            Targets.Remove(__instance);
        }

        [HarmonyPatch(typeof(GPUInstancingManager), "Render"), HarmonyPostfix]
        static void AfterRender()
        {
            Workers.Wait(Workers.Entities);
            Job.Clear();
            Chunks.Clear();
            _current = null;
        }

        /// <summary>
        /// Scratch counters for Merge, one per cascade value 0 through Cascades.Count; shared
        /// because Merge runs only from Dispatch.
        /// </summary>
        static readonly int[] Bucket = new int[Cascades.Count + 1];

        static readonly Action<int> RunChunk = i =>
        {
            var (t, start, end, chunk) = Chunks[i];
            Cull(t, start, end, chunk);
        };

        static unsafe void Cull(Target t, int start, int end, int chunk)
        {
            var r = t.Renderer;
            var desc = r.objectDesc;
            int lodCount = Math.Min(desc.lodCount, MaxLods);
            float height = desc.cullingHeight;

            float eyex = _eye.x, eyey = _eye.y, eyez = _eye.z;
            float fwdx = _fwd.x, fwdy = _fwd.y, fwdz = _fwd.z;
            // Reach is the planet radius plus the renderer's culling radius, the sphere used for
            // the horizon test.
            float cullDot = _cullDot, planetRadius = _radius, reach = planetRadius + t.CullingRadius;
            float reachSq = reach * reach, eyeSq = eyex * eyex + eyey * eyey + eyez * eyez;
            bool eyeInside = reachSq >= eyeSq;   // the eye is inside the planet's own sphere

            float lodMul = _lodMul;
            // Squared LOD distances scaled by the global LOD multiplier, compared with squared eye
            // distance so no square root is needed.
            float lod0 = desc.lodDistances[0] * desc.lodDistances[0] * lodMul;
            // LODs the mesh lacks get -1, which no squared distance is below, so their branches
            // are never taken.
            float lod1 = lodCount > 1 ? desc.lodDistances[1] * desc.lodDistances[1] * lodMul : -1f;
            float lod2 = lodCount > 2 ? desc.lodDistances[2] * desc.lodDistances[2] * lodMul : -1f;
            float lod3 = lodCount > 3 ? desc.lodDistances[3] * desc.lodDistances[3] * lodMul : -1f;

            int c0 = start, c1 = start, c2 = start, c3 = start;
            var l0 = t.Lists[0];
            // Missing LODs alias LOD 0's arrays; they are never written, because their thresholds
            // are -1.
            var l1 = lodCount > 1 ? t.Lists[1] : l0;
            var l2 = lodCount > 2 ? t.Lists[2] : l0;
            var l3 = lodCount > 3 ? t.Lists[3] : l0;

            var g0 = t.Cascade[0];
            var g1 = lodCount > 1 ? t.Cascade[1] : g0;
            var g2 = lodCount > 2 ? t.Cascade[2] : g0;
            var g3 = lodCount > 3 ? t.Cascade[3] : g0;
            bool shadows = t.Shadows;
            var cascades = _cascades;
            float casterHeight = t.Height, footprint = t.Radius;

            fixed (GPUOBJECT* pool = r.instPool)
            {
            for (int i = start; i < end; i++)
            {
                var o = pool + i;
                // An object id of 0 marks an empty pool slot.
                if (o->objId == 0) continue;

                float ox = o->posx, oy = o->posy, oz = o->posz;

                // Scales the position so that cv points from the eye to the object raised by its
                // culling height along the planet normal.
                float raise = height / Mathf.Sqrt(ox * ox + oy * oy + oz * oz);
                float cvx = ox * raise + ox - eyex, cvy = oy * raise + oy - eyey, cvz = oz * raise + oz - eyez;
                float distance = Mathf.Sqrt(cvx * cvx + cvy * cvy + cvz * cvz);

                if (distance >= 0.1f)
                {
                    float invDistance = 1f / distance;
                    // Skips objects outside the widened view cone, with a margin of twice height
                    // over distance; objects within 30 units, or within 70 and under three times
                    // their height, are kept.
                    if ((cvx * fwdx + cvy * fwdy + cvz * fwdz) * invDistance < cullDot - height * invDistance * 2f
                        && distance > 30f && (distance > 70f || distance > height * 3f)) continue;

                    // Whether it lies beyond the planet; an eye inside the planet's sphere skips this test.
                    float along = -(cvx * eyex + cvy * eyey + cvz * eyez) * invDistance;
                    if (!eyeInside && along > 0f && reach >= along - distance)
                    {
                        // Along is where the eye ray comes closest to the planet center; chord is
                        // the squared half-length of its path through the reach sphere, so the ray
                        // enters at along minus its root and anything at that distance or further
                        // is hidden.
                        float chord = reachSq - (eyeSq - along * along);
                        if (chord >= 0f && distance >= along - Mathf.Sqrt(chord)) continue;
                    }
                }

                // LOD uses the distance to the unraised position, unlike the view tests above.
                float lx = ox - eyex, ly = oy - eyey, lz = oz - eyez;
                float sqrMag = lx * lx + ly * ly + lz * lz;
                if (sqrMag >= lod0 && sqrMag >= lod1 && sqrMag >= lod2 && sqrMag >= lod3) continue;

                // The bucket from cascades.First, stored next to the index so Merge can group
                // instances by cascade.
                byte cascade = shadows ? (byte)cascades.First(ox, oy, oz, casterHeight, footprint) : (byte)0;
                if (sqrMag < lod0)
                {
                    g0[c0] = cascade;
                    l0[c0++] = (uint)i;
                }
                else if (sqrMag < lod1)
                {
                    g1[c1] = cascade;
                    l1[c1++] = (uint)i;
                }
                else if (sqrMag < lod2)
                {
                    g2[c2] = cascade;
                    l2[c2++] = (uint)i;
                }
                else
                {
                    g3[c3] = cascade;
                    l3[c3++] = (uint)i;
                }
            }
            }

            // Recording how many indices this chunk wrote per LOD lets Merge find the valid part
            // of each slice.
            int row = chunk * MaxLods;
            t.ChunkCounts[row + 0] = c0 - start;
            t.ChunkCounts[row + 1] = c1 - start;
            t.ChunkCounts[row + 2] = c2 - start;
            t.ChunkCounts[row + 3] = c3 - start;
        }

        static void SetVector(ComputeShader cs, string name, Vector4 value)
        {
            // With a current target the compute shader is never dispatched, so its parameters are
            // not set.
            if (_current == null) cs.SetVector(name, value);
        }

        static void SetFloat(ComputeShader cs, string name, float value)
        {
            if (_current == null) cs.SetFloat(name, value);
        }

        static void SetInt(ComputeShader cs, string name, int value)
        {
            if (_current == null) cs.SetInt(name, value);
        }

        static void SetBuffer(ComputeShader cs, int kernel, string name, ComputeBuffer buffer)
        {
            if (_current == null) cs.SetBuffer(kernel, name, buffer);
        }

        static unsafe void Dispatch(ComputeShader cs, int kernel, int x, int y, int z)
        {
            var t = _current;
            // Without a current target, the game's own compute dispatch runs unchanged.
            if (t is null) { cs.Dispatch(kernel, x, y, z); return; }

            // Reading the lists is only valid once every chunk has finished.
            Workers.Wait(Workers.Entities);
            if (Workers.Entities.Error != null)
            {
                // After an error the culling is switched off, but this call still uploads the
                // lists as they stand.
                Plugin.Log.LogError($"Culling failed and is now off: {Workers.Entities.Error}");
                Workers.Entities.Error = null;
                Plugin.DisableCulling();
            }

            var batches = t.Renderer.lodBatches;

            for (int i = 0; i < batches.Length && i < MaxLods; i++)
            {
                var b = batches[i];
                var visible = b.idBuffer;
                int count = Merge(t, i, shadows: b.castShadow > 0);
                // Clamped to the id buffer's capacity before upload; the counter value tells the
                // draw how many ids are valid.
                count = Math.Min(count, visible.count);
                t.Counts[i] = count;
                if (count > 0) visible.SetData(t.Merged[i], 0, 0, count);
                visible.SetCounterValue((uint)count);
                t.Shadowless[i] = false;

                if (count == 0 || !t.Shadows || b.castShadow <= 0) continue;
                var counts = t.CascadeCounts[i] ??= new CascadeCounts();
                t.Shadowless[i] = counts.Prefix[3] == 0;
                // Prefix is cumulative by bucket, so after the clamp to the buffer no entry goes
                // past the uploaded count.
                for (int c = 0; c <= Cascades.Count; c++) counts.Prefix[c] = Math.Min(counts.Prefix[c], count);
                counts.Upload();
                // Each submesh's args take five uints; offset + 1 in bytes is the instance-count
                // field of Unity's indirect draw arguments.
                for (int submesh = 0; submesh < Math.Min(b.castShadow, b.subCount); submesh++)
                    ShadowCounts.Add(b.argBuffer, (b.argOffset + submesh * 5 + 1) * 4, counts);
            }
        }

        // A stable partition by cascade.
        static int Merge(Target t, int lod, bool shadows)
        {
            // Without shadows the chunk slices are packed in chunk order; with them a counting
            // sort by cascade keeps each bucket in scan order.
            var ids = t.Lists[lod];
            var merged = t.Merged[lod];
            if (!shadows || !t.Shadows)
            {
                int n = 0;
                for (int c = 0; c < t.ChunkCount; c++)
                {
                    int count = t.ChunkCounts[c * MaxLods + lod];
                    Array.Copy(ids, c * ChunkSize, merged, n, count);
                    n += count;
                }
                return n;
            }

            var cascade = t.Cascade[lod];
            var bucket = Bucket;
            Array.Clear(bucket, 0, bucket.Length);
            for (int c = 0; c < t.ChunkCount; c++)
            {
                int start = c * ChunkSize;
                int end = start + t.ChunkCounts[c * MaxLods + lod];
                // Counts how many entries fall into each cascade bucket.
                for (int i = start; i < end; i++) bucket[cascade[i]]++;
            }

            var counts = t.CascadeCounts[lod] ??= new CascadeCounts();
            int total = 0;
            for (int i = 0; i <= Cascades.Count; i++)
            {
                int count = bucket[i];
                // Bucket becomes each bucket's start and Prefix its end; e.g. cascades 1,0,1,2
                // give starts 0,1,3 and Prefix 1,3,4.
                bucket[i] = total;
                total += count;
                counts.Prefix[i] = total;
            }

            for (int c = 0; c < t.ChunkCount; c++)
            {
                int start = c * ChunkSize;
                int end = start + t.ChunkCounts[c * MaxLods + lod];
                // Entries go to their bucket's next free slot in scan order, so order within a
                // bucket is kept.
                for (int i = start; i < end; i++) merged[bucket[cascade[i]]++] = ids[i];
            }
            return total;
        }

        /// <summary>
        /// True only while a target is current and that LOD has nothing visible.
        /// </summary>
        static bool Empty(BatchRenderer b) => _current is not null && b.lod < MaxLods && _current.Counts[b.lod] == 0;

        static void RenderBatch(BatchRenderer b)
        {
            if (Empty(b)) return;
            if (_current is null || b.lod >= MaxLods || !_current.Shadowless[b.lod])
            {
                b.Render();
                return;
            }

            // Shadow casting is turned off just for this draw and restored afterwards, so the
            // batch keeps its setting.
            int castShadow = b.castShadow;
            b.castShadow = 0;
            b.Render();
            b.castShadow = castShadow;
        }

        static void SetAdditionalBufferByName(BatchRenderer b, string name, ComputeBuffer buffer)
        {
            if (!Empty(b)) b.SetAdditionalBuffer(name, buffer);
        }

        static void SetAdditionalBufferById(BatchRenderer b, int id, ComputeBuffer buffer)
        {
            if (!Empty(b)) b.SetAdditionalBuffer(id, buffer);
        }

        static void SetAdditionalFloat(BatchRenderer b, string name, float value)
        {
            if (!Empty(b)) b.SetAdditionalFloat(name, value);
        }

        /// <summary>
        /// Maps each replaced instance call to a static one taking the instance as its first
        /// argument, so the stack layout already matches a static call.
        /// </summary>
        static readonly Dictionary<MethodInfo, MethodInfo> Replacements = new Dictionary<MethodInfo, MethodInfo>
        {
            [AccessTools.Method(typeof(ComputeShader), nameof(ComputeShader.Dispatch),
                new[] { typeof(int), typeof(int), typeof(int), typeof(int) })] = AccessTools.Method(typeof(EntityCulling), nameof(Dispatch)),
            [AccessTools.Method(typeof(ComputeShader), nameof(ComputeShader.SetVector), new[] { typeof(string), typeof(Vector4) })] = AccessTools.Method(typeof(EntityCulling), nameof(SetVector)),
            [AccessTools.Method(typeof(ComputeShader), nameof(ComputeShader.SetFloat), new[] { typeof(string), typeof(float) })] = AccessTools.Method(typeof(EntityCulling), nameof(SetFloat)),
            [AccessTools.Method(typeof(ComputeShader), nameof(ComputeShader.SetInt), new[] { typeof(string), typeof(int) })] = AccessTools.Method(typeof(EntityCulling), nameof(SetInt)),
            [AccessTools.Method(typeof(ComputeShader), nameof(ComputeShader.SetBuffer),
                new[] { typeof(int), typeof(string), typeof(ComputeBuffer) })] = AccessTools.Method(typeof(EntityCulling), nameof(SetBuffer)),
            [AccessTools.Method(typeof(BatchRenderer), nameof(BatchRenderer.Render))] = AccessTools.Method(typeof(EntityCulling), nameof(RenderBatch)),
            [AccessTools.Method(typeof(BatchRenderer), nameof(BatchRenderer.SetAdditionalBuffer), new[] { typeof(string), typeof(ComputeBuffer) })] = AccessTools.Method(typeof(EntityCulling), nameof(SetAdditionalBufferByName)),
            [AccessTools.Method(typeof(BatchRenderer), nameof(BatchRenderer.SetAdditionalBuffer), new[] { typeof(int), typeof(ComputeBuffer) })] = AccessTools.Method(typeof(EntityCulling), nameof(SetAdditionalBufferById)),
            [AccessTools.Method(typeof(BatchRenderer), nameof(BatchRenderer.SetAdditionalFloat))] = AccessTools.Method(typeof(EntityCulling), nameof(SetAdditionalFloat)),
        };

        /// <summary>
        /// Render is patched on each renderer class that declares its own.
        /// </summary>
        static readonly MethodBase[] RenderMethods =
        {
            AccessTools.DeclaredMethod(typeof(ObjectRenderer), "Render"),
            AccessTools.DeclaredMethod(typeof(InserterRenderer), "Render"),
            AccessTools.DeclaredMethod(typeof(LabRenderer), "Render"),
            AccessTools.DeclaredMethod(typeof(DynamicRenderer), "Render"),
            AccessTools.DeclaredMethod(typeof(VegeRenderer), "Render"),
        };

        [HarmonyPatch]
        static class RenderPatch
        {
            static IEnumerable<MethodBase> TargetMethods() => RenderMethods;

            static void Prefix(ObjectRenderer __instance, Vector3 camPos, Vector3 camFwd, float camCullDot, float planetRadius, float cullingRadius)
            {
                _current = null;
                if (Job.Count == 0 || !Targets.TryGetValue(__instance, out var t)) return;
                if (t.Frame != Time.frameCount) return;
                // Only arguments identical to the inputs Cull used make the target current;
                // otherwise the game's own culling runs.
                if (camPos != _eye || camFwd != _fwd || camCullDot != _cullDot || planetRadius != _radius || cullingRadius != t.CullingRadius) return;
                _current = t;
            }

            /// <summary>
            /// Clearing here stops the redirected calls from acting on a later renderer.
            /// </summary>
            static void Postfix() => _current = null;

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                foreach (var instruction in instructions)
                {
                    if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) && instruction.operand is MethodInfo m
                        && Replacements.TryGetValue(m, out var replacement))
                    {
                        // Callvirt becomes Call because the replacement is static.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                    }
                    yield return instruction;
                }
            }
        }
    }
}
