using UnityEngine;

namespace FenneLor {

internal sealed partial class BeltTarget {

    // Writes the sphere of one node's w anchors: the centre, the radius that covers every anchor
    // plus BeltReach, and its square, which View.ContainsOrShadows takes. A node whose anchors are
    // all cleared (RemoveNode) is not live and gets a negative radius.
    static unsafe void Bound(BeltAnchor* f, int w, float* sphere) {
        float x = 0, y = 0, z = 0;
        bool live = false;
        for (int i = 0; i < w; i++) {
            var p = f[i].pos;
            x += p.x; y += p.y; z += p.z;
            live |= p != Vector3.zero;
        }
        if (!live) {
            sphere[3] = -1f;
            return;
        }
        x /= w; y /= w; z /= w;
        float r2 = 0;
        for (int i = 0; i < w; i++) {
            var p = f[i].pos;
            float dx = p.x - x, dy = p.y - y, dz = p.z - z;
            r2 = Mathf.Max(r2, dx * dx + dy * dy + dz * dz);
        }
        float r = Mathf.Sqrt(r2) + BeltReach;
        sphere[0] = x; sphere[1] = y; sphere[2] = z;
        sphere[3] = r;
        sphere[4] = r * r;
    }
}

} // namespace FenneLor
