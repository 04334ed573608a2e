using System.Runtime.CompilerServices;
using UnityEngine;

namespace FenneLor;

/// culling spheres of the four directional shadow cascades around the main camera. First
/// finds the first cascade that a caster, or its shadow cast along the light, can reach
internal readonly struct Cascades {
    public const int Count = 4;
    /// <summary>
    /// None is one past the last cascade index, so it reads as "no cascade" and still sorts after
    /// every real one.
    /// </summary>
    public const int None = Count;

    /// whether the spheres unity left from the last pose can be used, and that pose
    private static bool _observed;
    private static bool _posed;
    private static Vector3 _lastEye;
    private static Vector3 _lastForward;
    private static float _lastDistance;
    private static readonly int[] SphereIds = [
        Shader.PropertyToID("unity_ShadowSplitSpheres0"),
        Shader.PropertyToID("unity_ShadowSplitSpheres1"),
        Shader.PropertyToID("unity_ShadowSplitSpheres2"),
        Shader.PropertyToID("unity_ShadowSplitSpheres3")];
    /// reported spheres as distance along the look and radius, in shadow distances
    private static readonly float[] Along = new float[Count];
    private static readonly float[] Radius = new float[Count];
    private readonly float _c0x, _c0y, _c0z, _r0;
    private readonly float _c1x, _c1y, _c1z, _r1;
    private readonly float _c2x, _c2y, _c2z, _r2;
    private readonly float _c3x, _c3y, _c3z, _r3;
    private readonly float _lx, _ly, _lz, _ground;
    /// false when there is no light, or the projection is one this math doesn't model
    public readonly bool Valid;

    public Cascades(Camera camera, Vector3 light, float groundRadius, float slack, float turn) {
        // The sphere math assumes a symmetric perspective frustum in four stable-fit cascades. A
        // nonzero m02 or m12 means an off-center projection.
        Valid = light != Vector3.zero
         && QualitySettings.shadowCascades == Count
         && QualitySettings.shadowProjection == ShadowProjection.StableFit
         && !camera.orthographic
         && camera.projectionMatrix.m02 == 0 && camera.projectionMatrix.m12 == 0;
        if (!Valid) return;
        var origin = camera.transform;
        var eye = origin.position;
        var forward = origin.forward;
        var fov = camera.fieldOfView;
        var aspect = camera.aspect;
        var near = camera.nearClipPlane;
        var distance = Mathf.Min(QualitySettings.shadowDistance, camera.farClipPlane);
        var split = QualitySettings.shadowCascade4Split;
        // The turn in radians is the arc a point sweeps per unit of distance when the view turns
        // by that angle.
        var turnRadians = turn * Mathf.Deg2Rad;
        // Widen scales the reported radii for the wider view. Fov 60 and turn 10 give tan 40° /
        // tan 30°, about 1.45, and the half angle stops at 89 so the tangent stays finite.
        if (_observed) {
            // the spheres unity reported, moved to the current pose and widened for the turn
            var widen = Mathf.Tan(Mathf.Min(fov * 0.5f + turn, 89) * Mathf.Deg2Rad)
             / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            (_c0x, _c0y, _c0z, _r0) = Observed(0, eye, forward, distance, slack, turnRadians, widen);
            (_c1x, _c1y, _c1z, _r1) = Observed(1, eye, forward, distance, slack, turnRadians, widen);
            (_c2x, _c2y, _c2z, _r2) = Observed(2, eye, forward, distance, slack, turnRadians, widen);
            (_c3x, _c3y, _c3z, _r3) = Observed(3, eye, forward, distance, slack, turnRadians, widen);
        } else {
            // computed from each slice of the view frustum
            (_c0x, _c0y, _c0z, _r0) = Sphere(eye, forward, fov, aspect, near,
             distance * split.x, slack, turn, turnRadians);
            (_c1x, _c1y, _c1z, _r1) = Sphere(eye, forward, fov, aspect,
             distance * split.x, distance * split.y, slack, turn, turnRadians);
            (_c2x, _c2y, _c2z, _r2) = Sphere(eye, forward, fov, aspect,
             distance * split.y, distance * split.z, slack, turn, turnRadians);
            (_c3x, _c3y, _c3z, _r3) = Sphere(eye, forward, fov, aspect,
             distance * split.z, distance, slack, turn, turnRadians);
        }
        _lx = light.x;
        _ly = light.y;
        _lz = light.z;
        _ground = groundRadius;
    }

    /// before the main camera culls. reads the split spheres unity left from the last shadow
    /// render, relative to the pose recorded then, and records the current pose
    public static void Observe(Camera camera) {
        var origin = camera.transform;
        var distance = Mathf.Min(QualitySettings.shadowDistance, camera.farClipPlane);
        if (_posed) {
            _observed = true;
            // The loop stops at the first sphere that fails. _observed then stays false, and this
            // frame falls back to the frustum spheres.
            for (var k = 0; k < Count && _observed; k++) {
                var sphere = Shader.GetGlobalVector(SphereIds[k]);
                var offset = (Vector3)sphere - _lastEye;
                var along = Vector3.Dot(offset, _lastForward);
                // usable only while every sphere was set and lies on the last look axis
                _observed = sphere.w > 0
                 && (offset - _lastForward * along).sqrMagnitude < 0.01f;
                // Along and radius are kept as fractions of the shadow distance, so a changed
                // shadow distance or far plane rescales them.
                Along[k] = along / _lastDistance;
                // The w component is read as a squared radius.
                Radius[k] = Mathf.Sqrt(sphere.w) / _lastDistance;
            }
        }
        // The pose is recorded on every call, because the next call reads spheres that the shadow
        // render made from this pose.
        _lastEye = origin.position;
        _lastForward = origin.forward;
        _lastDistance = distance;
        _posed = true;
    }

    private static (float, float, float, float) Observed(int k, Vector3 eye, Vector3 fwd,
     float distance, float slack, float turnRadians, float widen) {
        var along = Along[k] * distance;
        var size = Radius[k] * distance * widen;
        // The margin adds 2 percent, half a unit, the slack, and the arc swept by the far edge in
        // the turn. Along 100, size 50 and a 10 degree turn add about 26.
        size = size * 1.02f + 0.5f + slack + (along + size) * turnRadians;
        var center = eye + fwd * along;
        return (center.x, center.y, center.z, size);
    }

    private static (float, float, float, float) Sphere(Vector3 eye, Vector3 fwd, float fov,
     float aspect, float near, float far, float slack, float turn, float turnRadians) {
        var (z, r) = SliceSphere(fov, aspect, near, far);
        // This is the same slice with the field of view opened by the turn on both sides, capped
        // at 170 so the tangent stays finite.
        var (z2, r2) = SliceSphere(Mathf.Min(fov + 2 * turn, 170), aspect, near, far);
        var center = (z + z2) * 0.5f;
        // One sphere covers both: half the gap between their centers plus the larger radius.
        var size = Mathf.Abs(z2 - z) * 0.5f + Mathf.Max(r, r2);
        // The computed spheres get a wider margin than the reported ones, 1.5 times plus 5 units.
        size = size * 1.5f + 5 + slack + (center + size) * turnRadians;
        var pos = eye + fwd * center;
        return (pos.x, pos.y, pos.z, size);
    }

    /// culling sphere of one slice's frustum: depth of its center and its radius
    private static (float z, float radius) SliceSphere(float fov, float aspect,
     float near, float far) {
        var t = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        var t2 = t * t;
        // h2 is the squared slope of the frustum's corner ray, built from both half angles.
        var h2 = t2 + (t * aspect) * (t * aspect);
        // This is the depth where near and far corners are equally far, clamped at far for wide
        // slices. Fov 60, aspect 1, near 0 and far 10 give h2 = 0.667, z = 8.33 and radius 8.33.
        var z = Mathf.Min((far + near) * (1 + h2) * 0.5f, far);
        // the farther of the near and far corners from the center
        var radius = Mathf.Max(near * near * h2 + (z - near) * (z - near),
         far * far * h2 + (far - z) * (far - z));
        return (z, Mathf.Sqrt(radius));
    }

    /// first cascade whose sphere the caster or its shadow along the light reaches, None if
    /// none does; 0 when the cascades are not valid
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int First(float x, float y, float z, float height, float radius) {
        if (!Valid) return 0;
        // lift the point by half the height along its radial direction
        var halfHeight = height * 0.5f;
        // The origin is the center of the ground sphere. A caster with no height keeps its point.
        var lift = halfHeight > 0 ? halfHeight / Mathf.Sqrt(x * x + y * y + z * z) : 0;
        // Hull is lifted by the full height, to the caster's top, and is used only for the shadow
        // length.
        var hullX = x + x * lift + x * lift;
        var hullY = y + y * lift + y * lift;
        var hullZ = z + z * lift + z * lift;
        (x, y, z) = (x + x * lift, y + y * lift, z + z * lift);
        // a caster above the ground and facing away from the light casts a segment along it,
        // capped at 300
        var above = hullX * _lx + hullY * _ly + hullZ * _lz;
        var length = 0f;
        var clearance = hullX * hullX + hullY * hullY + hullZ * hullZ - _ground * _ground;
        // The cap keeps a light nearly level with the surface from stretching the segment without
        // bound. Clearance 1000 and above -10 give 100. Otherwise length stays 0.
        if (above < 0 && clearance > 0) length = Mathf.Min(clearance / -above, 300f);
        // The test point sits at mid height, so half the height is added to cover the whole
        // column.
        var reachRadius = radius + halfHeight;
        // Cascades are tested nearest first, so the lowest index reached wins.
        if (Reaches(_c0x, _c0y, _c0z, _r0 + reachRadius, x, y, z, length)) return 0;
        if (Reaches(_c1x, _c1y, _c1z, _r1 + reachRadius, x, y, z, length)) return 1;
        if (Reaches(_c2x, _c2y, _c2z, _r2 + reachRadius, x, y, z, length)) return 2;
        if (Reaches(_c3x, _c3y, _c3z, _r3 + reachRadius, x, y, z, length)) return 3;
        return None;
    }

    /// segment-sphere test along the light out to length
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool Reaches(float cx, float cy, float cz, float r, float x, float y, float z, float length) {
        var wx = cx - x;
        var wy = cy - y;
        var wz = cz - z;
        var a = wx * _lx + wy * _ly + wz * _lz;
        // a is the distance along the light to the point nearest the center, clamped to the
        // segment. It is a distance only for a unit light vector. With length 0 this is a
        // point-in-sphere test.
        if (a < 0) a = 0;
        else if (a > length) a = length;
        wx -= _lx * a;
        wy -= _ly * a;
        wz -= _lz * a;
        return wx * wx + wy * wy + wz * wz <= r * r;
    }
}
