// Stand-in for the Unity engine's physics and the parts the game strips off copies: colliders are boxes that
// rays hit, a rigidbody moves its object at its velocity each frame, and the rest only hold their values.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal abstract Bounds WorldBox { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBox => new Bounds(center, size).Through(transform);
    }

    public sealed class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> Live = new List<Rigidbody>();
        public Rigidbody() { Live.Add(this); }
        public Vector3 linearVelocity { get; set; }

        internal override Component Clone()
        {
            var body = (Rigidbody)base.Clone();
            Live.Add(body);
            return body;
        }
    }

    public class Joint : Component { }
    public sealed class AudioSource : Behaviour { }
    public sealed class Animator : Behaviour { }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        // Every hit of the ray on the world box of an enabled collider of an active object; a ray that
        // starts inside a box does not hit it.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                Bounds box = c.WorldBox;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? box.min.x : axis == 1 ? box.min.y : box.min.z;
                    float hi = axis == 0 ? box.max.x : axis == 1 ? box.max.y : box.max.z;
                    if (Mathf.Abs(v) < 1e-9f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Mathf.Max(near, Mathf.Min(t1, t2));
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                }
                if (miss || near > far || near < 0f || near > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + d * near, distance = near, collider = c });
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        // The layer names of the project's settings: the engine's own, and those the game names.
        public static readonly string[] Names = "Default,TransparentFX,Ignore Raycast,,Water,UI".Split(',').Concat(new string[26]).ToArray();
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
    }
}
