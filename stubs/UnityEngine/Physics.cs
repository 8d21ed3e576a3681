// Stand-in of the Unity engine, made for running the mods here: plain colliders, rigidbodies that
// fall under gravity, collision messages and ray casts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// A sphere of the given radius round its object, or, with ground set, the level plane
    /// through it, solid below.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled = true;
        public float radius = 1f;
        public bool ground;
    }

    /// <summary>
    /// A kinematic body stays where it is put; any other falls under gravity.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;
    }

    public class Collision
    {
        public Collider collider;
    }

    public struct RaycastHit
    {
        public Transform transform;
        public float distance;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        private static HashSet<KeyValuePair<Collider, Collider>> touching = new HashSet<KeyValuePair<Collider, Collider>>();

        /// <summary>
        /// A ray that starts inside a collider does not hit it, as in Unity.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit { distance = float.MaxValue };
            Vector3 d = direction.normalized;
            foreach (Collider c in Enabled())
            {
                Vector3 center = c.transform.position;
                float t;
                if (c.ground)
                {
                    if (origin.y <= center.y || d.y >= 0) continue;
                    t = (center.y - origin.y) / d.y;
                }
                else
                {
                    Vector3 oc = origin - center;
                    float b = Vector3.Dot(oc, d);
                    float disc = b * b - (oc.sqrMagnitude - c.radius * c.radius);
                    if (oc.sqrMagnitude <= c.radius * c.radius || disc < 0) continue;
                    t = -b - (float)Math.Sqrt(disc);
                    if (t < 0) continue;
                }
                if (t <= maxDistance && t < hitInfo.distance)
                {
                    hitInfo = new RaycastHit { transform = c.transform, distance = t };
                }
            }
            return hitInfo.transform != null;
        }

        private static IEnumerable<Collider> Enabled()
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled);
        }

        /// <summary>
        /// Moves every body that is not kinematic by one step, then sends OnCollisionEnter to the
        /// behaviours of a moved body whose enabled collider first touches another one on its way.
        /// </summary>
        internal static void Simulate(float step)
        {
            HashSet<KeyValuePair<Collider, Collider>> now = new HashSet<KeyValuePair<Collider, Collider>>();
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>().Where(b => !b.isKinematic))
            {
                body.velocity += gravity * step;
                Vector3 move = body.velocity * step;
                body.transform.position += move;
                foreach (Collider own in body.GetComponentsInChildren<Collider>().Where(c => c.enabled))
                {
                    foreach (Collider other in Enabled().Where(c => !c.transform.IsChildOf(body.transform)))
                    {
                        if (!Touches(own, move, other)) continue;
                        KeyValuePair<Collider, Collider> pair = new KeyValuePair<Collider, Collider>(own, other);
                        now.Add(pair);
                        if (touching.Contains(pair)) continue;
                        foreach (MonoBehaviour b in body.gameObject.components.OfType<MonoBehaviour>().ToArray())
                        {
                            Engine.Send(b, "OnCollisionEnter", new Collision { collider = other });
                        }
                    }
                }
            }
            touching = now;
        }

        // Whether the sphere, swept over its last move, meets the other collider.
        private static bool Touches(Collider own, Vector3 move, Collider other)
        {
            Vector3 end = own.transform.position;
            Vector3 start = end - move;
            Vector3 center = other.transform.position;
            if (other.ground) return Math.Min(start.y, end.y) - own.radius <= center.y;
            float along = move.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(center - start, move) / move.sqrMagnitude) : 0f;
            return Vector3.Distance(start + move * along, center) <= own.radius + other.radius;
        }
    }
}
