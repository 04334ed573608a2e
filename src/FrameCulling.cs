using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenneLor;

/// culls the belt and cargo targets registered by this frame's draws, on the main camera's
/// pre-cull: one View, every target's chunks on the workers, then each target uploads
internal static class FrameCulling {
    private static readonly List<ICullTarget> Targets = [];
    private static readonly List<(ICullTarget target, int chunk)> Chunks = [];
    private static Vector3 _lastEye;
    private static Quaternion _lastRot;
    private static float _lastFov;
    private static bool _posed;

    private static readonly Action<int> RunChunk = i => Chunks[i].target.Run(Chunks[i].chunk);

    public static void Register(ICullTarget target) {
        if (!Targets.Contains(target)) Targets.Add(target);
    }

    /// direction the local star's light travels, zero when there is no sun
    public static Vector3 LightDirection() {
        var sun = GameMain.universeSimulator?.LocalStarSimulator()?.sunLight;
        return sun == null ? Vector3.zero : sun.transform.forward;
    }

    public static void Run(Camera cam) {
        // Targets freed or not drawn this frame are dropped; a later draw registers them again.
        Targets.RemoveAll(t => !t.Alive || t.LastDrawn != Time.frameCount);
        var planet = GameMain.localPlanet;
        if (cam != GameCamera.main || planet == null || Targets.Count == 0) return;

        // Margins as EntityCulling.Launch takes them: turn and movement since the last frame.
        var eye = cam.transform.position;
        var rot = cam.transform.rotation;
        var turn = _posed ? Quaternion.Angle(_lastRot, rot) + Mathf.Abs(cam.fieldOfView - _lastFov) : 0f;
        var move = _posed ? (eye - _lastEye).magnitude : 0f;
        (_lastEye, _lastRot, _lastFov, _posed) = (eye, rot, cam.fieldOfView, true);
        var view = new View(cam, planet.realRadius, move * 1.5f + 1f, turn * 1.5f + 2f);

        Chunks.Clear();
        foreach (var t in Targets) {
            var n = t.Prepare(view);
            for (var i = 0; i < n; i++) Chunks.Add((t, i));
        }
        Workers.Begin(Workers.Frame, Chunks.Count, RunChunk);
        Workers.Wait(Workers.Frame);
        Chunks.Clear();
        if (Workers.Frame.Error != null) {
            Plugin.Log.LogError($"Culling failed and is now off: {Workers.Frame.Error}");
            Workers.Frame.Error = null;
            Plugin.DisableCulling();
            return;
        }
        foreach (var t in Targets) t.Upload();
    }
}
