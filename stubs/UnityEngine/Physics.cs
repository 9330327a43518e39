// Stand-in for Unity's physics: box colliders as axis-aligned bounds on named layers, with
// Raycast, SphereCast, OverlapSphere and CheckCapsule; Rigidbody only holds its values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers physics queries by scanning every active scene object whose layer is in the mask and
    /// testing its colliders' bounds boxes. Raycast is a SphereCast with radius zero, and
    /// CheckCapsule is built from OverlapSphere calls.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        internal static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "effect", "Water", "UI", "character", "piece", "terrain",
            "item", "character_net", "static_solid", "Default_small", "character_ghost", "hitbox", "vehicle",
        };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                // Rotation is ignored, so the box lies along the world axes at its scaled size,
                // while Unity tests an oriented box.
                Vector3 s = Vector3.Scale(transform.lossyScale, size);
                return new Bounds(transform.TransformPoint(center), new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)));
            }
        }
    }

    /// <summary>
    /// Collides as the inherited box and never by a mesh, unlike Unity's MeshCollider.
    /// </summary>
    public class MeshCollider : BoxCollider
    {
        public bool convex { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) =>
            Engine.Objects.Where(go => go.InScene && go.activeInHierarchy && (mask & (1 << go.layer)) != 0)
                .SelectMany(go => go.GetComponents<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, q);

        /// <summary>The first collider along the ray, its bounds grown by the radius; colliders the ray starts in are skipped.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.MaxValue;
            foreach (Collider c in Live(layerMask, q))
            {
                Bounds b = c.bounds;
                // Growing each extent by the radius gives a box with square corners, so a hit near
                // a corner can count where Unity's sphere sweep would miss.
                b.extents += Vector3.one * radius;
                if (!Enter(b, origin, dir, out float t) || t > maxDistance || t >= best) continue;
                best = t;
                hitInfo = new RaycastHit { distance = t, point = c.bounds.ClosestPoint(origin + dir * t), collider = c };
            }
            return hitInfo.collider != null;
        }

        private static bool Enter(Bounds b, Vector3 o, Vector3 d, out float enter)
        {
            float tmin = float.MinValue, tmax = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { b.min.x, b.min.y, b.min.z }, maxs = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) { enter = 0; return false; }
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                tmin = MathF.Max(tmin, MathF.Min(t1, t2));
                tmax = MathF.Min(tmax, MathF.Max(t1, t2));
            }
            enter = tmin;
            return tmax >= tmin && tmin >= 0f;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Live(layerMask, q).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
        {
            // Only nine spheres, spaced an eighth apart along the segment, are tested, where Unity
            // checks the whole capsule.
            for (int i = 0; i <= 8; i++)
            {
                if (OverlapSphere(start + (end - start) * (i / 8f), radius, layerMask, q).Length > 0) return true;
            }
            return false;
        }
    }
}
