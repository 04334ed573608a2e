// Stand-in for the Unity engine (namespaces UnityEngine and UnityEngine.Rendering), which can't be
// had here. Only what the plug-in, the game stand-in and the example call. A GPU and a renderer are
// not rebuilt: buffers hold their bytes, command buffers run when the light's passes run, draws are
// recorded, and Camera.Render reads their instance counts as a renderer would.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;
using N = System.Numerics;

namespace UnityEngine {

public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default;
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    /// <summary>
    /// A zero vector gives NaN here; Unity returns zero when the magnitude is under 1e-5.
    /// </summary>
    public Vector3 normalized => this * (1f / magnitude);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    /// <summary>
    /// The comparison is exact here, while Unity's == treats vectors less than about 1e-5 apart as
    /// equal.
    /// </summary>
    public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
}

public struct Vector4 {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0);
}

public struct Quaternion {
    public float x, y, z, w;
    public static Quaternion identity => new Quaternion { w = 1 };

    /// the rotation that turns Vector3.forward to forward, with up kept as near as it can be
    public static Quaternion LookRotation(Vector3 forward, Vector3 up) {
        var f = N.Vector3.Normalize(new N.Vector3(forward.x, forward.y, forward.z));
        var u = new N.Vector3(up.x, up.y, up.z);
        var r = N.Vector3.Cross(u, f);
        // a forward along up takes another axis as up
        if (r.LengthSquared() < 1e-12f) r = N.Vector3.Cross(N.Vector3.UnitX, f);
        r = N.Vector3.Normalize(r);
        u = N.Vector3.Cross(f, r);
        var q = N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
            r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0, f.X, f.Y, f.Z, 0, 0, 0, 0, 1));
        return new Quaternion { x = q.X, y = q.Y, z = q.Z, w = q.W };
    }

    public static Vector3 operator *(Quaternion q, Vector3 v) {
        var t = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), new N.Quaternion(q.x, q.y, q.z, q.w));
        return new Vector3(t.X, t.Y, t.Z);
    }

    /// degrees between two rotations
    public static float Angle(Quaternion a, Quaternion b) {
        var dot = MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w);
        return dot >= 1f ? 0f : MathF.Acos(dot) * 2f * Mathf.Rad2Deg;
    }
}

public struct Matrix4x4 {
    public float m00, m02, m11, m12, m22, m23, m32;
}

public struct Bounds {
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 min => center - size * 0.5f;
    public Vector3 max => center + size * 0.5f;
}

public static class Mathf {
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public static float Tan(float f) => MathF.Tan(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Atan(float f) => MathF.Atan(f);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
}

public static class Time {
    /// advanced by the host, once a frame
    public static int frameCount;
}

public enum ShadowProjection { CloseFit, StableFit }

public static class QualitySettings {
    public static int shadowCascades = 4;
    public static ShadowProjection shadowProjection = ShadowProjection.StableFit;
    public static float shadowDistance = 150f;
    public static Vector3 shadowCascade4Split = new Vector3(0.067f, 0.2f, 0.467f);
}

public class Object {
    public string name;
    /// <summary>
    /// A shallow copy that keeps the name; Unity's Instantiate clones the object and adds "(Clone)"
    /// to its name.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();
}

public class Transform {
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public Vector3 forward => rotation * Vector3.forward;
}

/// <summary>
/// SendMessage here calls only this object's own method and skips a missing one without a word;
/// Unity sends to every MonoBehaviour on the GameObject and logs an error when none of them has the
/// method.
/// </summary>
public class MonoBehaviour : Object {
    /// calls the named message method, as Unity calls Awake and Update
    public void SendMessage(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public class Texture : Object { }

public class Mesh : Object {
    public Bounds bounds = new Bounds(new Vector3(0, 1, 0), new Vector3(2, 2, 2));
    public uint indexCount = 36;
    /// <summary>
    /// Every submesh gives the same fixed count, unlike Unity, which returns each submesh's own
    /// index count.
    /// </summary>
    public uint GetIndexCount(int submesh) => indexCount;
}

public class Material : Object {
    /// <summary>
    /// Both setters ignore their arguments; Unity stores them on the material.
    /// </summary>
    public void SetTexture(string name, Texture value) { }
    public void SetBuffer(string name, ComputeBuffer value) { }
}

public class MaterialPropertyBlock {
    public readonly Dictionary<int, ComputeBuffer> buffers = new Dictionary<int, ComputeBuffer>();
    public void SetBuffer(int nameID, ComputeBuffer value) => buffers[nameID] = value;
}

public static class Shader {
    static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
    static readonly Dictionary<int, Vector4> Globals = new Dictionary<int, Vector4>();
    public static int PropertyToID(string name) {
        lock (Ids) {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }
    public static void SetGlobalFloat(int id, float value) => Globals[id] = new Vector4(value, 0, 0, 0);
    public static float GetGlobalFloat(int id) => Globals.TryGetValue(id, out var v) ? v.x : 0f;
    public static void SetGlobalVector(int id, Vector4 value) => Globals[id] = value;
    public static Vector4 GetGlobalVector(int id) => Globals.TryGetValue(id, out var v) ? v : default;
}

public enum ComputeBufferType { Default, Append, IndirectArguments }

/// count elements of stride bytes, and the hidden counter of an append buffer
public class ComputeBuffer {
    readonly byte[] _data;
    readonly int _stride;
    uint _counter;
    public readonly int count;
    /// elements written by the last SetData, and how many SetData calls there were
    public int lastWritten, writes;

    public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
    public ComputeBuffer(int count, int stride, ComputeBufferType type) {
        this.count = count;
        _stride = stride;
        _data = new byte[count * stride];
    }

    public void SetData(Array data) => SetData(data, 0, 0, data.Length);

    public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) {
        int size = Marshal.SizeOf(data.GetType().GetElementType());
        if (managedBufferStartIndex + count > data.Length || (computeBufferStartIndex + count) * size > _data.Length)
            throw new ArgumentOutOfRangeException(nameof(count), "SetData reaches past the array or the buffer");
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try {
            Marshal.Copy(handle.AddrOfPinnedObject() + managedBufferStartIndex * size, _data,
                computeBufferStartIndex * size, count * size);
        } finally {
            handle.Free();
        }
        lastWritten = count;
        writes++;
    }

    /// reads the buffer back as elements of T
    public T[] GetData<T>() where T : struct => MemoryMarshal.Cast<byte, T>(_data).ToArray();

    public uint ReadUInt(int byteOffset) => BitConverter.ToUInt32(_data, byteOffset);
    internal void WriteUInt(int byteOffset, uint value) => BitConverter.TryWriteBytes(_data.AsSpan(byteOffset), value);

    public void SetCounterValue(uint counterValue) => _counter = counterValue;

    /// writes src's counter as a uint at dstOffsetBytes of dst
    public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) =>
        dst.WriteUInt(dstOffsetBytes, src._counter);

    public bool released;
    /// <summary>
    /// Release only sets a flag, and the data stays readable and writable; Unity frees a released
    /// buffer.
    /// </summary>
    public void Release() => released = true;
}

/// The GPU's compute shaders are not rebuilt: Dispatch only counts that it ran.
public class ComputeShader {
    public int dispatched;
    public void SetVector(string name, Vector4 val) { }
    public void SetFloat(string name, float val) { }
    public void SetInt(string name, int val) { }
    public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
    public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) => dispatched++;
}

public class Light : Object {
    public readonly Transform transform = new Transform();
    readonly List<(LightEvent evt, CommandBuffer buffer, ShadowMapPass mask)> _buffers = new List<(LightEvent, CommandBuffer, ShadowMapPass)>();

    public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer, ShadowMapPass shadowPassMask) =>
        _buffers.Add((evt, buffer, shadowPassMask));

    public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) =>
        _buffers.RemoveAll(b => b.evt == evt && b.buffer == buffer);

    internal void Run(LightEvent evt, ShadowMapPass pass) {
        foreach (var b in _buffers) if (b.evt == evt && (b.mask & pass) != 0) b.buffer.Execute();
    }
}

public static class RenderSettings {
    /// the light whose shadow passes the camera renders
    public static Light sun;
}

/// one indirect draw of a frame, and the instance counts the renderer read for it
public sealed class Draw {
    public Mesh mesh;
    public Camera camera;
    public ComputeBuffer args;
    public int argsOffset;
    public MaterialPropertyBlock properties;
    public ShadowCastingMode castShadows;
    /// the count in each of the four cascade passes; null when no shadow pass drew it
    public int[] cascades;
    public int count;
}

public static class Graphics {
    internal static readonly List<Draw> Queued = new List<Draw>();

    /// <summary>
    /// Records the draw and ignores the material, submesh, bounds and layer; Unity culls the whole
    /// draw by its bounds against each camera.
    /// </summary>
    public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds,
        ComputeBuffer bufferWithArgs, int argsOffset, MaterialPropertyBlock properties, ShadowCastingMode castShadows,
        bool receiveShadows, int layer, Camera camera, LightProbeUsage lightProbeUsage) =>
        Queued.Add(new Draw { mesh = mesh, camera = camera, args = bufferWithArgs, argsOffset = argsOffset, properties = properties, castShadows = castShadows });
}

public class Camera : Object {
    public delegate void CameraCallback(Camera cam);
    public static CameraCallback onPreCull;
    public static CameraCallback onPostRender;

    public readonly Transform transform = new Transform();
    public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = 0.3f, farClipPlane = 1000f;
    public bool orthographic;

    public Matrix4x4 projectionMatrix {
        get {
            float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), n = nearClipPlane, d = farClipPlane;
            return new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = -(d + n) / (d - n), m23 = -2f * d * n / (d - n), m32 = -1f };
        }
    }

    /// The stand-in renderer: pre-cull, the sun's four cascade passes, the main pass, post-render.
    /// Instance counts are read from the args buffers as each pass runs.
    public List<Draw> Render() {
        onPreCull?.Invoke(this);
        var draws = Graphics.Queued.FindAll(d => d.camera == null || d.camera == this);
        var sun = RenderSettings.sun;
        // Runs four cascade passes whenever a sun is set, whatever QualitySettings.shadowCascades
        // holds; Unity renders as many cascades as that setting gives.
        for (int i = 0; sun != null && i < 4; i++) {
            var pass = (ShadowMapPass)((int)ShadowMapPass.DirectionalCascade0 << i);
            sun.Run(LightEvent.BeforeShadowMapPass, pass);
            foreach (var d in draws) {
                if (d.castShadows == ShadowCastingMode.Off) continue;
                d.cascades ??= new int[4];
                d.cascades[i] = (int)d.args.ReadUInt(d.argsOffset + 4);
            }
            sun.Run(LightEvent.AfterShadowMapPass, pass);
        }
        foreach (var d in draws) d.count = (int)d.args.ReadUInt(d.argsOffset + 4);
        onPostRender?.Invoke(this);
        Graphics.Queued.Clear();
        return draws;
    }
}

}

namespace UnityEngine.Rendering {

public enum ShadowCastingMode { Off, On }

public enum LightProbeUsage { Off, BlendProbes }

public enum LightEvent { BeforeShadowMapPass, AfterShadowMapPass }

[Flags]
public enum ShadowMapPass { DirectionalCascade0 = 1, DirectionalCascade1 = 2, DirectionalCascade2 = 4, DirectionalCascade3 = 8 }

public class CommandBuffer {
    public string name;
    readonly List<(ComputeBuffer src, ComputeBuffer dst, uint offset)> _copies = new List<(ComputeBuffer, ComputeBuffer, uint)>();

    public void Clear() => _copies.Clear();

    public void CopyCounterValue(ComputeBuffer src, ComputeBuffer dst, uint dstOffsetBytes) => _copies.Add((src, dst, dstOffsetBytes));

    internal void Execute() {
        foreach (var (src, dst, offset) in _copies) ComputeBuffer.CopyCount(src, dst, (int)offset);
    }
}

}
