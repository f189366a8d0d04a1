// Stand-in for Unity's physics and navigation: box colliders, layers, ray and sphere casts, and a
// navigation mesh made of the tops of solid boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Casts only ever hit enabled BoxColliders that a scene-wide search finds, filtered by layer
    /// mask and trigger setting; Raycast keeps the nearest of the unsorted hits the shared sweep
    /// collects, and the navigation helpers treat box tops as ground.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>World axis-aligned box around the collider.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        // A sphere of the given radius (0 for a ray) moved along dir (unit, world); distance, point and normal of the first touch.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, out float t, out Vector3 point, out Vector3 normal)
        {
            // Unlike Unity, where every collider shape can be hit, this base class never reports a
            // hit, so casts find only BoxColliders.
            t = 0f; point = normal = Vector3.zero;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 e = size * 0.5f;
                Bounds b = new Bounds(m.MultiplyPoint3x4(center - e), Vector3.zero);
                for (int i = 1; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }

        static float[] A(Vector3 v) { return new[] { v.x, v.y, v.z }; }
        static Vector3 Clamp(float[] p, float[] lo, float[] hi) { return new Vector3(Mathf.Clamp(p[0], lo[0], hi[0]), Mathf.Clamp(p[1], lo[1], hi[1]), Mathf.Clamp(p[2], lo[2], hi[2])); }

        // Slab test in the box's own space; the sphere widens the box by its radius (corners stay square).
        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = Vector3.zero;
            Matrix4x4 w2l = transform.worldToLocalMatrix, l2w = transform.localToWorldMatrix;
            Vector3 lo0 = center - size * 0.5f, hi0 = center + size * 0.5f, ol = w2l.MultiplyPoint3x4(origin);
            float[] o = A(ol), d = A(w2l.MultiplyPoint3x4(origin + dir) - ol), lo = A(lo0), hi = A(hi0);
            // Unlike Unity's rounded sphere sweep, widening each slab by the radius leaves edges
            // and corners square, so a sphere passing just outside a corner still hits.
            if (radius > 0f)
            {
                if ((l2w.MultiplyPoint3x4(Clamp(o, lo, hi)) - origin).magnitude <= radius) { normal = -dir; return true; }
                for (int i = 0; i < 3; i++)
                {
                    float r = radius / (l2w.MultiplyPoint3x4(Axis(i)) - l2w.MultiplyPoint3x4(Vector3.zero)).magnitude;
                    lo[i] -= r; hi[i] += r;
                }
            }
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                if (a > b) { float x = a; a = b; b = x; }
                if (a > enter) { enter = a; axis = i; }
                if (b < exit) exit = b;
                if (enter > exit) return false;
            }
            if (axis < 0 || enter < 0f) return false;
            // The face's normal is square to the world images of the other two local axes.
            Vector3 zero = l2w.MultiplyPoint3x4(Vector3.zero);
            normal = Vector3.Cross(l2w.MultiplyPoint3x4(Axis((axis + 1) % 3)) - zero, l2w.MultiplyPoint3x4(Axis((axis + 2) % 3)) - zero).normalized;
            if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
            t = enter;
            float[] c = A(ol + new Vector3(d[0], d[1], d[2]) * enter);
            point = radius > 0f ? l2w.MultiplyPoint3x4(Clamp(c, A(lo0), A(hi0))) : origin + dir * enter;
            return true;
        }

        static Vector3 Axis(int i) { return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // Unlike Unity, which takes layer names from the project settings, only these indices
            // have names here.
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[3] = "Player";
            names[4] = "Water"; names[5] = "UI"; names[8] = "Room"; names[11] = "Colliders"; names[19] = "Enemies";
        }

        public static int NameToLayer(string layerName) { return Array.IndexOf(names, layerName); }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        const int Layers = DefaultRaycastLayers;
        const float Inf = Mathf.Infinity;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;
        /// <summary>What UseGlobal means; true as in Unity's default settings.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.Cast(origin, dir, radius, out float t, out Vector3 p, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = p, normal = n, distance = t, collider = c });
            return hits.ToArray();
        }

        static bool Nearest(RaycastHit[] hits, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (hits.Length == 0) return false;
            hit = hits.OrderBy(h => h.distance).First();
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = Layers, QueryTriggerInteraction q = Global)
        {
            return Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, q), out hitInfo);
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = Layers, QueryTriggerInteraction q = Global)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        }
        /// <summary>Every collider the swept sphere touches, unordered; one overlapping at the start has distance 0 and point zero.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf, int layerMask = Layers, QueryTriggerInteraction q = Global)
        {
            return Cast(origin, direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, q);
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest point within maxDistance on the top face of a solid box (players' boxes are not ground).</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Unlike Unity, there is no baked mesh and areaMask is ignored: any enabled,
            // non-trigger box off the Player layer counts, at the point of its top face nearest
            // the source.
            Vector3 inf = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            hit = new NavMeshHit { position = inf, distance = float.PositiveInfinity };
            int player = LayerMask.NameToLayer("Player");
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || box.isTrigger || box.gameObject.layer == player) continue;
                Bounds b = box.bounds;
                Vector3 top = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = (top - sourcePosition).magnitude;
                if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = top, distance = d, hit = true };
            }
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh { get { return isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out NavMeshHit _, 0.6f, NavMesh.AllAreas); } }

        /// <summary>Moves to the navigation mesh within 1 m of the point; false when there is none.</summary>
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit h, 1f, NavMesh.AllAreas)) return false;
            transform.position = h.position;
            return true;
        }
    }
}
