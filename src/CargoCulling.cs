/*
 * Replaces the game's cargo draw for the local planet's cargo container with two indirect draws,
 * fed only by cargo that passes a per-item view test. For the main camera, the Draw prefix skips
 * the original, submits both draws and registers the target. Prepare sizes scratch arrays and
 * returns a chunk count, and Run filters one chunk. The last Run to finish packs both batches, and
 * Upload then copies them to the GPU and hands near-cargo cascade ranges to ShadowCounts. Targets
 * are released when the container is freed or its factory unloads its display.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenneLor {

internal static class CargoCulling {

    public static bool Enabled = true;
    /// <summary>
    /// When set, every cargo counts as near and so casts shadows, because float.MaxValue squared in
    /// Prepare is infinity.
    /// </summary>
    public static bool DistantShadows;

    // Targets are keyed by container and released together with their
    // buffers when the container is freed or its factory's display unloads.
    static void Release(CargoContainer container) {
        // A container never drawn through this path has no entry, so the release does nothing.
        if (!Targets.TryGetValue(container, out var t)) return;
        t.Release();
        Targets.Remove(container);
    }

    static readonly ConditionalWeakTable<CargoContainer, CargoTarget> Targets =
        new ConditionalWeakTable<CargoContainer, CargoTarget>();

    [HarmonyPatch(typeof(CargoContainer), nameof(CargoContainer.Free))]
    [HarmonyPostfix]
    static void Free(CargoContainer __instance) {
        Release(__instance);
    }

    [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.UnloadDisplay))]
    [HarmonyPostfix]
    static void UnloadDisplay(PlanetFactory __instance) {
        // Covers display unloading as well as Free; a factory with no container is skipped.
        if (__instance.cargoContainer != null) Release(__instance.cargoContainer);
    }

    [HarmonyPatch(typeof(CargoContainer), nameof(CargoContainer.Draw))]
    [HarmonyPrefix]
    static bool Draw(CargoContainer __instance, Camera _cam) {
        // Only the local planet's cargo container is culled here.
        if (!Enabled || _cam == null || _cam != GameCamera.main
                || !ReferenceEquals(GameMain.localPlanet?.factory?.cargoContainer, __instance))
            return true;
        var container = __instance;
        // For an empty container, nothing is drawn, the original is skipped and no target is
        // created.
        if (container.cargoCount <= 0) return false;
        var t = Targets.GetValue(container, key => new CargoTarget(key));
        t.Draw(_cam);
        FrameCulling.Register(t);
        return false;
    }
}

// Draws a cargo container's live cargo in two batches: near cargo casts
// shadows and is packed by shadow cascade, far cargo is drawn without
// shadows. Both keep the cursor order of the surviving entries.
internal sealed class CargoTarget : ICullTarget {

    /// <summary>
    /// Pool slots per Run call; 40000 slots make (40000 + 16383) / 16384 = 3 chunks.
    /// </summary>
    const int ChunkSize = 16384;

    readonly CargoContainer _container;
    readonly Batch _near = new Batch();
    readonly Batch _far = new Batch();
    readonly CascadeCounts _cascades = new CascadeCounts();
    readonly int[] _bucket = new int[Cascades.Count + 1];
    Cargo[] _pool;
    /// <summary>
    /// _cursor is the container cursor clamped to the pool length, which ends the scanned range.
    /// </summary>
    int _cursor, _chunks;
    View _view;
    /// <summary>
    /// Squared distance below which cargo goes to the shadowed near batch.
    /// </summary>
    float _nearShadow2;
    int _pending;

    sealed class Batch {
        public readonly ComputeBuffer Args =
            new ComputeBuffer(5, sizeof(uint), ComputeBufferType.IndirectArguments);
        public readonly uint[] ArgArray = new uint[5];
        public readonly MaterialPropertyBlock Props = new MaterialPropertyBlock();
        public ComputeBuffer Buffer;
        /// <summary>
        /// Staging and Cascade are indexed by pool slot: chunk k's survivors are compacted from
        /// slot k * ChunkSize, and Counts[k] holds how many there are.
        /// </summary>
        public Cargo[] Staging = new Cargo[1024];
        public int[] Counts = new int[4];
        public Cargo[] Packed = new Cargo[1024];
        public byte[] Cascade = new byte[1024];
        public int Total;

        public void Release() {
            Buffer?.Release();
            Buffer = null;
            Args.Release();
        }
    }

    public bool Alive { get; private set; } = true;
    public int LastDrawn { get; private set; } = -1;
    public int Visible { get; private set; }
    public int Total { get; private set; }

    public CargoTarget(CargoContainer container) {
        _container = container;
    }

    /// <summary>
    /// Clearing Alive makes later Prepare and Upload calls return early.
    /// </summary>
    public void Release() {
        Alive = false;
        _near.Release();
        _far.Release();
        _cascades.Release();
    }

    public void Draw(Camera camera) {
        LastDrawn = Time.frameCount;
        var container = _container;
        if (container.cargoMatInst == null)
            container.cargoMatInst = UnityEngine.Object.Instantiate(Configs.builtin.cargoMat);
        // The icon texture and index buffer are rebound on every draw.
        container.cargoMatInst.SetTexture("_MainTex", GameMain.iconSet.texture);
        container.cargoMatInst.SetBuffer("_IndexBuffer", GameMain.iconSet.itemIconIndexBuffer);
        var mesh = Configs.builtin.cargoMesh;
        Submit(_near, mesh, ShadowCastingMode.On, camera);
        Submit(_far, mesh, ShadowCastingMode.Off, camera);
    }

    void Submit(Batch b, Mesh mesh, ShadowCastingMode shadows, Camera camera) {
        // Each batch buffer holds poolCapacity cargo entries of 32 bytes and only grows. A
        // reallocated buffer gets instance count zero until Upload fills it.
        if (b.Buffer == null || b.Buffer.count < _container.poolCapacity) {
            b.Buffer?.Release();
            b.Buffer = new ComputeBuffer(_container.poolCapacity, sizeof(float) * 8);
            b.ArgArray[1] = 0;
        }
        b.ArgArray[0] = mesh.GetIndexCount(0);
        b.Args.SetData(b.ArgArray);
        b.Props.SetBuffer(BufferId, b.Buffer);
        Graphics.DrawMeshInstancedIndirect(mesh, 0, _container.cargoMatInst,
            Everywhere, b.Args, 0, b.Props, shadows, true, 0, camera, LightProbeUsage.BlendProbes);
    }

    public int Prepare(View view) {
        _chunks = 0;
        var pool = _container.cargoPool;
        if (pool == null || !Alive) return 0; // raced with Free
        _pool = pool;
        _cursor = Math.Min(_container.cursor, pool.Length);
        _view = view;
        // The near limit is the shadow distance scaled by shadowCascade4Split.z. For example, a
        // distance of 150 and a z of 0.5 give 75, a squared limit of 5625.
        float shadowDistance = CargoCulling.DistantShadows ? float.MaxValue
            : QualitySettings.shadowDistance * QualitySettings.shadowCascade4Split.z;
        _nearShadow2 = shadowDistance * shadowDistance;
        _chunks = (_cursor + ChunkSize - 1) / ChunkSize;
        Prepare(_near, pool.Length);
        Prepare(_far, pool.Length);
        // Only the near batch stores cascades, since far cargo casts no shadows.
        if (_near.Cascade.Length < _cursor) _near.Cascade = new byte[pool.Length];
        // Total reports the live cargo count, not the number of scanned slots.
        Total = _container.cargoCount;
        _pending = _chunks;
        return _chunks;
    }

    void Prepare(Batch b, int capacity) {
        if (b.Staging.Length < _cursor) b.Staging = new Cargo[capacity];
        if (b.Packed.Length < _cursor) b.Packed = new Cargo[capacity];
        if (b.Counts.Length < _chunks) b.Counts = new int[_chunks];
    }

    const float NearItemDistance = 0.3f;

    /// <summary>
    /// Scans chunk k's slots and splits each cargo with a nonzero item into the near or far batch
    /// by its squared distance from the view.
    /// </summary>
    public unsafe void Run(int k) {
        int begin = k * ChunkSize;
        int end = Math.Min(_cursor, begin + ChunkSize);
        var view = _view;
        float near2 = _nearShadow2;
        int rn = 0, rf = 0;
        fixed (Cargo* src = _pool)
        fixed (Cargo* dstNear = _near.Staging)
        fixed (Cargo* dstFar = _far.Staging)
        fixed (byte* cascade = _near.Cascade) {
        var n = dstNear + begin;
        var f = dstFar + begin;
        var c = cascade + begin;
        for (var p = src + begin; p < src + end; p++) {
            if (p->item == 0) continue;
            var x = p->position.x; var y = p->position.y; var z = p->position.z;
            if (view.DistanceSquared(x, y, z) < near2) {
                // Near cargo is tested as a point for being in view or shadowing into it, and it
                // is padded by NearItemDistance only when its cascade is chosen.
                if (view.ContainsOrShadows(x, y, z, 0f, 0f)) {
                    c[rn] = (byte)view.Cascades.First(x, y, z, NearItemDistance, NearItemDistance);
                    n[rn++] = *p;
                }
            } else if (view.Contains(x, y, z)) {
                f[rf++] = *p;
            }
        }
        }
        _near.Counts[k] = rn;
        _far.Counts[k] = rf;
        // The last chunk to finish packs both batches, after all counts are written.
        if (Interlocked.Decrement(ref _pending) == 0) Pack();
    }

    /// <summary>
    /// Far cargo is concatenated chunk by chunk with no sorting. Near cargo is counting-sorted by
    /// cascade, so each cascade forms a contiguous range.
    /// </summary>
    void Pack() {
        var far = _far;
        int total = 0;
        for (int k = 0; k < _chunks; k++) {
            Array.Copy(far.Staging, k * ChunkSize, far.Packed, total, far.Counts[k]);
            total += far.Counts[k];
        }
        far.Total = total;
        // Stable packing by cascade: the near-cargo shadow draws take ranges.
        var b = _near;
        var bucket = _bucket;
        Array.Clear(bucket, 0, bucket.Length);
        for (int k = 0; k < _chunks; k++) {
            int end = k * ChunkSize + b.Counts[k];
            for (int i = k * ChunkSize; i < end; i++) bucket[b.Cascade[i]]++;
        }
        var prefix = _cascades.Prefix;
        int sum = 0;
        for (int c = 0; c <= Cascades.Count; c++) {
            int n = bucket[c];
            // bucket turns from per-cascade counts into start offsets, while Prefix receives the
            // end offsets.
            bucket[c] = sum;
            sum += n;
            prefix[c] = sum;
        }
        for (int k = 0; k < _chunks; k++) {
            int end = k * ChunkSize + b.Counts[k];
            for (int i = k * ChunkSize; i < end; i++) b.Packed[bucket[b.Cascade[i]]++] = b.Staging[i];
        }
        b.Total = sum;
    }

    /// <summary>
    /// Near and far are uploaded independently, and Visible is their sum.
    /// </summary>
    public void Upload() {
        if (!Alive) return;
        int near = Upload(_near);
        int far = Upload(_far);
        Visible = near + far;
        // Drop the reference so a freed container's pool can be collected.
        _pool = null;
        // Cascade ranges are clamped to the near count actually uploaded, so no range ends past
        // the uploaded near cargo.
        if (_chunks == 0 || _near.Buffer == null) return;
        var p = _cascades.Prefix;
        for (int i = 0; i <= Cascades.Count; i++) p[i] = Math.Min(p[i], near);
        _cascades.Upload();
        ShadowCounts.Add(_near.Args, 4, _cascades);
    }

    int Upload(Batch b) {
        if (b.Buffer == null) return 0;
        // Clamped to buffer capacity, and zero when Prepare gave no chunks.
        int draw = _chunks == 0 ? 0 : Math.Min(b.Total, b.Buffer.count);
        if (draw > 0) b.Buffer.SetData(b.Packed, 0, 0, draw);
        b.ArgArray[1] = (uint)draw;
        b.Args.SetData(b.ArgArray);
        return draw;
    }

    /// <summary>
    /// Huge bounds keep Unity from culling either indirect draw as a whole, so the per-item tests
    /// decide visibility.
    /// </summary>
    static readonly Bounds Everywhere = new Bounds(Vector3.zero, new Vector3(10000f, 10000f, 10000f));
    static readonly int BufferId = Shader.PropertyToID("_Buffer");
}

} // namespace FenneLor
