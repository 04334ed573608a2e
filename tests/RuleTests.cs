using System.Linq;
using FenneLor;
using UnityEngine;
using Xunit;
using static JobTests;

/// The rules the jobs rest on: which cascade a caster reaches, the stable packing by cascade, and
/// the counters that carry the cascade counts.
public class RuleTests {
    [Fact]
    public void FirstTakesTheNearestCascadeTheShadowAlongTheLightAndZeroWhenNotValid() {
        var camera = new Camera();
        camera.transform.position = new Vector3(0, 202, 0);
        var down = new Cascades(camera, new Vector3(0, -1, 0), 200, 0, 0);
        // a point in both the first and the second sphere takes the first
        Assert.Equal(0, down.First(0, 202, 3, 0, 0));
        Assert.Equal(3, down.First(0, 202, 250, 0, 0));
        Assert.Equal(Cascades.None, down.First(0, 202, 500, 0, 0));
        // high above the near ground: only its shadow, cast down the light, falls in the first
        Assert.Equal(0, down.First(0, 260, 5, 0, 0));
        Assert.Equal(2, new Cascades(camera, new Vector3(1, 0, 0), 200, 0, 0).First(0, 260, 5, 0, 0));
        Assert.Equal(0, new Cascades(camera, Vector3.zero, 200, 0, 0).First(0, 202, 500, 0, 0));
    }

    [Fact]
    public void PackingByCascadeKeepsTheOrderWithinEachCascade() {
        var (scene, draws) = Run("model object 1 2 1\ndistances object 500\nobject object 0 201 140\nobject object 0 201 60\n"
            + "object object 0 215 0\nobject object 0 226 -25\n"
            + "belt 0 201 140  0 201 141\nbelt 0 226 -25  0 226 -24\nbelt 0 225 -20  0 225 -19\n"
            + "cargo 5 0 200.3 0\ncargo 6 0 200.3 -20\ncargo 7 0 200.3 2\nframe\nframe\n");
        // Added farthest first: the nearer cascades come first, each in the order added.
        var ids = scene.Planet.factoryModel.gpuiManager.objectRenderers[0].lodBatches[0].idBuffer;
        Assert.Equal(new uint[] { 3, 4, 2, 1 }, ids.GetData<uint>().Take(4));
        var belt = Find(draws, "belt").properties.buffers[Shader.PropertyToID("_Buffer")].GetData<BeltAnchor>();
        Assert.Equal(new float[] { -25, -24, -20, -19, 140, 141 }, belt.Take(6).Select(a => a.pos.z));
        var cargo = Find(draws, "cargo").properties.buffers[Shader.PropertyToID("_Buffer")].GetData<Cargo>();
        Assert.Equal(new[] { 6, 5, 7 }, cargo.Take(3).Select(c => c.item));
    }

    [Fact]
    public void CascadeCountsUploadOnlyTheCountersThatMoved() {
        var counts = new CascadeCounts();
        int[] Read() {
            var read = new ComputeBuffer(5, sizeof(uint));
            for (int i = 0; i < 5; i++) ComputeBuffer.CopyCount(counts.Counters[i], read, i * 4);
            return read.GetData<int>();
        }
        new[] { 0, 2, 2, 5, 5 }.CopyTo(counts.Prefix, 0);
        counts.Upload();
        Assert.Equal(new[] { 0, 2, 2, 5, 5 }, Read());
        // counters whose count stayed are not set again
        counts.Counters[0].SetCounterValue(9);
        counts.Counters[2].SetCounterValue(9);
        counts.Prefix[2] = 3;
        counts.Upload();
        Assert.Equal(new[] { 9, 2, 3, 5, 5 }, Read());
    }
}
