using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FenneLor {

internal static class AnimUploads {

    public static bool Enabled = true;

    // FactoryModel's per-type draw list uploads the factory's animation
    // pools to the GPU every frame. Uploads of a tracked pool are cut to its
    // live count and skipped when the same pool with the same count was
    // already uploaded this game tick (unless the game is paused).
    [HarmonyPatch(typeof(FactoryModel), nameof(FactoryModel.DrawInstancedBatches))]
    [HarmonyPrefix]
    static void Before(FactoryModel __instance) {
        // Captured for the SetData replacement below, which needs the factory whose pools are
        // being drawn.
        _factory = __instance.planet?.factory;
    }

    static PlanetFactory _factory;

    [HarmonyPatch(typeof(FactoryModel), nameof(FactoryModel.DrawInstancedBatches))]
    [HarmonyPostfix]
    static void After() {
        // Cleared so that SetData calls outside this method, or with no planet factory, upload the
        // whole array.
        _factory = null;
    }

    [HarmonyPatch(typeof(FactoryModel), nameof(FactoryModel.DrawInstancedBatches))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        // Each SetData(Array) call in the method becomes a static call taking the same stack,
        // buffer then array. OpCodes.Call is needed because the replacement is static.
        var setData = AccessTools.Method(typeof(ComputeBuffer), nameof(ComputeBuffer.SetData),
            new[] { typeof(Array) });
        foreach (var inst in instructions) {
            if (inst.Calls(setData)) {
                inst.opcode = System.Reflection.Emit.OpCodes.Call;
                inst.operand = AccessTools.Method(typeof(AnimUploads), nameof(SetData));
            }
            yield return inst;
        }
    }

    // Live element count of a factory pool, or -1 for a pool not tracked
    // here.
    static int Cursor(PlanetFactory f, Array pool) {
        // The sign pool is indexed like the entity pool, so both use entityCursor.
        if (ReferenceEquals(pool, f.entityAnimPool) || ReferenceEquals(pool, f.entitySignPool)) return f.entityCursor;
        if (ReferenceEquals(pool, f.craftAnimPool)) return f.craftCursor;
        if (ReferenceEquals(pool, f.veinAnimPool)) return f.veinCursor;
        if (ReferenceEquals(pool, f.enemyAnimPool)) return f.enemyCursor;
        return -1;
    }

    sealed class Uploaded {
        public Array Pool;
        public long Tick = -1;
        public int Count = -1;
    }

    static readonly ConditionalWeakTable<ComputeBuffer, Uploaded> State =
        new ConditionalWeakTable<ComputeBuffer, Uploaded>();

    static void SetData(ComputeBuffer buffer, Array pool) {
        var count = Enabled && _factory != null ? Cursor(_factory, pool) : -1;
        // A count past the array's end also falls back to a full upload.
        if (count < 0 || count > pool.Length) {
            buffer.SetData(pool); // not a tracked pool
            return;
        }
        var s = State.GetValue(buffer, _ => new Uploaded());
        var tick = GameMain.gameTick;
        // An upload is skipped only when pool, count and tick all match. While paused, every call
        // uploads.
        if (!ReferenceEquals(s.Pool, pool) || s.Count != count || s.Tick != tick || GameMain.isPaused) {
            buffer.SetData(pool, 0, 0, count);
            s.Pool = pool; s.Count = count; s.Tick = tick;
        }
    }
}

} // namespace FenneLor
