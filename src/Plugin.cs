using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FenneLor;

/// the start: reads the switches, applies the patches and hooks the main camera
[BepInPlugin(Guid, "FenneLor", "1.0.0")]
public class Plugin : BaseUnityPlugin {
    public const string Guid = "fennelor.factoryculling";
    internal static ManualLogSource Log;

    private void Awake() {
        Log = Logger;
        EntityCulling.Enabled = Switch("EntityCulling", "Enabled", EntityCulling.Enabled);
        BeltCulling.Enabled = Switch("BeltCulling", "Enabled", BeltCulling.Enabled);
        CargoCulling.Enabled = Switch("CargoCulling", "Enabled", CargoCulling.Enabled);
        CargoCulling.DistantShadows = Switch("CargoCulling", "DistantShadows", CargoCulling.DistantShadows);
        ShadowCounts.Enabled = Switch("ShadowCounts", "Enabled", ShadowCounts.Enabled);
        AnimUploads.Enabled = Switch("AnimUploads", "Enabled", AnimUploads.Enabled);

        var harmony = new Harmony(Guid);
        EntityCulling.Patch(harmony);
        harmony.PatchAll(typeof(AnimUploads));
        harmony.PatchAll(typeof(BeltCulling));
        harmony.PatchAll(typeof(CargoCulling));
        // Belts and cargo upload their cascade ranges before ShadowCounts takes them.
        Camera.onPreCull += FrameCulling.Run;
        Camera.onPreCull += ShadowCounts.OnPreCull;
        Camera.onPostRender += ShadowCounts.OnPostRender;
    }

    private bool Switch(string section, string key, bool value) => Config.Bind(section, key, value, "").Value;

    /// starts the entity workers before the game draws
    private void Update() => EntityCulling.BeginFrame();

    /// the game's own drawing runs from now on
    public static void DisableCulling() {
        EntityCulling.Enabled = false;
        BeltCulling.Enabled = false;
        CargoCulling.Enabled = false;
    }
}
