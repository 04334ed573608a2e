using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

/// Plays the game's part with the stand-ins: builds a local planet from scene lines, loads the
/// plug-in as BepInEx would, and draws frames as the game and Unity would.
public class Scene {
    /// <summary>
    /// The index into Kinds is the slot used by every per-kind array here and in the instancing
    /// manager; a scene line's second word names the kind, and an unknown word gives -1, which
    /// fails at the first array access.
    /// </summary>
    static readonly string[] Kinds = { "object", "inserter", "lab", "dynamic", "vege", "vein" };

    public readonly PlanetData Planet = new PlanetData { factory = new PlanetFactory() };
    public readonly Camera Camera = new Camera();
    public readonly Light Sun = new Light();
    public readonly List<int> Belts = new List<int>();
    readonly GPUInstancingManager _gpui;
    readonly ObjectDesc[] _descs = new ObjectDesc[Kinds.Length];
    /// <summary>
    /// The number of submeshes that cast shadows for each kind, as a model line gives it; every
    /// renderer made for that kind gets it, prebuild ones included.
    /// </summary>
    readonly int[] _shadows = new int[Kinds.Length];
    /// <summary>
    /// _look starts at the origin, so the first frame looks from 300 units down -z toward the
    /// origin.
    /// </summary>
    Vector3 _eye = new Vector3(0, 0, -300), _look;
    /// <summary>
    /// Static, so the plug-in is made once per process and shared by every Scene; Frame throws a
    /// null reference if Load never ran.
    /// </summary>
    static BaseUnityPlugin _plugin;

    public Scene() {
        Planet.factoryModel = new FactoryModel(Planet);
        _gpui = Planet.factoryModel.gpuiManager;
        _gpui.activePlanet = Planet;
        _gpui.objectRenderers = new ObjectRenderer[Kinds.Length];
        _gpui.prebuildRenderers = new ObjectRenderer[Kinds.Length];
        // The vege and vein kinds get the types whose culling radius the manager lowers by 10 in
        // sandbox mode; every other kind counts as an entity.
        _gpui.objectTypes = Kinds.Select(k => k == "vege" ? EObjectType.Vegetable : k == "vein" ? EObjectType.Vein : EObjectType.Entity).ToArray();
        GameMain.localPlanet = Planet;
        GameMain.universeSimulator = new UniverseSimulator { localStar = new StarSimulator { sunLight = Sun } };
        GameMain.data = new GameData();
        GameMain.isPaused = false;
        GameCamera.main = Camera;
        RenderSettings.sun = Sun;
        LDB.themes = new ThemeProtoSet();
        // Starts the LOD culling multiplier at 1, the value a lodmul line changes.
        Shader.SetGlobalFloat(Shader.PropertyToID("_Global_LOD_Culling_Mul"), 1f);
        // The default sun points down and forward; Pose then aims the camera from its default eye.
        Sun.transform.rotation = Quaternion.LookRotation(new Vector3(0, -1, 1), Vector3.up);
        Pose();
    }

    /// creates the plug-in once, its settings read from configFile (or none), and wakes it
    public static void Load(string configFile) {
        if (_plugin != null) return;
        // A fresh folder on every load keeps config files from earlier runs from being read; with
        // no configFile the folder stays empty and every setting takes its default.
        var dir = Path.Combine(Path.GetTempPath(), "fennelor-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        // The plug-in is the first BaseUnityPlugin subclass in its assembly, and the config copy
        // is named after the GUID in its BepInPlugin attribute, which is the file the base
        // constructor opens.
        var type = typeof(FenneLor.Plugin).Assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)));
        var guid = ((BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))).GUID;
        if (configFile != null) File.Copy(configFile, Path.Combine(dir, guid + ".cfg"));
        // This must be set before CreateInstance, because the base constructor reads the config
        // file while the plug-in is being built.
        Paths.ConfigPath = dir;
        _plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
        // Awake is sent only after construction, as Unity does.
        _plugin.SendMessage("Awake");
    }

    void Pose() {
        Camera.transform.position = _eye;
        // The eye's own direction from the origin serves as up, so the origin's local up stays up
        // on screen; if the view runs along it, LookRotation falls back to another axis.
        Camera.transform.rotation = Quaternion.LookRotation(_look - _eye, _eye);
    }

    /// <summary>
    /// Invariant culture, so 1.5 parses the same on every machine.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static Vector3 V(string[] w, int at) => new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]));

    /// applies one scene line; a frame line draws a frame and returns what was drawn
    public List<Draw> Apply(string line) {
        // Text after # is dropped and the rest splits on whitespace, so a blank or comment-only
        // line returns null; for example "object lab 10 0 5 # near" gives [object, lab, 10, 0, 5]
        // and kind 2.
        var w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return null;
        int kind = w.Length > 1 ? Array.IndexOf(Kinds, w[1]) : -1;
        var factory = Planet.factory;
        switch (w[0]) {
            // Each camera change poses the camera at once, so eye and look lines may come in any
            // order.
            case "eye": _eye = V(w, 1); Pose(); break;
            case "look": _look = V(w, 1); Pose(); break;
            case "fov": Camera.fieldOfView = F(w[1]); break;
            case "aspect": Camera.aspect = F(w[1]); break;
            case "sun":
                // Puts back the light that nosun removed, on both the star and RenderSettings,
                // then points it along the given direction.
                GameMain.universeSimulator.localStar.sunLight = RenderSettings.sun = Sun;
                Sun.transform.rotation = Quaternion.LookRotation(V(w, 1), Vector3.up);
                break;
            case "nosun": GameMain.universeSimulator.localStar.sunLight = RenderSettings.sun = null; break;
            case "radius": Planet.realRadius = F(w[1]); break;
            // Written to theme 0, which is the theme the planet selects.
            case "culling": LDB.themes.dataArray[0].CullingRadius = F(w[1]); break;
            case "sandbox": GameMain.data.gameDesc.isSandboxMode = bool.Parse(w[1]); break;
            case "lodmul": Shader.SetGlobalFloat(Shader.PropertyToID("_Global_LOD_Culling_Mul"), F(w[1])); break;
            case "paused": GameMain.isPaused = bool.Parse(w[1]); break;
            case "model":
                // model <kind> <lods> <cullingHeight> <shadowSubmeshes>: LOD j's mesh is named
                // "<kind> lodj" and its distance defaults to 100·(j+1), so 3 LODs give 100, 200,
                // 300; a second model line replaces the kind's renderer and loses its objects.
                int lods = int.Parse(w[2]);
                _descs[kind] = new ObjectDesc {
                    lodCount = lods, cullingHeight = F(w[3]),
                    lodMeshes = Enumerable.Range(0, lods).Select(j => new Mesh { name = $"{w[1]} lod{j}" }).ToArray(),
                    lodDistances = Enumerable.Range(1, lods).Select(j => 100f * j).ToArray(),
                };
                _shadows[kind] = int.Parse(w[4]);
                _gpui.objectRenderers[kind] = Renderer(kind, _descs[kind]);
                break;
            // Replaces the array on the kind's desc, which the renderer shares; a prebuild
            // renderer made earlier keeps the old array, and a model line must come first.
            case "distances": _descs[kind].lodDistances = w.Skip(2).Select(F).ToArray(); break;
            // object adds objId 1 at x y z; empty adds objId 0, a free slot that still moves the
            // cursor.
            case "object": _gpui.objectRenderers[kind].AddInst(1, V(w, 2)); break;
            case "empty": _gpui.objectRenderers[kind].AddInst(0, default); break;
            case "prebuild":
                var d = _descs[kind];
                // Made on first use from the kind's current model, with " prebuild " in its mesh
                // names, so "lab lod0" becomes "lab prebuild lod0"; without an earlier model line,
                // d is null.
                _gpui.prebuildRenderers[kind] ??= Renderer(kind, new ObjectDesc {
                    lodCount = d.lodCount, cullingHeight = d.cullingHeight, lodDistances = d.lodDistances,
                    lodMeshes = d.lodMeshes.Select(m => new Mesh { name = m.name.Replace(" ", " prebuild ") }).ToArray(),
                });
                _gpui.prebuildRenderers[kind].AddInst(1, V(w, 2));
                break;
            case "belt":
                // Every three numbers make one anchor, and leftover numbers short of three are
                // dropped. The first belt line sets the batch's node width to its anchor count and
                // its capacity to four such nodes; every later belt needs at least that many
                // anchors, because each node copies nodeWidth of them.
                var anchors = Enumerable.Range(0, (w.Length - 1) / 3).Select(i => new BeltAnchor { pos = V(w, 1 + i * 3) }).ToArray();
                var traffic = factory.cargoTraffic;
                if (traffic.beltRenderingBatch.Length == 0)
                    traffic.beltRenderingBatch = new[] { new BeltRenderingBatch(0, anchors.Length, anchors.Length * 4) };
                // Belts keeps each belt's first anchor index, so unbelt counts belts from 1 in the
                // order they were added.
                Belts.Add(traffic.beltRenderingBatch[0].AddNode(anchors));
                break;
            // The removed belt's entry stays in Belts, so later numbers don't shift; a belt added
            // next reuses the slot but gets a new number.
            case "unbelt": factory.cargoTraffic.beltRenderingBatch[0].RemoveNode(Belts[int.Parse(w[1]) - 1]); break;
            // cargo <item> x y z; item 0 fills a slot but is not counted.
            case "cargo": factory.cargoContainer.AddCargo(int.Parse(w[1]), V(w, 2)); break;
            case "anim":
                int n = int.Parse(w[2]);
                // Any word other than entity, craft or vein sets the enemy cursor.
                if (w[1] == "entity") factory.entityCursor = n;
                else if (w[1] == "craft") factory.craftCursor = n;
                else if (w[1] == "vein") factory.veinCursor = n;
                else factory.enemyCursor = n;
                break;
            // frame [ticks]; with no count, one tick.
            case "frame": return Frame(w.Length > 1 ? long.Parse(w[1]) : 1);
            // An unknown first word throws, so a typo stops the scene.
            default: throw new FormatException($"unknown scene line: {line}");
        }
        return null;
    }

    /// <summary>
    /// Object and vein kinds use the base ObjectRenderer; the others get their own subclass.
    /// </summary>
    ObjectRenderer Renderer(int kind, ObjectDesc desc) => Kinds[kind] switch {
        "inserter" => new InserterRenderer(desc, _shadows[kind]),
        "lab" => new LabRenderer(desc, _shadows[kind]),
        "dynamic" => new DynamicRenderer(desc, _shadows[kind]),
        "vege" => new VegeRenderer(desc, _shadows[kind]),
        _ => new ObjectRenderer(desc, _shadows[kind]),
    };

    /// one frame: the player loop's Update, the game's draw of the local planet, the camera's render
    public List<Draw> Frame(long ticks) {
        // The steps follow a game frame: the tick advances unless the game is paused, the
        // plug-in's Update runs, then the manager, belts, cargo and animation uploads queue their
        // work, and only Camera.Render reads the queued args. Whatever the plug-in changes in
        // Update is therefore seen by this frame's draws.
        Time.frameCount++;
        if (!GameMain.isPaused) GameMain.gameTick += ticks;
        // Set on every frame, because the manager's Render does nothing while this is null.
        _gpui.activeFactory = Planet.factory;
        _plugin.SendMessage("Update");
        _gpui.Render();
        foreach (var batch in Planet.factory.cargoTraffic.beltRenderingBatch) batch.Draw(Camera);
        Planet.factory.cargoContainer.Draw(Camera);
        Planet.factoryModel.DrawInstancedBatches();
        return Camera.Render();
    }

    /// what the frame drew, a line a draw, then which renderers the GPU culled and the anim uploads
    public IEnumerable<string> Report(List<Draw> draws) {
        // The tick shown is the running total, so a paused frame repeats the previous tick.
        yield return $"frame {Time.frameCount} (tick {GameMain.gameTick})";
        foreach (var d in draws) {
            // One line per draw, e.g. "lab lod0 drawn 3 cascades 3 3 2 0", with the name padded to
            // 26 characters.
            var name = d.mesh.name + (d.castShadows == ShadowCastingMode.Off ? " (no shadows)" : "");
            yield return $"  {name,-26} drawn {d.count,4}" + (d.cascades == null ? "" : $"   cascades {string.Join(" ", d.cascades)}");
        }
        // A kind counts as GPU-culled when its renderer's dispatch count has grown since the last
        // report; _dispatched then takes the new counts.
        var gpu = Kinds.Where((k, i) => (_gpui.objectRenderers[i]?.cullShader.dispatched ?? 0) > _dispatched[i]).ToList();
        for (int i = 0; i < Kinds.Length; i++) _dispatched[i] = _gpui.objectRenderers[i]?.cullShader.dispatched ?? 0;
        if (gpu.Count > 0) yield return "  culled by the game's GPU pass: " + string.Join(" ", gpu);
        var m = Planet.factoryModel;
        // This order must match the five slots of _writes. Each upload shows the element count of
        // its last SetData, or "skipped" when no SetData ran since the last report.
        var buffers = new[] { ("entity", m.entityAnimBuffer), ("sign", m.entitySignBuffer), ("craft", m.craftAnimBuffer), ("vein", m.veinAnimBuffer), ("enemy", m.enemyAnimBuffer) };
        yield return "  anim uploads: " + string.Join(", ", buffers.Select((b, i) =>
            b.Item1 + " " + (b.Item2.writes > _writes[i] ? b.Item2.lastWritten.ToString() : "skipped")));
        for (int i = 0; i < buffers.Length; i++) _writes[i] = buffers[i].Item2.writes;
    }

    /// <summary>
    /// Counts as of the previous Report: one per kind, and one per animation buffer.
    /// </summary>
    readonly int[] _dispatched = new int[Kinds.Length];
    readonly int[] _writes = new int[5];
}
