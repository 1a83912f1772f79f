// Stand-in for the engine's object model (Il2Cpp interop base, UnityEngine.Object, GameObject,
// Component, Transform, Behaviour): unique native pointers, casts, Unity's null rule for destroyed
// objects, a real transform hierarchy, component lookup and deferred Destroy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x10000;
        public IntPtr Pointer { get; }
        public Il2CppObjectBase() { Pointer = (IntPtr)System.Threading.Interlocked.Add(ref _next, 16); }
        /// <summary>
        /// The pointer argument is ignored and a fresh counter value is stored instead, unlike
        /// Il2CppInterop, where this constructor wraps the native object found at the given
        /// pointer.
        /// </summary>
        public Il2CppObjectBase(IntPtr p) : this() { }
        public T TryCast<T>() where T : class => this as T;
        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Il2Cpp arrays are plain managed arrays here.</summary>
    public static class Il2CppArrays { }
}

namespace Il2CppSystem
{
    public class Type
    {
        readonly System.Type _t;
        public Type(System.Type t) { _t = t; }
        public string Name => _t.Name;
        public string FullName => _t.FullName;
    }
    public struct Nullable<T> where T : struct
    {
        public bool HasValue; public T Value;
        public Nullable(T v) { HasValue = true; Value = v; }
    }
    public delegate void Action<T1, T2>(T1 a, T2 b);
}

namespace Il2Cpp
{
    /// <summary>The game's own global-namespace classes land here; the mod names none of them directly.</summary>
    public static class GameAssembly { }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        internal bool _destroyed;
        string _name;
        public Object() { }
        public Object(IntPtr p) : base(p) { }
        public virtual string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);

        static bool Dead(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Dead(this);
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        // Destroy takes effect at the end of the frame, DestroyImmediate at once.
        static readonly List<Object> _pending = new();
        public static void Destroy(Object o) { if (!Dead(o)) _pending.Add(o); }
        /// <summary>
        /// The delay is ignored, so the object goes at the next FlushDestroyed, unlike Unity, which
        /// waits t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (!Dead(o)) o.Kill(); }
        public static void DontDestroyOnLoad(Object o) { var go = o as GameObject ?? (o as Component)?.gameObject; if (go != null) go.Persistent = true; }
        /// <summary>Called by the game loop at the end of each frame.</summary>
        public static void FlushDestroyed() { var l = _pending.ToArray(); _pending.Clear(); foreach (var o in l) if (!Dead(o)) o.Kill(); }
        internal virtual void Kill() { _destroyed = true; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
                return GameObject.Live.Where(g => g.activeInHierarchy).OfType<T>().ToArray();
            return GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>()
                .Where(c => c is not Behaviour b || b.enabled).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        internal bool Persistent;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Components.Add(new Transform { _go = this });
            Live.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) => _activeSelf = on;

        public Component AddComponent(System.Type t)
        {
            var c = (Component)(t.GetConstructor(System.Type.EmptyTypes) != null
                ? Activator.CreateInstance(t)
                : Activator.CreateInstance(t, IntPtr.Zero));
            c._go = this;
            Components.Add(c);
            c.OnAdded();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() where T : class => Components.Where(c => !c._destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => Components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool inactive = false) where T : class => transform.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>(bool inactive = false) where T : class => transform.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>(bool inactive = false) where T : class => transform.GetComponentInParent<T>(inactive);

        internal override void Kill()
        {
            foreach (var c in transform.Children.ToArray()) c.gameObject.Kill();
            foreach (var c in Components) c._destroyed = true;
            transform.SetParent(null);
            Live.Remove(this);
            base.Kill();
        }

        /// <summary>A primitive with its mesh, renderer and a box or sphere collider of unit size.</summary>
        public static GameObject CreatePrimitive(PrimitiveType t)
        {
            var go = new GameObject(t.ToString());
            // Every shape gets a box mesh (1 by 2 by 1 for Cylinder and Capsule, unit size
            // otherwise), and every shape but Sphere gets a BoxCollider sized to that box. Unity
            // instead builds round meshes, gives Capsule and Cylinder a CapsuleCollider and Plane
            // and Quad a MeshCollider, and makes Plane ten units wide.
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(t == PrimitiveType.Cylinder || t == PrimitiveType.Capsule ? new Vector3(1, 2, 1) : Vector3.one);
            // The material is built with a null shader, unlike Unity, whose primitives get its
            // default material.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            if (t == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>().size = go.GetComponent<MeshFilter>().sharedMesh.bounds.size;
            return go;
        }

        /// <summary>Everything of a scene that was not kept with DontDestroyOnLoad, for a level load.</summary>
        public static void DestroyScene() { foreach (var g in Live.Where(g => g.transform.parent == null && !g.Persistent).ToArray()) g.Kill(); }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public Component() { }
        public Component(IntPtr p) : base(p) { }
        internal virtual void OnAdded() { }
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go?.name ?? ""; set { if (_go != null) _go.name = value; } }
        public T GetComponent<T>() where T : class => _go.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool inactive = false) where T : class => _go.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>(bool inactive = false) where T : class => _go.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>(bool inactive = false) where T : class => _go.GetComponentInParent<T>(inactive);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr p) : base(p) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && _go != null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr p) : base(p) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        /// <summary>
        /// Only direct children are searched, and a name with slashes is not read as a path, unlike
        /// Unity, whose Find follows paths such as a/b down the hierarchy.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// Only world position and rotation are kept and localScale is left as it was, unlike
        /// Unity, which also changes localScale to keep the world scale when worldPositionStays is
        /// true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            var w = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? w : _parent.TransformPoint(w);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var l = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(l.x, localScale.x), Div(l.y, localScale.y), Div(l.z, localScale.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public bool IsChildOf(Transform t) { for (var x = this; x != null; x = x._parent) if (ReferenceEquals(x, t)) return true; return false; }

        IEnumerable<Transform> Walk(bool inactive)
        {
            if (!inactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in Children.ToArray()) foreach (var d in c.Walk(inactive)) yield return d;
        }
        public new T GetComponentInChildren<T>(bool inactive = false) where T : class => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public new T[] GetComponentsInChildren<T>(bool inactive = false) where T : class =>
            Walk(inactive).SelectMany(t => t.gameObject.Components.Where(c => !c._destroyed)).OfType<T>().ToArray();
        public new T GetComponentInParent<T>(bool inactive = false) where T : class
        {
            for (var x = this; x != null; x = x._parent)
            {
                if (!inactive && !x.gameObject.activeInHierarchy) continue;
                var c = x.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }
}
