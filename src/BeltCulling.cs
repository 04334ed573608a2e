/*
 * Replaces the game's draw of the local planet's belt rendering batches with an indirect draw fed
 * only by nodes that pass a view test. For the main camera, a Harmony prefix on Draw skips the
 * original call, submits the target's indirect draw and registers the target with FrameCulling.
 * Prepare returns a chunk count, Run filters one chunk, and the Run call that brings the pending
 * counter to zero packs the results. Upload then sends them to the GPU. Visible nodes are grouped
 * by shadow cascade so their ranges can be handed to ShadowCounts. Node edits mark bounds stale,
 * and Free releases the GPU buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenneLor {

internal static class BeltCulling {

    public static bool Enabled = true;

    /// <summary>
    /// Targets are held weakly by batch, so this table does not keep a batch alive; entries are
    /// created lazily on the first culled Draw.
    /// </summary>
    static readonly ConditionalWeakTable<BeltRenderingBatch, BeltTarget> Targets =
        new ConditionalWeakTable<BeltRenderingBatch, BeltTarget>();

    [HarmonyPatch(typeof(BeltRenderingBatch), nameof(BeltRenderingBatch.Free))]
    [HarmonyPrefix]
    static void Free(BeltRenderingBatch __instance) {
        // A batch that was never drawn through this path has no entry and is left alone.
        if (!Targets.TryGetValue(__instance, out var t)) return;
        t.Release();
        Targets.Remove(__instance);
    }

    // Marks the target's bounds stale whenever nodes are added or removed.
    [HarmonyPatch(typeof(BeltRenderingBatch), nameof(BeltRenderingBatch.AddNode))]
    [HarmonyPatch(typeof(BeltRenderingBatch), nameof(BeltRenderingBatch.AddNodeNoRefresh))]
    [HarmonyPatch(typeof(BeltRenderingBatch), nameof(BeltRenderingBatch.RemoveNode))]
    [HarmonyPostfix]
    static void NodesChanged(BeltRenderingBatch __instance) {
        if (Targets.TryGetValue(__instance, out var t)) t.Changed = true;
    }

    // Only batches of the local planet's factory are culled here.
    static bool OnLocalPlanet(BeltRenderingBatch batch) {
        // A null at any step means no batch counts as local, so the game's own Draw runs.
        var batches = GameMain.localPlanet?.factory?.cargoTraffic?.beltRenderingBatch;
        if (batches == null) return false;
        for (var i = 0; i < batches.Length; i++) {
            if (ReferenceEquals(batches[i], batch)) return true;
        }
        return false;
    }

    [HarmonyPatch(typeof(BeltRenderingBatch), nameof(BeltRenderingBatch.Draw))]
    [HarmonyPrefix]
    static bool Draw(BeltRenderingBatch __instance, Camera _cam) {
        // Returning true lets the original Draw run: when disabled, for any camera other than the
        // main one, or for batches of other planets.
        if (!Enabled || _cam == null || _cam != GameCamera.main || !OnLocalPlanet(__instance)) return true;
        var batch = __instance;
        // With no live nodes, false is returned so that neither path draws anything, and no target
        // is created.
        if (batch.nodeCursor - batch.nodeRecycleCursor <= 0) return false;
        var t = Targets.GetValue(batch, key => new BeltTarget(key));
        t.Draw(_cam);
        FrameCulling.Register(t);
        return false;
    }
}

// Draws one belt rendering batch from compute buffers filled with the
// visible nodes of the batch's node and state pools.
internal sealed partial class BeltTarget : ICullTarget {

    /// <summary>
    /// Nodes per Run call; for example, 10000 nodes give (10000 + 8191) / 8192 = 2 chunks.
    /// </summary>
    const int ChunkSize = 8192;

    readonly BeltRenderingBatch _batch;
    /// <summary>
    /// Unity's indirect argument layout: index 0 holds the mesh index count and index 1 the
    /// instance count, which is the number of visible nodes.
    /// </summary>
    readonly ComputeBuffer _args = new ComputeBuffer(5, sizeof(uint), ComputeBufferType.IndirectArguments);
    readonly uint[] _argArray = new uint[5];
    readonly MaterialPropertyBlock _props = new MaterialPropertyBlock();
    ComputeBuffer _anchorBuffer;
    ComputeBuffer _stateBuffer;
    BeltAnchor[] _anchors;
    float[] _states;
    int _width, _instances, _chunks;
    View _view;
    /// <summary>
    /// Each chunk writes its visible nodes compacted to the start of its own staging region, so
    /// chunks write disjoint ranges.
    /// </summary>
    BeltAnchor[] _anchorStaging = new BeltAnchor[128];
    float[] _stateStaging = new float[128];
    /// <summary>
    /// _counts[k] is the number of visible nodes that chunk k left in staging.
    /// </summary>
    int[] _counts = new int[4];
    // Compacted per-frame copies; the packed buffers are only ever grown.
    BeltAnchor[] _anchorPacked = new BeltAnchor[128];
    float[] _statePacked = new float[128];
    /// <summary>
    /// Cascade index of each staged node, indexed by the node's slot in staging.
    /// </summary>
    byte[] _cascade = new byte[128];
    readonly CascadeCounts _cascades = new CascadeCounts();
    /// <summary>
    /// One slot per cascade index from 0 to Cascades.Count; Pack uses it first for counts, then as
    /// running write positions.
    /// </summary>
    readonly int[] _bucket = new int[Cascades.Count + 1];
    int _pending;
    int _total;

    public bool Alive { get; private set; } = true;
    // Set when nodes change; the bounds are then rebuilt for the whole batch.
    public bool Changed = true;
    public int LastDrawn { get; private set; } = -1;
    public int Visible { get; private set; }
    public int Total { get; private set; }

    public BeltTarget(BeltRenderingBatch batch) {
        _batch = batch;
    }

    /// <summary>
    /// Alive is cleared first, so later Prepare and Upload calls return early instead of touching
    /// released buffers.
    /// </summary>
    public void Release() {
        Alive = false;
        _anchorBuffer?.Release();
        _stateBuffer?.Release();
        _anchorBuffer = _stateBuffer = null;
        _args.Release();
        _cascades.Release();
    }

    public void Draw(Camera camera) {
        LastDrawn = Time.frameCount;
        var batch = _batch;
        // Buffers are sized to node capacity and only grow, holding 32-byte anchors and one float
        // of state each. A reallocated buffer gets instance count zero until Upload fills it.
        if (_anchorBuffer == null || _anchorBuffer.count < batch.nodeCapacity) {
            _anchorBuffer?.Release();
            _stateBuffer?.Release();
            _anchorBuffer = new ComputeBuffer(batch.nodeCapacity, sizeof(float) * 8);
            _stateBuffer = new ComputeBuffer(batch.nodeCapacity, sizeof(float));
            _argArray[1] = 0;
        }
        var mesh = Configs.builtin.beltMesh[batch.batchIndex];
        if (batch.beltMat == null) {
            batch.beltMat = UnityEngine.Object.Instantiate(Configs.builtin.beltMat[batch.batchIndex]);
        }
        // The index count is refreshed on every draw, while the instance count stays as the last
        // Upload left it.
        _argArray[0] = mesh.GetIndexCount(0);
        _args.SetData(_argArray);
        _props.SetBuffer(AnchorId, _anchorBuffer);
        _props.SetBuffer(StateId, _stateBuffer);
        Graphics.DrawMeshInstancedIndirect(mesh, 0, batch.beltMat, Everywhere, _args, 0,
            _props, ShadowCastingMode.On, true, 0, camera, LightProbeUsage.BlendProbes);
    }

    /// <summary>
    /// Snapshots the pools, node width and view for the Run calls and grows every scratch array
    /// beforehand, because Run writes through fixed pointers and never resizes. Returns the chunk
    /// count, or zero when the pools are gone or the target was released.
    /// </summary>
    public int Prepare(View view) {
        _chunks = 0;
        var batch = _batch;
        if (batch.nodePool == null || batch.statePool == null || !Alive) return 0; // raced with Free
        _anchors = batch.nodePool;
        _states = batch.statePool;
        _width = batch.nodeWidth;
        // The cursor counts anchors; it is clamped to both pool lengths and divided by the anchors
        // per node. With width 4 and cursor 40000, this gives 10000 nodes.
        _instances = Math.Min(batch.nodeCursor, Math.Min(_anchors.Length, _states.Length)) / _width;
        _view = view;
        _chunks = (_instances + ChunkSize - 1) / ChunkSize;
        if (_anchorStaging.Length < _anchors.Length) _anchorStaging = new BeltAnchor[_anchors.Length];
        if (_stateStaging.Length < _anchors.Length) _stateStaging = new float[_anchors.Length];
        if (_anchorPacked.Length < _anchors.Length) _anchorPacked = new BeltAnchor[_anchors.Length];
        if (_statePacked.Length < _anchors.Length) _statePacked = new float[_anchors.Length];
        if (_cascade.Length < _instances) _cascade = new byte[_anchors.Length / _width + 1];
        // Bounds are recomputed for every node when nodes changed, when the batch swapped in a new
        // pool array, or when the sphere array must grow and so holds no bounds yet.
        _rebuild = Changed || _bounded != _anchors || _spheres.Length < _instances * 5;
        // Five floats per node: the centre x, y and z, a radius, and a fifth value passed to
        // ContainsOrShadows.
        if (_spheres.Length < _instances * 5) _spheres = new float[(_anchors.Length / _width + 1) * 5];
        Changed = false;
        _bounded = _anchors;
        if (_counts.Length < _chunks) _counts = new int[_chunks];
        Total = _instances;
        _pending = _chunks;
        return _chunks;
    }

    BeltAnchor[] _bounded;
    bool _rebuild;

    const float BeltReach = 1.5f;
    float[] _spheres = new float[128];

    /// <summary>
    /// Tests chunk k's nodes against the view. For each node that passes, its width anchors and
    /// states are copied to the front of the chunk's staging region, which starts at begin * width.
    /// </summary>
    public unsafe void Run(int k) {
        int w = _width;
        int begin = k * ChunkSize;
        int end = Math.Min(_instances, begin + ChunkSize);
        var view = _view;
        int n = 0;
        fixed (BeltAnchor* src = _anchors)
        fixed (float* srcState = _states)
        fixed (BeltAnchor* dst = _anchorStaging)
        fixed (float* dstState = _stateStaging) {
        var d = dst + begin * w;
        var ds = dstState + begin * w;
        bool rebuild = _rebuild;
        fixed (float* spheresF = _spheres) {
        for (int j = begin; j < end; j++) {
            var f = src + j * w;
            var sphere = spheresF + j * 5;
            if (rebuild) Bound(f, w, sphere);
            float bound = sphere[3];
            // A negative radius marks a node that is never drawn.
            if (bound < 0) continue;
            float x = sphere[0], y = sphere[1], z = sphere[2];
            if (view.ContainsOrShadows(x, y, z, bound, sphere[4])) {
                // The cascade byte goes to the node's compacted slot in this chunk, matching its
                // staged copy.
                _cascade[begin + n] = (byte)view.Cascades.First(x, y, z, 0f, bound);
                var dValues = ds + n * w;
                var sValues = srcState + j * w;
                for (int i = 0; i < w; i++) {
                    d[n * w + i] = f[i];
                    dValues[i] = sValues[i];
                }
                n++;
            }
        }
        }
        }
        _counts[k] = n;
        // Only the last chunk to finish sees zero, so Pack runs once, after every chunk's count is
        // written.
        if (Interlocked.Decrement(ref _pending) == 0) Pack();
    }

    /// <summary>
    /// Counting sort of the staged nodes by cascade. It walks chunks and nodes in order, so nodes
    /// keep cursor order within each cascade. With cascade counts 3, 0, 2, 1, 0, the starts become
    /// 0, 3, 3, 5, 6 and Prefix holds the ends 3, 3, 5, 6, 6.
    /// </summary>
    unsafe void Pack() {
        var width = _width;
        var bucket = _bucket;
        // Stable packing by cascade: a node's whole run of anchors moves
        // together.
        Array.Clear(bucket, 0, bucket.Length);
        for (int k = 0; k < _chunks; k++) {
            int end = k * ChunkSize + _counts[k];
            for (int i = k * ChunkSize; i < end; i++) bucket[_cascade[i]]++;
        }
        var prefix = _cascades.Prefix;
        int sum = 0;
        for (int c = 0; c <= Cascades.Count; c++) {
            int n = bucket[c];
            bucket[c] = sum;
            sum += n;
            prefix[c] = sum;
        }
        fixed (BeltAnchor* src = _anchorStaging, dst = _anchorPacked)
        fixed (float* srcState = _stateStaging, dstState = _statePacked)
        fixed (byte* cascade = _cascade) {
            for (int k = 0; k < _chunks; k++) {
                int end = k * ChunkSize + _counts[k];
                for (int i = k * ChunkSize; i < end; i++) {
                    // The post-increment takes the next free node slot of this cascade.
                    int j = bucket[cascade[i]]++;
                    var s = src + i * width;
                    var d = dst + j * width;
                    var ss = srcState + i * width;
                    var ds = dstState + j * width;
                    for (int t = 0; t < width; t++) {
                        d[t] = s[t];
                        ds[t] = ss[t];
                    }
                }
            }
        }
        // _total is the end of cascade 4.
        _total = sum;
    }

    /// <summary>
    /// Skips a released target, or one whose buffers Draw has not created yet.
    /// </summary>
    public void Upload() {
        if (!Alive || _anchorBuffer == null || _stateBuffer == null) return;
        int width = _width;
        // Nodes to draw: zero when Prepare gave no chunks, otherwise the packed count clamped to
        // buffer capacity in nodes. For example, 100000 anchors of width 4 allow 25000 nodes.
        int draw = _chunks == 0 ? 0 : Math.Min(_total, _anchorBuffer.count / width);
        if (draw > 0) {
            _anchorBuffer.SetData(_anchorPacked, 0, 0, draw * width);
            _stateBuffer.SetData(_statePacked, 0, 0, draw * width);
        }
        _argArray[1] = (uint)draw;
        _args.SetData(_argArray);
        Visible = draw;
        // The target does not keep the batch's pool arrays referenced between frames.
        _anchors = null;
        _states = null;
        // When nothing is drawn, the cascade ranges are neither clamped nor uploaded.
        if (draw == 0) return;
        // Clamp the cascade ranges to what was uploaded.
        var p = _cascades.Prefix;
        for (int i = 0; i <= Cascades.Count; i++) p[i] = Math.Min(p[i], draw);
        _cascades.Upload();
        ShadowCounts.Add(_args, 4, _cascades);
    }

    /// <summary>
    /// Huge bounds keep Unity from culling the whole indirect draw, so visibility is decided by the
    /// per-node tests.
    /// </summary>
    static readonly Bounds Everywhere = new Bounds(Vector3.zero, new Vector3(10000f, 10000f, 10000f));
    static readonly int AnchorId = Shader.PropertyToID("_Buffer");
    static readonly int StateId = Shader.PropertyToID("_BeltStateBuffer");
}

} // namespace FenneLor
