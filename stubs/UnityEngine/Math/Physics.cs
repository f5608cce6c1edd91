// Stand-in for the Unity engine: Physics raycasts against the colliders' world bounds, Collider, BoxCollider.
using System;

namespace UnityEngine
{
    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);

        // Nearest active, enabled collider whose world bounds the ray enters (not one it starts inside).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity)
        {
            hitInfo = default;
            var ray = new Ray(origin, direction);
            if (ray.direction == Vector3.zero) return false;
            bool found = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled) continue;
                // Only the collider's world axis-aligned bounds are tested, not its shape, so a
                // rotated box is hit where its enclosing box lies. The normal also comes from a
                // face of that box. Unity tests the collider's actual shape.
                var b = c.bounds;
                if (b.Contains(origin) || !b.IntersectRay(ray, out var d) || d > maxDistance || (found && d >= hitInfo.distance)) continue;
                var p = ray.GetPoint(d);
                hitInfo = new RaycastHit { collider = c, distance = d, point = p, normal = FaceNormal(b, p) };
                found = true;
            }
            return found;
        }

        static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 lo = b.min, hi = b.max, n = Vector3.zero; float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float dl = Math.Abs(p[i] - lo[i]), dh = Math.Abs(p[i] - hi[i]);
                if (dl < best) { best = dl; n = Vector3.zero; n[i] = -1; }
                if (dh < best) { best = dh; n = Vector3.zero; n[i] = 1; }
            }
            return n;
        }

        // World axis-aligned box around a local box of the transform.
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            var e = size * 0.5f; Bounds b = default; bool first = true;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
            }
            return b;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => Physics.WorldBox(transform, Vector3.zero, Vector3.one);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => Physics.WorldBox(transform, center, size);
    }
}
