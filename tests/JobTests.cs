/*
 * These tests check how the plug-in culls entities, belts and cargo, uploads animation data, and
 * handles a failing worker. Each test builds a scene from text command lines, runs frames, and
 * then checks the draws, the patches, the camera hooks, the log and the buffers. The patches, the
 * hooks, the Enabled flags and the log event are static and shared by every test, so the tests
 * must not run in parallel. The worker-failure test therefore sets the flags back in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FenneLor;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Each job through the plug-in as the loader starts it, on a scene the example builds.
public class JobTests {
    /// <summary>
    /// This runs once before any test uses the class, so every test finds the plug-in already
    /// loaded; the start test only checks what this call set up.
    /// </summary>
    static JobTests() => Scene.Load(null);

    /// <summary>
    /// Every scene starts with these commands, so any eye or look line a test adds comes later and
    /// takes their place.
    /// </summary>
    const string View = "radius 200\neye 0 230 -30\nlook 0 200 40\nsun 0 -1 1\n";

    internal static (Scene scene, List<Draw> draws) Run(string lines) {
        var scene = new Scene();
        List<Draw> draws = null;
        // The `?? draws` keeps the last list that was not null, so lines that return nothing do
        // not erase a frame's draws. With two frame lines, the second frame's list is returned;
        // with no frame line, null.
        foreach (var line in (View + lines).Split('\n')) draws = scene.Apply(line) ?? draws;
        return (scene, draws);
    }

    /// <summary>
    /// This returns null when no draw matches and throws if two do. Shadow mode defaults to On, so
    /// unshadowed draws must be asked for with Off.
    /// </summary>
    internal static Draw Find(List<Draw> draws, string mesh, ShadowCastingMode shadows = ShadowCastingMode.On) =>
        draws.SingleOrDefault(d => d.mesh.name == mesh && d.castShadows == shadows);

    [Fact]
    public void StartPatchesEveryTargetAndHooksTheCameraInOrder() {
        // Entries are "Type.Method", so all overloads of a method count as one name.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToHashSet();
        foreach (var name in new[] {
            "GPUInstancingManager.Render", "ObjectRenderer.Render", "ObjectRenderer.Free", "InserterRenderer.Render",
            "LabRenderer.Render", "DynamicRenderer.Render", "VegeRenderer.Render", "FactoryModel.DrawInstancedBatches",
            "BeltRenderingBatch.AddNode", "BeltRenderingBatch.AddNodeNoRefresh", "BeltRenderingBatch.RemoveNode",
            "BeltRenderingBatch.Free", "BeltRenderingBatch.Draw", "CargoContainer.Free", "CargoContainer.Draw",
            "PlanetFactory.UnloadDisplay" })
            Assert.Contains(name, patched);
        // FrameCulling registers the cascade ranges that ShadowCounts then consumes.
        Assert.Equal(new[] { "Run", "OnPreCull" }, Camera.onPreCull.GetInvocationList().Select(d => d.Method.Name));
        Assert.Equal("OnPostRender", Camera.onPostRender.Method.Name);
    }

    [Fact]
    public void SettingsFromTheConfigFileLeaveTheirPartsToTheGame() {
        // A new temporary folder lets the relative file names passed at 55 resolve through
        // WorkingDirectory.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "scene.txt"), View + "model object 1 2 1\nobject object 0 201 10\n"
            + "belt 0 200.2 10  1 200.2 10\nbelt 0 -200.2 0  1 -200.2 0\ncargo 5 0 200.3 120\nanim entity 5\nframe\n");
        File.WriteAllText(Path.Combine(dir, "fennelor.cfg"),
            "[EntityCulling]\nEnabled = false\n[BeltCulling]\nEnabled = false\n[CargoCulling]\nDistantShadows = true\n[AnimUploads]\nEnabled = false\n");
        var example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
        // The example runs in its own dotnet process, so the config's disabled features never
        // touch this process's static flags.
        var run = Process.Start(new ProcessStartInfo("dotnet", $"exec \"{example}\" scene.txt fennelor.cfg") {
            WorkingDirectory = dir, RedirectStandardOutput = true });
        // Output is read to the end before waiting, because a full output pipe could block the
        // child and WaitForExit would never return.
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Contains("culled by the game's GPU pass: object", output);
        // the game's belt draw keeps the node behind the planet; all cargo is near and shadowed
        Assert.Matches(@"belt +drawn +2", output);
        Assert.Matches(@"cargo +drawn +1", output);
        Assert.Matches(@"no shadows\) +drawn +0", output);
        // AnimUploads is off, so the upload is not cut to the 5 live entries.
        Assert.Contains("anim uploads: entity 256", output);
    }

    [Fact]
    public void EntityCullingKeepsWhatIsInViewPicksTheLodAndDropsEmptyLods() {
        // The eye is at (0,230,-30). The first object is about 58 away, under 60, so it gets lod0.
        // The third is about 124 away, between 60 and 200, so it gets lod1. The other two are
        // culled, which leaves lod2 empty.
        var (scene, draws) = Run("model object 3 2 1\ndistances object 60 200 300\n"
            + "object object 0 201 20\nempty object\nobject object 0 201 90\nobject object 0 -201 0\nobject object 300 0 0\nframe\n");
        Assert.Equal(1, Find(draws, "object lod0").count);
        Assert.Equal(1, Find(draws, "object lod1").count);
        Assert.Null(Find(draws, "object lod2"));
        var batches = scene.Planet.factoryModel.gpuiManager.objectRenderers[0].lodBatches;
        // Ids count from 1 in line order, and the empty entry takes 2, so the lod0 and lod1
        // batches start with 1 and 3.
        Assert.Equal(1u, batches[0].idBuffer.GetData<uint>()[0]);
        Assert.Equal(3u, batches[1].idBuffer.GetData<uint>()[0]);
        // Lod0 received only one id, so its next slot is still zero.
        Assert.Equal(0u, batches[0].idBuffer.GetData<uint>()[1]);
    }

    [Fact]
    public void EntityCullingFollowsTheLodMultiplierAndTheSandboxRadius() {
        // The multiplier comes after the object line, so it is already set when the frame is
        // culled.
        var (_, draws) = Run("model object 2 2 1\ndistances object 60 200\nobject object 0 201 20\nlodmul 4\nframe\n");
        Assert.Equal(1, Find(draws, "object lod0").count);
        Assert.Null(Find(draws, "object lod1"));
        // The vegetable culling radius of a sandbox is 10 less, so its sphere no longer hides the object.
        (_, draws) = Run("eye 0 205 -30\nlook 0 201 40\nculling 6\nmodel vege 1 0 1\nobject vege 0 201 10\nframe\n");
        Assert.Null(Find(draws, "vege lod0"));
        (_, draws) = Run("eye 0 205 -30\nlook 0 201 40\nculling 6\nsandbox true\nmodel vege 1 0 1\nobject vege 0 201 10\nframe\n");
        Assert.Equal(1, Find(draws, "vege lod0").count);
        // An eye inside that sphere skips only the horizon test.
        (_, draws) = Run("eye 0 203 -10\nlook 0 201 40\nculling 6\nmodel vege 1 0 1\nobject vege 0 201 10\nframe\n");
        Assert.Equal(1, Find(draws, "vege lod0").count);
    }

    [Fact]
    public void BeltCullingDrawsNodesInViewAndFollowsNodeChanges() {
        var (scene, draws) = Run("belt 0 200.2 10  1 200.2 10\nbelt 0 -200.2 0  1 -200.2 0\nbelt 2 200.2 20  3 200.2 20\nframe\n");
        Assert.Equal(2, Find(draws, "belt").count);
        // Removing a node must reach the culling on the next frame.
        scene.Apply("unbelt 3");
        Assert.Equal(1, Find(scene.Apply("frame"), "belt").count);
        var batch = scene.Planet.factory.cargoTraffic.beltRenderingBatch[0];
        // This calls the game method directly, not a scene command; the count reaching 2 shows the
        // no-refresh path is tracked as well.
        batch.AddNodeNoRefresh(new[] { new BeltAnchor { pos = new Vector3(1, 200.2f, 30) }, new BeltAnchor { pos = new Vector3(2, 200.2f, 30) } });
        var belt = Find(scene.Apply("frame"), "belt");
        Assert.Equal(2, belt.count);
        batch.Free();
        // belt holds the previous frame's draw, and Free must release its args buffer.
        Assert.True(belt.args.released);
        // An eye under the ground skips only the horizon test.
        Assert.Equal(1, Find(Run("nosun\neye 0 180 0\nlook 0 200.2 15\nbelt 0 200.2 10  1 200.2 10\nframe\n").draws, "belt").count);
    }

    [Fact]
    public void CargoCullingSplitsNearAndFarAndReleasesOnFreeAndUnload() {
        // The eye is at z -30, so the cargo at z -45 is behind it, about 33 away. The one at z 120
        // is far, and the one at y -200.3 is behind the planet.
        var (scene, draws) = Run("cargo 5 0 200.3 12\ncargo 0 0 0 0\ncargo 5 0 200.3 120\ncargo 5 0 -200.3 0\ncargo 5 0 200.3 -45\nframe\n");
        // the near cargo behind the camera stays: its shadow may fall into view
        var near = Find(draws, "cargo");
        Assert.Equal(2, near.count);
        // Far cargo goes to the draw without shadows.
        Assert.Equal(1, Find(draws, "cargo", ShadowCastingMode.Off).count);
        scene.Apply("nosun");
        // With no sun, the cargo behind the camera has no shadow that could fall into view, so it
        // is dropped.
        Assert.Equal(1, Find(scene.Apply("frame"), "cargo").count);
        // Unloading must release the args of the draw already handed out.
        scene.Planet.factory.UnloadDisplay();
        Assert.True(near.args.released);
        // The next frame must build fresh args rather than reuse the released ones.
        var again = Find(scene.Apply("frame"), "cargo");
        Assert.False(again.args.released);
        scene.Planet.factory.cargoContainer.Free();
        Assert.True(again.args.released);
    }

    [Fact]
    public void ShadowPassesTakeTheCascadeCountsAndTheFullCountAfter() {
        // The objects lie about 6, 34, 95 and 173 from the eye. Run returns the second frame's
        // draws.
        var (_, draws) = Run("model object 1 2 1\ndistances object 500\nobject object 0 226 -25\nobject object 0 215 0\n"
            + "object object 0 201 60\nobject object 0 201 140\nbelt 0 226 -25  0 226 -24\nbelt 0 201 140  0 201 141\nframe\nframe\n");
        var objects = Find(draws, "object lod0");
        // The counts grow cascade by cascade in near-to-far order, and the last one equals the
        // full count.
        Assert.Equal(new[] { 2, 3, 4, 4 }, objects.cascades);
        Assert.Equal(4, objects.count);
        var belt = Find(draws, "belt");
        Assert.True(belt.cascades[0] < belt.count);
        Assert.Equal(2, belt.count);
    }

    [Fact]
    public void AnimUploadsAreCutToTheLiveCountAndSkippedWithinATick() {
        var (scene, _) = Run("anim entity 5\nanim craft 3\nframe\n");
        var model = scene.Planet.factoryModel;
        // Each upload is cut to the number of live entries, 5 and 3.
        Assert.Equal(5, model.entityAnimBuffer.lastWritten);
        Assert.Equal(3, model.craftAnimBuffer.lastWritten);
        int writes = model.entityAnimBuffer.writes;
        // Another frame with the same argument is within the same tick, so nothing is written.
        scene.Apply("frame 0");
        Assert.Equal(writes, model.entityAnimBuffer.writes);
        scene.Apply("paused true");
        scene.Apply("frame 0");
        // Once paused, the same frame writes exactly once more.
        Assert.Equal(writes + 1, model.entityAnimBuffer.writes);
    }

    [Fact]
    public void AFailingWorkerIsLoggedAndTurnsCullingOff() {
        var logged = new List<string>();
        Plugin.Log.Logged += logged.Add;
        try {
            // two LODs but one distance: the worker reads past the distances
            var (scene, _) = Run("model lab 2 2 1\ndistances lab 50\nobject lab 0 201 10\nobject lab 0 201 12\nframe\n");
            Assert.Contains(logged, l => l.Contains("Culling failed and is now off"));
            Assert.False(EntityCulling.Enabled || BeltCulling.Enabled || CargoCulling.Enabled);
            var shader = scene.Planet.factoryModel.gpuiManager.objectRenderers[2].cullShader;
            // With culling off, each frame dispatches the game's own cull shader once again.
            int dispatched = shader.dispatched;
            scene.Apply("frame");
            Assert.Equal(dispatched + 1, shader.dispatched);
            // The worker error is cleared once culling has been switched off.
            Assert.Null(Workers.Entities.Error);
        } finally {
            Plugin.Log.Logged -= logged.Add;
            // These flags are static, so later tests would otherwise run with culling off.
            EntityCulling.Enabled = BeltCulling.Enabled = CargoCulling.Enabled = true;
        }
    }

    [Fact]
    public void WorkersRunEachIndexOnceAndKeepTheFirstError() {
        var job = new Workers.Job();
        var ran = new int[200];
        // Every seventh index sleeps so that the indices interleave across threads; the counts use
        // Interlocked because indices may run on different threads.
        Workers.Begin(job, ran.Length, i => {
            Thread.Sleep(i % 7 == 0 ? 1 : 0);
            Interlocked.Increment(ref ran[i]);
            if (i == 50) throw new InvalidOperationException("chunk 50");
        });
        Workers.Wait(job);
        Assert.All(ran, n => Assert.Equal(1, n));
        // Index 50 is the only one that throws, and its exception is kept on the job.
        Assert.Equal("chunk 50", job.Error.Message);
        // Waiting on a job that has already finished, or on one that never began, must return
        // without hanging or throwing.
        Workers.Wait(job);
        Workers.Wait(new Workers.Job());
    }
}
