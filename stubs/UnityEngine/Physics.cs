// Stand-in of the Unity engine, not the real thing: colliders, ray queries against them in world
// space (full position/rotation/scale), and a character controller that walks on whatever solid
// collider is under it or on the y = 0 ground plane. Written from the callers in src.

using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shape that ray queries can hit.</summary>
    public abstract class Collider : Component
    {
        static readonly List<Collider> s_All = new List<Collider>();
        static bool s_Dirty;

        /// <summary>A disabled collider is ignored by queries.</summary>
        public bool enabled { get; set; } = true;

        /// <summary>Triggers are only hit by queries that ask for them.</summary>
        public bool isTrigger { get; set; }

        internal override void OnAttached() => s_All.Add(this);

        internal override void OnDetached() => s_Dirty = true;

        /// <summary>Live colliders in creation order.</summary>
        internal static List<Collider> All
        {
            get
            {
                if (s_Dirty)
                {
                    s_Dirty = false;
                    s_All.RemoveAll(c => c.m_Destroyed);
                }
                return s_All;
            }
        }

        /// <summary>Half-diagonal of the shape in local space, around LocalCenter (for a quick bounding-sphere reject).</summary>
        internal abstract float LocalExtent { get; }

        /// <summary>Shape centre in local space.</summary>
        internal abstract Vector3 LocalCenter { get; }

        /// <summary>
        /// Ray against the shape in local space. The direction is not unit length, so t is in the
        /// caller's (world) units. A ray starting inside the shape does not hit it, as in the engine.
        /// </summary>
        internal abstract bool RaycastLocal(Vector3 o, Vector3 d, out float t);

        /// <summary>True when the collider takes part in queries now.</summary>
        internal bool Queryable => !m_Destroyed && enabled && m_GameObject.activeInHierarchy;

        /// <summary>Ray in world space (unit direction) against this collider.</summary>
        internal bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 m = transform.localToWorldMatrix;
            // Quick reject: the distance from the ray to a sphere around the shape in world space.
            Vector3 wc = m.MultiplyPoint3x4(LocalCenter);
            float scale = Mathf.Max(m.MultiplyVector(Vector3.right).magnitude,
                Mathf.Max(m.MultiplyVector(Vector3.up).magnitude, m.MultiplyVector(Vector3.forward).magnitude));
            float wr = LocalExtent * scale + 1e-3f;
            Vector3 toC = wc - origin;
            float along = Vector3.Dot(toC, dir);
            if (along < -wr || along > maxDistance + wr || (toC - dir * along).sqrMagnitude > wr * wr)
            {
                return false;
            }
            Matrix4x4 inv = m.inverse;
            Vector3 lo = inv.MultiplyPoint3x4(origin);
            Vector3 ld = inv.MultiplyVector(dir);
            if (!RaycastLocal(lo, ld, out float t) || t < 0f || t > maxDistance)
            {
                return false;
            }
            hit.m_Collider = this;
            hit.m_Distance = t;
            return true;
        }

        /// <summary>First entry of a ray into a sphere (origin outside), or false.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float a = Vector3.Dot(d, d);
            float b = Vector3.Dot(oc, d);
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f || a < 1e-12f)
            {
                return false;
            }
            float h = b * b - a * cc;
            if (h < 0f)
            {
                return false;
            }
            t = (-b - MathF.Sqrt(h)) / a;
            return t >= 0f;
        }

        /// <summary>First entry of a ray into a capsule (segment p–q, radius r), or false if it starts inside or misses.</summary>
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 p, Vector3 q, float r, out float t)
        {
            t = float.MaxValue;
            Vector3 axis = q - p;
            float len2 = Vector3.Dot(axis, axis);
            if (DistanceToSegmentSq(o, p, q) <= r * r)
            {
                return false;
            }
            bool found = false;
            // The capsule is the union of an open cylinder and two end spheres; from outside, the
            // first entry into the union is the earliest entry into any of them.
            if (len2 > 1e-12f)
            {
                Vector3 oc = o - p;
                float bd = Vector3.Dot(axis, d), bo = Vector3.Dot(axis, oc);
                float A = len2 * Vector3.Dot(d, d) - bd * bd;
                float B = len2 * Vector3.Dot(d, oc) - bo * bd;
                float C = len2 * Vector3.Dot(oc, oc) - bo * bo - r * r * len2;
                if (A > 1e-12f)
                {
                    float h = B * B - A * C;
                    if (h >= 0f)
                    {
                        float tc = (-B - MathF.Sqrt(h)) / A;
                        float y = bo + tc * bd;
                        if (tc >= 0f && y > 0f && y < len2)
                        {
                            t = tc;
                            found = true;
                        }
                    }
                }
            }
            if (RaySphere(o, d, p, r, out float ts) && ts < t)
            {
                t = ts;
                found = true;
            }
            if (RaySphere(o, d, q, r, out ts) && ts < t)
            {
                t = ts;
                found = true;
            }
            return found;
        }

        internal static float DistanceToSegmentSq(Vector3 x, Vector3 p, Vector3 q)
        {
            Vector3 ab = q - p;
            float l2 = Vector3.Dot(ab, ab);
            float s = l2 > 1e-12f ? Mathf.Clamp01(Vector3.Dot(x - p, ab) / l2) : 0f;
            return (x - (p + ab * s)).sqrMagnitude;
        }

        /// <summary>Ray against an upright capsule of the given centre, height and radius in local space.</summary>
        internal static bool RayUprightCapsule(Vector3 o, Vector3 d, Vector3 center, float height, float radius, out float t)
        {
            Vector3 half = Vector3.up * Mathf.Max(height * 0.5f - radius, 0f);
            return RayCapsule(o, d, center - half, center + half, radius, out t);
        }
    }

    /// <summary>A box collider: an axis-aligned box in the object's local space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        /// <summary>Box size in local space (1×1×1 like the cube primitive).</summary>
        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 LocalCenter => center;

        internal override float LocalExtent => (size * 0.5f).magnitude;

        internal override bool RaycastLocal(Vector3 o, Vector3 d, out float t)
        {
            t = 0f;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            if (o.x >= min.x && o.x <= max.x && o.y >= min.y && o.y <= max.y && o.z >= min.z && o.z <= max.z)
            {
                return false;
            }
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z;
                float di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z;
                float hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (MathF.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                tmin = MathF.Max(tmin, MathF.Min(t1, t2));
                tmax = MathF.Min(tmax, MathF.Max(t1, t2));
                if (tmin > tmax)
                {
                    return false;
                }
            }
            // Also false when every axis was parallel (tmin never moved from -infinity).
            if (tmin < 0f)
            {
                return false;
            }
            t = tmin;
            return true;
        }
    }

    /// <summary>A sphere collider of radius 0.5 at the origin, as the sphere primitive makes it.</summary>
    public class SphereCollider : Collider
    {
        internal override Vector3 LocalCenter => Vector3.zero;

        internal override float LocalExtent => 0.5f;

        internal override bool RaycastLocal(Vector3 o, Vector3 d, out float t) => RaySphere(o, d, Vector3.zero, 0.5f, out t);
    }

    /// <summary>A capsule collider of height 2 and radius 0.5 along Y, as the capsule and cylinder primitives make it.</summary>
    public class CapsuleCollider : Collider
    {
        internal override Vector3 LocalCenter => Vector3.zero;

        internal override float LocalExtent => 1f;

        internal override bool RaycastLocal(Vector3 o, Vector3 d, out float t) => RayUprightCapsule(o, d, Vector3.zero, 2f, 0.5f, out t);
    }

    /// <summary>
    /// A walking capsule (upright, radius 0.5, height and center in local space). Move goes where
    /// it is told horizontally and settles on the highest solid surface below its feet that it can
    /// step onto, or on the y = 0 ground plane, so a falling player always lands.
    /// </summary>
    public class CharacterController : Collider
    {
        const float Radius = 0.5f;
        // The tallest ledge climbed without jumping.
        const float StepOffset = 0.3f;

        public Vector3 center { get; set; } = Vector3.zero;

        public float height { get; set; } = 2f;

        /// <summary>True when the last Move ended standing on something.</summary>
        public bool isGrounded { get; private set; }

        /// <summary>The world y of the ground plane everything stands on when nothing else is below.</summary>
        internal const float GroundPlaneY = 0f;

        internal override Vector3 LocalCenter => center;

        internal override float LocalExtent => Mathf.Max(height * 0.5f, Radius);

        internal override bool RaycastLocal(Vector3 o, Vector3 d, out float t) => RayUprightCapsule(o, d, center, height, Radius, out t);

        /// <summary>Moves by motion; lands on solid ground below instead of passing through it.</summary>
        public void Move(Vector3 motion)
        {
            Transform tr = transform;
            Vector3 start = tr.position;
            Vector3 pos = start + motion;
            // Feet: the bottom of the capsule in world space (the scale of a character is uniform in practice).
            float feetOffset = center.y - height * 0.5f;
            float startFeet = start.y + feetOffset;
            float newFeet = pos.y + feetOffset;
            float ground = GroundBelow(new Vector3(pos.x, Mathf.Max(startFeet, newFeet) + StepOffset, pos.z));
            isGrounded = newFeet <= ground + 1e-4f;
            if (isGrounded)
            {
                pos.y = ground - feetOffset;
            }
            tr.position = pos;
        }

        /// <summary>The highest solid surface straight below a point (origin inside a shape skips that shape), at least the ground plane.</summary>
        float GroundBelow(Vector3 from)
        {
            float best = GroundPlaneY;
            if (from.y < best)
            {
                return best;
            }
            float reach = from.y - GroundPlaneY;
            foreach (Collider c in All)
            {
                if (c == this || c.isTrigger || !c.Queryable || c is CharacterController)
                {
                    continue;
                }
                // Straight down, the hit's height is the start's less the distance.
                if (c.Raycast(from, Vector3.down, reach, out RaycastHit hit) && from.y - hit.m_Distance > best)
                {
                    best = from.y - hit.m_Distance;
                }
            }
            return best;
        }
    }

    /// <summary>Ray queries against every enabled collider on an active object (layers are not modelled).</summary>
    public static class Physics
    {
        static bool Wanted(Collider c, QueryTriggerInteraction q) =>
            c.Queryable && (!c.isTrigger || q != QueryTriggerInteraction.Ignore);

        /// <summary>The nearest hit along the ray within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = ray.direction.normalized;
            if (dir.sqrMagnitude < 0.5f)
            {
                return false;
            }
            bool any = false;
            float best = maxDistance;
            foreach (Collider c in Collider.All)
            {
                if (Wanted(c, queryTriggerInteraction) && c.Raycast(ray.origin, dir, best, out RaycastHit h))
                {
                    if (!any || h.m_Distance < best)
                    {
                        best = h.m_Distance;
                        hitInfo = h;
                        any = true;
                    }
                }
            }
            return any;
        }

        /// <summary>Every hit along the ray within maxDistance, one per collider, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f)
            {
                return hits.ToArray();
            }
            foreach (Collider c in Collider.All)
            {
                if (Wanted(c, queryTriggerInteraction) && c.Raycast(origin, dir, maxDistance, out RaycastHit h))
                {
                    hits.Add(h);
                }
            }
            return hits.ToArray();
        }
    }
}
