// Stand-in for the engine's physics (not the real engine code): colliders (box, capsule) queried by their world bounds, plain queries over the live colliders, rigidbodies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The project's layer names by index (built-in layers plus the game's).
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { value = intVal }; }

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// This is always the collider's transform here; Unity returns the attached rigidbody's
        /// transform when there is one.
        /// </summary>
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    /// <summary>A collider is queried through its world bounds (an axis-aligned box).</summary>
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(true); }
        }

        /// <summary>World-space bounds; a bare collider is a point at its transform.</summary>
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }

        internal Bounds LocalBox(Vector3 center, Vector3 size)
        {
            Transform t = transform;
            Vector3 half = size * 0.5f;
            Bounds result = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                result.Encapsulate(t.TransformPoint(corner));
            }
            return result;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds { get { return LocalBox(center, size); } }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return LocalBox(center, size);
            }
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;

        public Vector3 position
        {
            get { return transform.position; }
            // The transform moves at once here; in Unity, setting Rigidbody.position updates the
            // transform only after the next physics step.
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            RaycastHit[] hits = new RaycastHit[1];
            bool hit = Cast(origin, 0f, direction, maxDistance, layerMask, hits, true) > 0;
            hitInfo = hits[0];
            return hit;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            return Cast(origin, radius, direction, maxDistance, layerMask, results, false);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (Collider collider in LiveColliders(layerMask))
            {
                if (count >= results.Length)
                {
                    break;
                }
                Vector3 closest = collider.bounds.ClosestPoint(position);
                if ((closest - position).sqrMagnitude <= radius * radius)
                {
                    results[count++] = collider;
                }
            }
            return count;
        }

        // The (trigger, other) pairs that overlapped at the last physics step.
        private static List<KeyValuePair<Collider, Collider>> s_overlaps = new List<KeyValuePair<Collider, Collider>>();

        /// <summary>
        /// The trigger part of a physics step: the running scripts on each enabled trigger collider get
        /// OnTriggerEnter(other) when another enabled collider's bounds begin to overlap it, OnTriggerStay(other)
        /// every step they overlap (the first included), and OnTriggerExit(other) when they no longer do, also
        /// when either side is disabled, deactivated or destroyed (a destroyed trigger's scripts hear nothing).
        /// </summary>
        internal static void SimulateTriggers()
        {
            List<KeyValuePair<Collider, Collider>> ended = s_overlaps;
            s_overlaps = new List<KeyValuePair<Collider, Collider>>();
            List<Collider> colliders = LiveColliders(~0);
            foreach (Collider trigger in colliders)
            {
                // No rigidbody is needed on either side here; Unity raises trigger events only
                // when at least one of the two colliders has a rigidbody attached.
                if (!trigger.isTrigger || !trigger.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Bounds a = trigger.bounds;
                foreach (Collider other in colliders)
                {
                    Bounds b = other.bounds;
                    if (trigger.m_destroyed || other.m_destroyed || other.gameObject == trigger.gameObject || !other.gameObject.activeInHierarchy
                        || a.min.x > b.max.x || a.max.x < b.min.x || a.min.y > b.max.y || a.max.y < b.min.y || a.min.z > b.max.z || a.max.z < b.min.z)
                    {
                        continue;
                    }
                    if (ended.RemoveAll(pair => ReferenceEquals(pair.Key, trigger) && ReferenceEquals(pair.Value, other)) == 0)
                    {
                        SendTriggerMessage(trigger, "OnTriggerEnter", other);
                    }
                    s_overlaps.Add(new KeyValuePair<Collider, Collider>(trigger, other));
                    SendTriggerMessage(trigger, "OnTriggerStay", other);
                }
            }
            foreach (KeyValuePair<Collider, Collider> pair in ended)
            {
                SendTriggerMessage(pair.Key, "OnTriggerExit", pair.Value);
            }
        }

        /// <summary>Sends the message to the running scripts on the trigger's object.</summary>
        private static void SendTriggerMessage(Collider trigger, string message, Collider other)
        {
            if (trigger.m_destroyed)
            {
                return;
            }
            // Only enabled scripts on the trigger's own object hear the message here; Unity also
            // sends trigger messages to disabled scripts and to the scripts on the other
            // collider's object.
            foreach (MonoBehaviour behaviour in trigger.GetComponents<MonoBehaviour>())
            {
                if (behaviour.m_started && behaviour.m_enabledState && !behaviour.m_destroyed)
                {
                    behaviour.SendEngineMessage(message, other);
                }
            }
        }

        /// <summary>Transforms are always in sync here.</summary>
        public static void SyncTransforms()
        {
        }

        private static List<Collider> LiveColliders(int layerMask)
        {
            List<Collider> result = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0)
                {
                    result.Add(collider);
                }
            }
            return result;
        }

        // A ray (or a sphere of that radius) against each collider's bounds grown by the radius.
        private static int Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, RaycastHit[] results, bool nearestOnly)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in LiveColliders(layerMask))
            {
                Bounds box = collider.bounds;
                box.extents += Vector3.one * radius;
                if (IntersectRay(box, origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit { collider = collider, distance = distance, point = origin + dir * distance - normal * radius, normal = normal });
                }
            }
            // Hits are always sorted nearest first here; Unity leaves the order of
            // SphereCastNonAlloc results undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int count = Math.Min(nearestOnly ? 1 : hits.Count, Math.Min(hits.Count, results.Length));
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i];
            }
            return count;
        }

        private static bool IntersectRay(Bounds box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            // Because tMin starts at 0, a ray whose origin lies inside a box hits it at distance 0
            // here; Unity's raycasts do not detect a collider that contains the ray's origin.
            float tMin = 0f;
            float tMax = float.MaxValue;
            normal = -dir;
            Vector3 lo = box.min;
            Vector3 hi = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(dir[axis]) < 1e-8f)
                {
                    if (origin[axis] < lo[axis] || origin[axis] > hi[axis])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[axis] - origin[axis]) / dir[axis];
                float t2 = (hi[axis] - origin[axis]) / dir[axis];
                float sign = -1f;
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                    sign = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    Vector3 n = Vector3.zero;
                    n[axis] = sign;
                    normal = n;
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax)
                {
                    distance = 0f;
                    return false;
                }
            }
            distance = tMin;
            return true;
        }
    }
}
