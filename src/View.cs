using UnityEngine;

namespace FenneLor;

/// what the main camera sees this frame: the view cone of EntityCulling.Inputs, the planet's
/// horizon as EntityCulling.Cull tests it, and the shadow cascades
internal sealed class View {
    public readonly Cascades Cascades;
    private readonly float _ex, _ey, _ez, _fx, _fy, _fz;
    private readonly float _cullDot, _ground, _eyeSq;

    public View(Camera camera, float radius, float slack, float turn) {
        var eye = camera.transform.position;
        var fwd = camera.transform.forward;
        (_ex, _ey, _ez) = (eye.x, eye.y, eye.z);
        (_fx, _fy, _fz) = (fwd.x, fwd.y, fwd.z);
        // the horizontal half-angle with a 5% margin
        var tan = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f) * camera.aspect * 1.05f;
        _cullDot = Mathf.Cos(Mathf.Atan(tan));
        // The ground sphere, as the cascades take it, hides what lies behind it.
        _ground = radius - 5f;
        _eyeSq = _ex * _ex + _ey * _ey + _ez * _ez;
        Cascades = new Cascades(camera, FrameCulling.LightDirection(), radius - 5f, slack, turn);
    }

    public float DistanceSquared(float x, float y, float z) {
        float dx = x - _ex, dy = y - _ey, dz = z - _ez;
        return dx * dx + dy * dy + dz * dz;
    }

    public bool Contains(float x, float y, float z) => InView(x, y, z, 0f, 0f);

    /// the sphere is in view, or its shadow may fall into it. radiusSq is radius squared
    public bool ContainsOrShadows(float x, float y, float z, float radius, float radiusSq) =>
        InView(x, y, z, radius, radiusSq) || Cascades.Valid && Cascades.First(x, y, z, 0f, radius) < Cascades.None;

    private bool InView(float x, float y, float z, float radius, float radiusSq) {
        float dx = x - _ex, dy = y - _ey, dz = z - _ez;
        var distanceSq = dx * dx + dy * dy + dz * dz;
        // the eye inside the sphere
        if (distanceSq <= radiusSq) return true;
        var distance = Mathf.Sqrt(distanceSq);
        // the cone widened by the radius
        if (dx * _fx + dy * _fy + dz * _fz < _cullDot * distance - radius) return false;
        // The ground shrunk by the radius must hide the centre for the whole sphere to be hidden:
        // (ground - radius)² = ground² - 2 ground radius + radius².
        var reach = _ground - radius;
        var reachSq = _ground * _ground - 2f * _ground * radius + radiusSq;
        // an eye under the ground skips this test
        var along = -(dx * _ex + dy * _ey + dz * _ez) / distance;
        if (reachSq < _eyeSq && along > 0f && reach >= along - distance) {
            var chord = reachSq - (_eyeSq - along * along);
            if (chord >= 0f && distance >= along - Mathf.Sqrt(chord)) return false;
        }
        return true;
    }
}
