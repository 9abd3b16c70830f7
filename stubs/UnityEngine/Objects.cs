// Stand-in for the Unity engine: objects, game objects, components, transforms and the frame loop.
// A plain replacement written from what Below the Keel calls; it draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> All = new List<Object>();
        internal bool destroyed;
        string _name = "";

        public Object() { All.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj)) Engine.Pending.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        // There are no scenes to load, so nothing is ever unloaded with one.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            destroyed = true;
            All.Remove(this);
        }

        // Copies a game object's whole hierarchy with every component.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject;
            // A component given as the original comes out of this cast as null and the next line
            // throws, unlike Unity, which copies the component's game object and returns the
            // copy's matching component.
            GameObject copy = source.Copy(parent);
            copy.name = source.name + "(Clone)";
            Engine.Wake(copy);
            return copy as T;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            _active = value;
            Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            Engine.Wake(this);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour m) Engine.Scripts.Add(m);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                if (includeInactive || child.gameObject.activeSelf) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            // Every primitive gets a box collider here, unlike Unity, which gives the sphere a
            // sphere collider and the cylinder a capsule collider.
            var box = go.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center;
            box.size = mesh.bounds.size;
            return go;
        }

        internal GameObject Copy(Transform parent)
        {
            var go = new GameObject(name) { layer = layer, _active = _active };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = transform.localPosition;
            go.transform.localRotation = transform.localRotation;
            go.transform.localScale = transform.localScale;
            foreach (Component c in components)
                if (!(c is Transform)) go.Attach(c.Clone());
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Copy(go.transform);
            return go;
        }

        internal override void DestroyNow()
        {
            // Every script in the hierarchy hears OnDestroy while the hierarchy still stands.
            var all = GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (GameObject go in all)
                foreach (MonoBehaviour m in go.components.OfType<MonoBehaviour>().ToArray()) m.Destroyed();
            transform.parent?.children.Remove(transform);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        // A copy of this component for a copied game object; the fields are copied as they are.
        internal virtual Component Clone()
        {
            var c = (Component)MemberwiseClone();
            c.destroyed = false;
            All.Add(c);
            return c;
        }

        internal override void DestroyNow()
        {
            // Destroying a transform does nothing here and reports nothing, unlike Unity, which
            // refuses it and logs an error.
            if (this is Transform) return;
            if (this is MonoBehaviour m) m.Destroyed();
            gameObject.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing this sends neither OnEnable nor OnDisable, which Unity sends to a script on an
        /// active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, ended;

        internal override Component Clone()
        {
            var c = (MonoBehaviour)base.Clone();
            c.awoken = c.ended = false;
            return c;
        }

        // OnDestroy, once, for a script that has had Awake.
        internal void Destroyed()
        {
            if (awoken && !ended) { ended = true; Engine.Call(this, "OnDestroy"); }
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Engine.Wake(gameObject);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = (parent == null ? p : parent.InverseTransformPoint(p)) - localPosition;
            local = Quaternion.Inverse(localRotation) * local;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        // The child of that name.
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    // The engine's player loop. Frame runs one frame: physics moves the rigidbodies, every enabled script of an
    // active object gets Update and then LateUpdate, and the destroys that are due are carried out.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float due)> Pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Scripts.RemoveAll(m => m.destroyed);
            Rigidbody.Live.RemoveAll(b => b.destroyed);
            foreach (Rigidbody body in Rigidbody.Live.ToArray())
                if (body.gameObject.activeInHierarchy) body.transform.position += body.linearVelocity * deltaTime;
            // Only these two messages go out each frame. Unlike Unity's loop, no script ever gets
            // Start or FixedUpdate, and rigidbodies move once per rendered frame by deltaTime
            // rather than on a fixed physics step.
            foreach (string step in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour m in Scripts.ToArray())
                    if (!m.destroyed && m.awoken && m.enabled && m.gameObject.activeInHierarchy) Call(m, step);
            // Destroys asked for while these are carried out (by an OnDestroy) go in the same frame.
            List<(Object obj, float due)> due;
            while ((due = Pending.FindAll(p => p.due <= Time.time)).Count > 0)
            {
                Pending.RemoveAll(p => p.due <= Time.time);
                foreach (var (obj, _) in due) Object.DestroyImmediate(obj);
            }
        }

        // Awake for every script that has not had it, once its object is active.
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour m in go.components.OfType<MonoBehaviour>().ToArray())
                if (!m.awoken && !m.destroyed) { m.awoken = true; Call(m, "Awake"); }
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        internal static void Call(MonoBehaviour m, string method)
        {
            if (!Methods.TryGetValue((m.GetType(), method), out MethodInfo info))
            {
                for (Type t = m.GetType(); t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(m.GetType(), method)] = info;
            }
            try { info?.Invoke(m, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"Exception in {m.GetType().Name}.{method}: {e.InnerException}"); }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }
}
