/*
 * Stand-in for the engine's physics queries (UnityEngine): sphere, capsule and box colliders, and
 * ray, line, sphere and capsule casts and sphere overlaps over the enabled colliders of active
 * objects, filtered by layer mask. A cast tests its ray against each shape grown by the cast
 * radius. Nothing is simulated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>
        /// The point of the collider nearest to the position, or the position itself inside it.
        /// </summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>
        /// Tests a ray of unit direction against the shape grown by grow: false for a miss, else
        /// the entering distance and the grown surface's normal there; an origin inside gives
        /// distance 0 and inside true.
        /// </summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float grow, out float distance, out Vector3 normal, out bool inside);

        internal bool Queried(int layerMask) => enabled && !destroyed && gameObject.activeInHierarchy && (layerMask & (1 << gameObject.layer)) != 0;

        /// <summary>
        /// The largest scale of the transform's axes, applied to radii.
        /// </summary>
        internal float Scale => Math.Max(transform.TransformVector(Vector3.right).magnitude,
            Math.Max(transform.TransformVector(Vector3.up).magnitude, transform.TransformVector(Vector3.forward).magnitude));

        internal static bool CastSphere(Vector3 origin, Vector3 direction, Vector3 centre, float radius, out float distance, out Vector3 normal, out bool inside)
        {
            Vector3 offset = origin - centre;
            float b = Vector3.Dot(offset, direction), c = offset.sqrMagnitude - radius * radius;
            distance = 0;
            normal = -direction;
            inside = c <= 0;
            if (inside) return true;
            float discriminant = b * b - c;
            if (discriminant < 0) return false;
            distance = -b - (float)Math.Sqrt(discriminant);
            if (distance < 0) return false;
            normal = (origin + direction * distance - centre).normalized;
            return true;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 ab = b - a;
            float square = ab.sqrMagnitude;
            return square < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / square);
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 centre = transform.TransformPoint(center), offset = position - centre;
            float reach = radius * Scale;
            return offset.magnitude <= reach ? position : centre + offset.normalized * reach;
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float grow, out float distance, out Vector3 normal, out bool inside)
        {
            return CastSphere(origin, direction, transform.TransformPoint(center), radius * Scale + grow, out distance, out normal, out inside);
        }
    }

    /// <summary>
    /// Upright along the transform's y axis.
    /// </summary>
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;

        /// <summary>
        /// The capsule's axis is always the transform's local y here, whereas Unity's
        /// CapsuleCollider picks the x, y or z axis through its direction property.
        /// </summary>
        void Ends(out Vector3 top, out Vector3 bottom, out float reach)
        {
            reach = radius * Scale;
            Vector3 half = Vector3.up * Math.Max(0, height * 0.5f - radius);
            top = transform.TransformPoint(center + half);
            bottom = transform.TransformPoint(center - half);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Ends(out Vector3 top, out Vector3 bottom, out float reach);
            Vector3 axis = ClosestOnSegment(bottom, top, position), offset = position - axis;
            return offset.magnitude <= reach ? position : axis + offset.normalized * reach;
        }

        /// <summary>
        /// The nearest of the side (a cylinder) and the two end spheres.
        /// </summary>
        internal override bool Cast(Vector3 origin, Vector3 direction, float grow, out float distance, out Vector3 normal, out bool inside)
        {
            Ends(out Vector3 top, out Vector3 bottom, out float reach);
            reach += grow;
            inside = (origin - ClosestOnSegment(bottom, top, origin)).magnitude <= reach;
            distance = 0;
            normal = -direction;
            if (inside) return true;
            bool found = false;
            distance = float.MaxValue;
            Vector3 axis = top - bottom;
            float length = axis.magnitude;
            if (length > 1e-6f)
            {
                Vector3 unit = axis / length, offset = origin - bottom;
                Vector3 d = direction - unit * Vector3.Dot(direction, unit), o = offset - unit * Vector3.Dot(offset, unit);
                float a = d.sqrMagnitude, b = Vector3.Dot(o, d), c = o.sqrMagnitude - reach * reach;
                if (a > 1e-9f && b * b - a * c >= 0)
                {
                    float t = (-b - (float)Math.Sqrt(b * b - a * c)) / a;
                    float along = Vector3.Dot(offset + direction * t, unit);
                    if (t >= 0 && along >= 0 && along <= length)
                    {
                        found = true;
                        distance = t;
                        Vector3 point = origin + direction * t;
                        normal = (point - (bottom + unit * along)).normalized;
                    }
                }
            }
            foreach (Vector3 end in new[] { top, bottom })
            {
                if (CastSphere(origin, direction, end, reach, out float t, out Vector3 n, out bool _) && t < distance)
                {
                    found = true;
                    distance = t;
                    normal = n;
                }
            }
            return found;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1, 1, 1);

        /// <summary>
        /// The box's half extents in world units along its own axes.
        /// </summary>
        Vector3 Half => new Vector3(size.x * transform.TransformVector(Vector3.right).magnitude, size.y * transform.TransformVector(Vector3.up).magnitude,
            size.z * transform.TransformVector(Vector3.forward).magnitude) * 0.5f;

        Vector3 ToBox(Vector3 point) => Quaternion.Inverse(transform.rotation) * (point - transform.TransformPoint(center));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = ToBox(position), half = Half;
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(center) + transform.rotation * clamped;
        }

        /// <summary>
        /// A slab test against the box with each half extent grown by grow.
        /// </summary>
        internal override bool Cast(Vector3 origin, Vector3 direction, float grow, out float distance, out Vector3 normal, out bool inside)
        {
            Vector3 o = ToBox(origin), d = Quaternion.Inverse(transform.rotation) * direction, half = Half;
            float[] from = { o.x, o.y, o.z }, along = { d.x, d.y, d.z }, extent = { half.x + grow, half.y + grow, half.z + grow };
            float near = float.MinValue, far = float.MaxValue;
            int face = -1;
            distance = 0;
            normal = -direction;
            inside = Math.Abs(o.x) <= extent[0] && Math.Abs(o.y) <= extent[1] && Math.Abs(o.z) <= extent[2];
            if (inside) return true;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(along[axis]) < 1e-9f)
                {
                    if (Math.Abs(from[axis]) > extent[axis]) return false;
                    continue;
                }
                float t1 = (-extent[axis] - from[axis]) / along[axis], t2 = (extent[axis] - from[axis]) / along[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    face = axis;
                }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0 || face < 0) return false;
            Vector3 local = face == 0 ? Vector3.right : face == 1 ? Vector3.up : Vector3.forward;
            normal = transform.rotation * (local * -Math.Sign(along[face]));
            distance = near;
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// This is a fixed value in this stub; Unity's Physics.gravity has the same default but can
        /// also be set.
        /// </summary>
        public static Vector3 gravity => new Vector3(0, -9.81f, 0);

        /// <summary>
        /// Every collider that the ray, grown by radius, meets within maxDistance. A collider
        /// already overlapping the origin is reported at distance 0 with a zero point, but only
        /// where reportInside asks for it, as a plain ray does not see a collider it starts in.
        /// </summary>
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, bool reportInside)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 unit = direction.normalized;
            if (unit.sqrMagnitude == 0) return hits;
            foreach (Collider collider in Loop.Components().OfType<Collider>())
            {
                if (!collider.Queried(layerMask)) continue;
                if (!collider.Cast(origin, unit, radius, out float distance, out Vector3 normal, out bool inside) || distance > maxDistance) continue;
                if (inside && !reportInside) continue;
                hits.Add(new RaycastHit
                {
                    point = inside ? Vector3.zero : origin + unit * distance - normal * radius,
                    normal = normal,
                    distance = distance,
                    collider = collider
                });
            }
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Cast(origin, direction, 0, maxDistance, layerMask, false).Count > 0;
        }

        /// <summary>
        /// The queryTriggerInteraction argument is ignored here, as colliders in this stub have no
        /// trigger setting; in Unity it decides whether trigger colliders are hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0, maxDistance, layerMask, false);
            hitInfo = hits.OrderBy(hit => hit.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(start, end - start, (end - start).magnitude, layerMask);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask)
        {
            return Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, true).ToArray();
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            return Cast(origin, direction, radius, maxDistance, layerMask, true).ToArray();
        }

        /// <summary>
        /// Casts from both end centres and the middle of the capsule and keeps each collider's
        /// nearest hit.
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unity sweeps the whole capsule, but these three sphere casts cover only the two ends
            // and the middle, so a thin collider lying in the gap between two of the spheres can
            // be missed here; queryTriggerInteraction is ignored as well.
            IEnumerable<RaycastHit> all = new[] { point1, (point1 + point2) * 0.5f, point2 }
                .SelectMany(origin => Cast(origin, direction, radius, maxDistance, layerMask, true));
            return all.GroupBy(hit => hit.collider).Select(group => group.OrderBy(hit => hit.distance).First()).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return Loop.Components().OfType<Collider>()
                .Where(collider => collider.Queried(layerMask) && (collider.ClosestPoint(position) - position).magnitude <= radius).ToArray();
        }
    }
}
