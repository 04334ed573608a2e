// Stand-in for the game (global namespace), which can't be had here: the types and members that the
// plug-in calls, and what a host (the example, the tests) needs to set up a planet and draw it. The
// methods that the plug-in patches are kept from inlining, or a patch could silently miss them.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

public static class GameMain {
    public static PlanetData localPlanet;
    public static GameData data = new GameData();
    public static long gameTick;
    public static bool isPaused;
    public static UniverseSimulator universeSimulator;
    public static IconSet iconSet = new IconSet();
}

public class GameData { public GameDesc gameDesc = new GameDesc(); }
public class GameDesc { public bool isSandboxMode; }

public static class GameCamera { public static Camera main; }

public class UniverseSimulator {
    public StarSimulator localStar;
    public StarSimulator LocalStarSimulator() => localStar;
}

public class StarSimulator { public Light sunLight; }

public class IconSet {
    public Texture texture = new Texture();
    public ComputeBuffer itemIconIndexBuffer = new ComputeBuffer(1, sizeof(uint));
}

public static class Configs { public static BuiltinConfig builtin = new BuiltinConfig(); }

public class BuiltinConfig {
    public Mesh[] beltMesh = { new Mesh { name = "belt" } };
    public Material[] beltMat = { new Material() };
    public Material cargoMat = new Material();
    public Mesh cargoMesh = new Mesh { name = "cargo" };
}

public static class LDB { public static ThemeProtoSet themes = new ThemeProtoSet(); }

public class ThemeProto { public float CullingRadius; }

public class ThemeProtoSet {
    public ThemeProto[] dataArray = { new ThemeProto() };
    public ThemeProto Select(int id) => dataArray[id];
}

public class PlanetData {
    public float realRadius = 200f;
    public int theme;
    public PlanetFactory factory;
    public FactoryModel factoryModel;
}

public struct AnimData { public float time; public uint state; }

public class PlanetFactory {
    public CargoTraffic cargoTraffic = new CargoTraffic();
    public CargoContainer cargoContainer = new CargoContainer();
    public AnimData[] entityAnimPool = new AnimData[256], entitySignPool = new AnimData[256],
        craftAnimPool = new AnimData[256], veinAnimPool = new AnimData[256], enemyAnimPool = new AnimData[256];
    public int entityCursor, craftCursor, veinCursor, enemyCursor;

    /// the factory's display is let go (the plug-in releases its cargo buffers after this)
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadDisplay() { }
}

public class FactoryModel {
    public PlanetData planet;
    public GPUInstancingManager gpuiManager = new GPUInstancingManager();
    public ComputeBuffer entityAnimBuffer, entitySignBuffer, craftAnimBuffer, veinAnimBuffer, enemyAnimBuffer;

    public FactoryModel(PlanetData planet) {
        this.planet = planet;
        var f = planet.factory;
        int stride = Marshal.SizeOf<AnimData>();
        entityAnimBuffer = new ComputeBuffer(f.entityAnimPool.Length, stride);
        entitySignBuffer = new ComputeBuffer(f.entitySignPool.Length, stride);
        craftAnimBuffer = new ComputeBuffer(f.craftAnimPool.Length, stride);
        veinAnimBuffer = new ComputeBuffer(f.veinAnimPool.Length, stride);
        enemyAnimBuffer = new ComputeBuffer(f.enemyAnimPool.Length, stride);
    }

    /// uploads the animation pools for this frame's instanced draws
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawInstancedBatches() {
        var f = planet.factory;
        entityAnimBuffer.SetData(f.entityAnimPool);
        entitySignBuffer.SetData(f.entitySignPool);
        craftAnimBuffer.SetData(f.craftAnimPool);
        veinAnimBuffer.SetData(f.veinAnimPool);
        enemyAnimBuffer.SetData(f.enemyAnimPool);
    }
}

public enum EObjectType { Entity, Vegetable, Vein }

public class GPUInstancingManager {
    public PlanetFactory activeFactory;
    public PlanetData activePlanet;
    public ObjectRenderer[] objectRenderers = new ObjectRenderer[0];
    public ObjectRenderer[] prebuildRenderers = new ObjectRenderer[0];
    public EObjectType[] objectTypes = new EObjectType[0];

    /// hands every renderer the main camera and its culling radius, and each renders
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Render() {
        if (activeFactory == null) return;
        var cam = GameCamera.main;
        float tan = Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f) * cam.aspect * 1.05f;
        float dot = Mathf.Cos(Mathf.Atan(tan));
        Vector3 pos = cam.transform.position, fwd = cam.transform.forward;
        float radius = LDB.themes.Select(activePlanet.theme).CullingRadius;
        float sandbox = GameMain.data.gameDesc.isSandboxMode ? radius - 10f : radius;
        for (int i = 0; i < objectRenderers.Length; i++) {
            float r = objectTypes[i] == EObjectType.Vegetable || objectTypes[i] == EObjectType.Vein ? sandbox : radius;
            objectRenderers[i]?.Render(pos, fwd, dot, activePlanet.realRadius, r);
            prebuildRenderers[i]?.Render(pos, fwd, dot, activePlanet.realRadius, r);
        }
    }
}

public struct GPUOBJECT { public uint objId; public float posx, posy, posz; }

public class ObjectDesc {
    public int lodCount;
    public Mesh[] lodMeshes;
    public float[] lodDistances;
    public float cullingHeight;
}

public class BatchRenderer {
    public int lod, castShadow, subCount = 1, argOffset;
    public Mesh mesh;
    public Material material = new Material();
    public ComputeBuffer idBuffer, argBuffer;
    readonly MaterialPropertyBlock _props = new MaterialPropertyBlock();

    public void SetAdditionalBuffer(string name, ComputeBuffer buffer) => _props.SetBuffer(Shader.PropertyToID(name), buffer);
    public void SetAdditionalBuffer(int id, ComputeBuffer buffer) => _props.SetBuffer(id, buffer);
    public void SetAdditionalFloat(string name, float value) { }

    /// one indirect draw per submesh; the first castShadow submeshes cast shadows
    public void Render() {
        for (int s = 0; s < subCount; s++)
            Graphics.DrawMeshInstancedIndirect(mesh, s, material, new Bounds(Vector3.zero, new Vector3(10000, 10000, 10000)),
                argBuffer, (argOffset + s * 5) * 4, _props, s < castShadow ? ShadowCastingMode.On : ShadowCastingMode.Off,
                true, 0, null, LightProbeUsage.BlendProbes);
    }
}

public class ObjectRenderer {
    public GPUOBJECT[] instPool = new GPUOBJECT[64];
    /// the next slot; slot 0 is never used
    public int instCursor = 1;
    public ObjectDesc objectDesc;
    public BatchRenderer[] lodBatches;
    public ComputeShader cullShader = new ComputeShader();

    public ObjectRenderer(ObjectDesc desc, int castShadow) {
        objectDesc = desc;
        lodBatches = new BatchRenderer[desc.lodCount];
        for (int j = 0; j < desc.lodCount; j++) {
            var args = new ComputeBuffer(5, sizeof(uint), ComputeBufferType.IndirectArguments);
            args.SetData(new uint[] { desc.lodMeshes[j].GetIndexCount(0), 0, 0, 0, 0 });
            lodBatches[j] = new BatchRenderer { lod = j, castShadow = castShadow, mesh = desc.lodMeshes[j], argBuffer = args };
        }
        Grow(instPool.Length);
    }

    void Grow(int capacity) {
        Array.Resize(ref instPool, capacity);
        foreach (var b in lodBatches) b.idBuffer = new ComputeBuffer(capacity, sizeof(uint), ComputeBufferType.Append);
    }

    /// puts an object (objId 0: an empty slot) at the cursor
    public void AddInst(uint objId, Vector3 pos) {
        if (instCursor == instPool.Length) Grow(instPool.Length * 2);
        instPool[instCursor++] = new GPUOBJECT { objId = objId, posx = pos.x, posy = pos.y, posz = pos.z };
    }

    /// The GPU culls the pool into each LOD's id buffer, whose counter becomes the draw's count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Render(Vector3 camPos, Vector3 camFwd, float camCullDot, float planetRadius, float cullingRadius) {
        var cs = cullShader;
        cs.SetVector("_CamPos", camPos);
        cs.SetVector("_CamFwd", camFwd);
        cs.SetFloat("_CamCullDot", camCullDot);
        cs.SetFloat("_PlanetRadius", planetRadius);
        cs.SetFloat("_CullingRadius", cullingRadius);
        cs.SetInt("_InstCursor", instCursor);
        foreach (var b in lodBatches) {
            b.idBuffer.SetCounterValue(0);
            cs.SetBuffer(0, "_IdBuffer" + b.lod, b.idBuffer);
        }
        cs.Dispatch(0, (instCursor + 63) / 64, 1, 1);
        foreach (var b in lodBatches) {
            for (int s = 0; s < b.subCount; s++) ComputeBuffer.CopyCount(b.idBuffer, b.argBuffer, (b.argOffset + s * 5 + 1) * 4);
            b.SetAdditionalBuffer("_IdBuffer", b.idBuffer);
            b.SetAdditionalFloat("_Lod", b.lod);
            b.Render();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Free() {
        foreach (var b in lodBatches) { b.idBuffer.Release(); b.argBuffer.Release(); }
    }
}

public class InserterRenderer : ObjectRenderer {
    public InserterRenderer(ObjectDesc desc, int castShadow) : base(desc, castShadow) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Vector3 camPos, Vector3 camFwd, float camCullDot, float planetRadius, float cullingRadius) =>
        base.Render(camPos, camFwd, camCullDot, planetRadius, cullingRadius);
}

public class LabRenderer : ObjectRenderer {
    public LabRenderer(ObjectDesc desc, int castShadow) : base(desc, castShadow) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Vector3 camPos, Vector3 camFwd, float camCullDot, float planetRadius, float cullingRadius) =>
        base.Render(camPos, camFwd, camCullDot, planetRadius, cullingRadius);
}

public class DynamicRenderer : ObjectRenderer {
    public DynamicRenderer(ObjectDesc desc, int castShadow) : base(desc, castShadow) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Vector3 camPos, Vector3 camFwd, float camCullDot, float planetRadius, float cullingRadius) =>
        base.Render(camPos, camFwd, camCullDot, planetRadius, cullingRadius);
}

public class VegeRenderer : ObjectRenderer {
    public VegeRenderer(ObjectDesc desc, int castShadow) : base(desc, castShadow) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Render(Vector3 camPos, Vector3 camFwd, float camCullDot, float planetRadius, float cullingRadius) =>
        base.Render(camPos, camFwd, camCullDot, planetRadius, cullingRadius);
}

public class CargoTraffic { public BeltRenderingBatch[] beltRenderingBatch = new BeltRenderingBatch[0]; }

[StructLayout(LayoutKind.Sequential, Size = 32)]
public struct BeltAnchor { public Vector3 pos; public Quaternion rot; }

/// Belt nodes of nodeWidth anchors each. The cursors count anchors; a removed node's anchors are
/// cleared and its slot is reused by the next node added.
public class BeltRenderingBatch {
    public int batchIndex, nodeWidth, nodeCapacity, nodeCursor, nodeRecycleCursor;
    public BeltAnchor[] nodePool;
    public float[] statePool;
    public int[] nodeRecycle;
    public Material beltMat;
    ComputeBuffer _anchorBuffer, _stateBuffer;
    readonly ComputeBuffer _args = new ComputeBuffer(5, sizeof(uint), ComputeBufferType.IndirectArguments);
    readonly MaterialPropertyBlock _props = new MaterialPropertyBlock();

    public BeltRenderingBatch(int batchIndex, int nodeWidth, int nodeCapacity) {
        this.batchIndex = batchIndex;
        this.nodeWidth = nodeWidth;
        this.nodeCapacity = nodeCapacity;
        nodePool = new BeltAnchor[nodeCapacity];
        statePool = new float[nodeCapacity];
        nodeRecycle = new int[nodeCapacity];
    }

    /// adds a node of nodeWidth anchors and returns its first anchor's index
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddNode(BeltAnchor[] anchors) => Put(anchors);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddNodeNoRefresh(BeltAnchor[] anchors) => Put(anchors);

    int Put(BeltAnchor[] anchors) {
        int at;
        if (nodeRecycleCursor > 0) {
            nodeRecycleCursor -= nodeWidth;
            at = nodeRecycle[nodeRecycleCursor / nodeWidth];
        } else {
            if (nodeCursor + nodeWidth > nodeCapacity) {
                nodeCapacity *= 2;
                // new arrays, as the game regrows its pools
                Array.Resize(ref nodePool, nodeCapacity);
                Array.Resize(ref statePool, nodeCapacity);
                Array.Resize(ref nodeRecycle, nodeCapacity);
            }
            at = nodeCursor;
            nodeCursor += nodeWidth;
        }
        Array.Copy(anchors, 0, nodePool, at, nodeWidth);
        return at;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveNode(int at) {
        Array.Clear(nodePool, at, nodeWidth);
        Array.Clear(statePool, at, nodeWidth);
        nodeRecycle[nodeRecycleCursor / nodeWidth] = at;
        nodeRecycleCursor += nodeWidth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Free() {
        _anchorBuffer?.Release();
        _stateBuffer?.Release();
        _args.Release();
        nodePool = null;
        statePool = null;
    }

    /// the game's own draw: every live node, the cleared ones being empty on the GPU
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw(Camera _cam) {
        if (_anchorBuffer == null || _anchorBuffer.count < nodeCapacity) {
            _anchorBuffer = new ComputeBuffer(nodeCapacity, 32);
            _stateBuffer = new ComputeBuffer(nodeCapacity, sizeof(float));
        }
        _anchorBuffer.SetData(nodePool, 0, 0, nodeCursor);
        _stateBuffer.SetData(statePool, 0, 0, nodeCursor);
        var mesh = Configs.builtin.beltMesh[batchIndex];
        beltMat ??= UnityEngine.Object.Instantiate(Configs.builtin.beltMat[batchIndex]);
        _args.SetData(new uint[] { mesh.GetIndexCount(0), (uint)((nodeCursor - nodeRecycleCursor) / nodeWidth), 0, 0, 0 });
        Graphics.DrawMeshInstancedIndirect(mesh, 0, beltMat, new Bounds(Vector3.zero, new Vector3(10000, 10000, 10000)), _args, 0,
            _props, ShadowCastingMode.On, true, 0, _cam, LightProbeUsage.BlendProbes);
    }
}

public struct Cargo { public int item; public Vector3 position; public Quaternion rotation; }

/// Cargo in a pool up to cursor; an item of 0 marks an empty slot.
public class CargoContainer {
    public Cargo[] cargoPool = new Cargo[64];
    public int poolCapacity = 64, cursor, cargoCount;
    public Material cargoMatInst;
    ComputeBuffer _buffer;
    readonly ComputeBuffer _args = new ComputeBuffer(5, sizeof(uint), ComputeBufferType.IndirectArguments);
    readonly MaterialPropertyBlock _props = new MaterialPropertyBlock();

    public void AddCargo(int item, Vector3 position) {
        if (cursor == poolCapacity) Array.Resize(ref cargoPool, poolCapacity *= 2);
        cargoPool[cursor++] = new Cargo { item = item, position = position, rotation = Quaternion.identity };
        if (item != 0) cargoCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Free() {
        _buffer?.Release();
        _args.Release();
        cargoPool = null;
    }

    /// the game's own draw: every live cargo
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw(Camera _cam) {
        if (_buffer == null || _buffer.count < poolCapacity) _buffer = new ComputeBuffer(poolCapacity, 32);
        _buffer.SetData(cargoPool, 0, 0, cursor);
        cargoMatInst ??= UnityEngine.Object.Instantiate(Configs.builtin.cargoMat);
        _args.SetData(new uint[] { Configs.builtin.cargoMesh.GetIndexCount(0), (uint)cargoCount, 0, 0, 0 });
        Graphics.DrawMeshInstancedIndirect(Configs.builtin.cargoMesh, 0, cargoMatInst, new Bounds(Vector3.zero, new Vector3(10000, 10000, 10000)),
            _args, 0, _props, ShadowCastingMode.On, true, 0, _cam, LightProbeUsage.BlendProbes);
    }
}
