/*
 * Rewrites the instance count inside indirect draw arguments around the sun's shadow passes. Draws
 * queue through Add during a frame. The main camera's pre-cull turns that queue into one command
 * buffer per cascade plus a restore buffer, then hangs them on the local sun light. Post-render
 * takes them off again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenneLor;

/// per-cascade instance counts for indirect draws in the sun's shadow passes. before each
/// cascade pass the draw arguments take that cascade's count; after the last cascade they
/// get the full count back
internal static class ShadowCounts {
    public static bool Enabled = true;

    private static readonly CommandBuffer[] Before = new CommandBuffer[Cascades.Count];
    private static readonly CommandBuffer After = new() {
        name = "FenneLor shadow counts restore"
    };
    // draws registered since the last pre-cull of the main camera
    private static readonly List<(ComputeBuffer args, int offset, CascadeCounts ranges)> Sites = [];
    private static Light _attached;

    static ShadowCounts() {
        for (var i = 0; i < Cascades.Count; i++)
            Before[i] = new CommandBuffer { name = $"FenneLor shadow counts {i}" };
    }

    /// <summary>
    /// A draw whose cascade 0 count already equals its full count is not queued, so its arguments
    /// are left alone.
    /// </summary>
    public static void Add(ComputeBuffer args, int offset, CascadeCounts counts) {
        if (!Enabled || counts.Prefix[0] == counts.Prefix[Cascades.Count]) return;
        Sites.Add((args, offset, counts));
    }

    public static void OnPreCull(Camera cam) {
        if (cam != GameCamera.main) return;
        Cascades.Observe(cam);
        foreach (var b in Before) b.Clear();
        After.Clear();
        foreach (var (args, offset, counts) in Sites) {
            var before = counts.Prefix[Cascades.Count];
            // before tracks the count the arguments will hold at this point, starting from the
            // full count, so a cascade whose count matches it gets no copy.
            for (var i = 0; i < Cascades.Count; i++) {
                if (counts.Prefix[i] == before) continue;
                Before[i].CopyCounterValue(counts.Counters[i], args, (uint)offset);
                before = counts.Prefix[i];
            }
            After.CopyCounterValue(counts.Counters[Cascades.Count], args, (uint)offset);
        }
        Sites.Clear();
        // Attaching comes after the buffers are filled; with no sun light nothing is attached.
        Attach(GameMain.universeSimulator?.LocalStarSimulator()?.sunLight);
    }

    public static void OnPostRender(Camera cam) {
        if (cam == GameCamera.main) Detach();
    }

    private static void Attach(Light sun) {
        // The main camera's post-render detaches, so this normally adds the buffers again every
        // frame.
        if (_attached == sun) return;
        Detach();
        if (sun == null) return;
        for (var i = 0; i < Cascades.Count; i++) {
            // Shifting cascade 0's pass flag by i selects cascade i's pass; for example, i = 2
            // gives DirectionalCascade2.
            sun.AddCommandBuffer(LightEvent.BeforeShadowMapPass, Before[i],
             (ShadowMapPass)((int)ShadowMapPass.DirectionalCascade0 << i));
        }
        // the full count comes back after the last cascade
        sun.AddCommandBuffer(LightEvent.AfterShadowMapPass, After, ShadowMapPass.DirectionalCascade3);
        _attached = sun;
    }

    public static void Detach() {
        if (_attached == null) return;
        foreach (var b in Before) _attached.RemoveCommandBuffer(LightEvent.BeforeShadowMapPass, b);
        _attached.RemoveCommandBuffer(LightEvent.AfterShadowMapPass, After);
        _attached = null;
    }
}
