// Stand-in for the Unity engine: objects, game objects, components, transforms and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        // Every live object, in creation order. Destroy takes it out.
        internal static readonly List<Object> Live = new List<Object>();
        private static int s_nextId;

        private string m_name = "";
        private int m_id;
        internal bool m_destroyed;

        public Object() { Register(); }

        // Gives a new object (or a memberwise copy) its own id and a place in the registry.
        internal void Register()
        {
            m_id = -(++s_nextId);
            m_destroyed = false;
            Live.Add(this);
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        // ---- null as Unity sees it: a destroyed object equals null ----

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) =>
            other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_id;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destroying ----

        public static void Destroy(Object obj) => DestroyNow(obj);

        /// <summary>The stand-in destroys at once; the delay is not waited for.</summary>
        public static void Destroy(Object obj, float t) => DestroyNow(obj);

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        /// <summary>
        /// Destroy here takes effect at once, while Unity defers Destroy until after the current
        /// update loop and acts at once only for DestroyImmediate. Code that checks an object right
        /// after Destroy therefore sees it as null here but not yet null in Unity.
        /// </summary>
        private static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            obj.OnDestroyed();
        }

        // Each kind takes itself (and what it owns) out; the base marks and unregisters.
        internal virtual void OnDestroyed()
        {
            m_destroyed = true;
            Live.Remove(this);
        }

        // ---- copying ----

        /// <summary>A copy of the object. Game objects and components copy their whole hierarchy.</summary>
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return original.CloneObject();
        }

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var root = RootOf(original);
            if (root == null) return original.CloneObject();
            return root.CloneHierarchy(original, parent, instantiateInWorldSpace, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Instantiate(original, position, rotation, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var root = RootOf(original);
            if (root == null) return original.CloneObject();
            return root.CloneHierarchy(original, parent, true, position, rotation);
        }

        private static GameObject RootOf(Object o) =>
            o is GameObject g ? g : o is Component c ? c.gameObject : null;

        // ---- finding ----

        /// <summary>Live objects of the type on active game objects (components) or any (others).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Live.ToArray())
            {
                if (!(o is T t) || o.m_destroyed) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                if (o is Behaviour b && !b.enabled) continue;
                found.Add(t);
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, while Unity's CreateInstance also sends Awake and
        /// OnEnable to the new instance and does not require a public parameterless constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Object.Live)
                if (o is T t && !o.m_destroyed) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        // Used by the copier, which sets the transform itself.
        private GameObject(bool bare) { }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (var t = m_transform; t != null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Only Awake is sent on activation. Unity also calls OnEnable when an object becomes
            // active and OnDisable when it becomes inactive, and neither happens here.
            if (value) AwakeWhereActive();
        }

        // Behaviours added while their object was inactive wake once it is active.
        internal void AwakeWhereActive()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb) mb.WakeIfActive();
            foreach (var child in m_transform.Children())
                if (child.gameObject.m_activeSelf) child.gameObject.AwakeWhereActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType))
                throw new ArgumentException("AddComponent needs a Component type: " + componentType);
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType.IsInstanceOfType(m_transform) ? m_transform : null;
            // Attributes such as RequireComponent and DisallowMultipleComponent are not consulted.
            // Unity adds the required components first and refuses a second copy of a disallowed
            // one. After Awake, Unity also calls OnEnable on an enabled behaviour whose object is
            // active, which this stub never does.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.WakeIfActive();
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        internal void Detach(Component c) => m_components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_components)
                if (!c.m_destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>This object's and its descendants' components of the type, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components)
                if (!c.m_destroyed && c is T t) list.Add(t);
            foreach (var child in go.m_transform.Children())
                Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        /// <summary>The first component of the type on this object or one above it.</summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.parent)
            {
                var go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.m_components)
                    if (!c.m_destroyed && c is T found) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = m_transform; t != null; t = t.parent)
            {
                var go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.m_components)
                    if (!c.m_destroyed && c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.Children()) child.gameObject.OnDestroyed();
            foreach (var c in m_components.ToArray())
                if (!(c is Transform)) c.OnDestroyed();
            var parent = m_transform.parent;
            if (parent != null) parent.RemoveChild(m_transform);
            m_transform.MarkDestroyed();
            base.OnDestroyed();
        }

        internal override Object CloneObject() => CloneHierarchy(this, null, false, null, null);

        /// <summary>
        /// Copies this object, its descendants and all their components. Fields of the copied
        /// components that point at objects inside the copied hierarchy are turned to the copies.
        /// Returns the copy of <paramref name="wanted"/> (this object or one of its components).
        /// </summary>
        internal Object CloneHierarchy(Object wanted, Transform parent, bool worldPositionStays,
                                       Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(this, map);

            foreach (var pair in map)
                if (pair.Value is Component c) Remap(c, map);

            if (parent != null)
            {
                if (worldPositionStays)
                {
                    Vector3 p = position ?? m_transform.position;
                    Quaternion r = rotation ?? m_transform.rotation;
                    copy.m_transform.SetParent(parent, false);
                    copy.m_transform.position = p;
                    copy.m_transform.rotation = r;
                }
                else copy.m_transform.SetParent(parent, false);
            }
            else if (position.HasValue)
            {
                copy.m_transform.localPosition = position.Value;
                copy.m_transform.localRotation = rotation ?? Quaternion.identity;
            }

            copy.name = name + "(Clone)";
            copy.AwakeWhereActive();
            return map[wanted];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true);
            go.name = source.name;
            go.hideFlags = source.hideFlags;
            go.layer = source.layer;
            go.tag = source.tag;
            go.m_activeSelf = source.m_activeSelf;
            map[source] = go;

            foreach (var c in source.m_components)
            {
                if (c.m_destroyed) continue;
                var cc = c.CopyComponent();
                go.Attach(cc);
                if (cc is Transform t) go.m_transform = t;
                map[c] = cc;
            }
            foreach (var child in source.m_transform.Children())
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.m_transform.AttachTo(go.m_transform);
            }
            return go;
        }

        // Turns references to originals into references to their copies.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NotCopiedAttribute), false)) continue;
                    var value = field.GetValue(c);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out var mapped)) field.SetValue(c, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                        field.SetValue(c, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType &&
                             value.GetType().GetGenericTypeDefinition() == typeof(List<>) &&
                             typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var e in list)
                            copy.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                        field.SetValue(c, copy);
                    }
                }
            }
        }

        public static GameObject Find(string name)
        {
            foreach (var o in Live)
                if (o is GameObject g && g.name == name && g.activeInHierarchy) return g;
            return null;
        }
    }

    // Marks the stand-in's own bookkeeping fields, which the copier sets up itself.
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NotCopiedAttribute : Attribute { }

    public class Component : Object
    {
        [NotCopied] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject != null ? m_gameObject.transform : null;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        // A memberwise copy with its own id, not yet on any game object.
        internal virtual Component CopyComponent()
        {
            var copy = (Component)MemberwiseClone();
            copy.Register();
            copy.m_gameObject = null;
            return copy;
        }

        internal override Object CloneObject() => m_gameObject.CloneHierarchy(this, null, false, null, null);

        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            // Destroying a transform here takes its whole game object with it. Unity refuses this,
            // logging an error that a Transform component can't be destroyed, and leaves the
            // object in place.
            if (this is Transform)
            {
                // As in Unity, a transform goes only with its game object.
                if (m_gameObject != null) m_gameObject.OnDestroyed();
                return;
            }
            if (m_gameObject != null) m_gameObject.Detach(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag. Unity also sends OnEnable or OnDisable to the
        /// behaviour when the flag changes while its object is active.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// The engine calls Awake, Start, Update, LateUpdate, OnGUI and OnDestroy, found by name on the
    /// concrete class at any access level.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        // Live behaviours in creation order; the engine's frame walks this list.
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        [NotCopied] internal bool m_awoken;
        [NotCopied] internal bool m_started;

        public MonoBehaviour() { Behaviours.Add(this); }

        internal override Component CopyComponent()
        {
            var copy = (MonoBehaviour)base.CopyComponent();
            copy.m_awoken = false;
            copy.m_started = false;
            Behaviours.Add(copy);
            return copy;
        }

        internal void WakeIfActive()
        {
            if (m_awoken || m_destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
            m_awoken = true;
            Call("Awake");
        }

        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            Behaviours.Remove(this);
            if (m_awoken) Call("OnDestroy");
            base.OnDestroyed();
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        // Finds the parameterless method by name on the class or its bases, at any access level.
        internal static MethodInfo Find(Type type, string method)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, method), out var found)) return found;
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                Methods[(type, method)] = found;
                return found;
            }
        }

        internal bool Has(string method) => Find(GetType(), method) != null;

        /// <summary>Calls the named method if the class has one; its exceptions go to Console.Error.</summary>
        internal void Call(string method)
        {
            var m = Find(GetType(), method);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Report(method, e.InnerException ?? e); }
        }

        internal void Report(string method, Exception e) =>
            Console.Error.WriteLine($"{GetType().Name}.{method}: {e}");

        /// <summary>
        /// The method is called at once and the delay is ignored. Unity schedules the call for the
        /// given number of seconds later.
        /// </summary>
        public void Invoke(string methodName, float time) => Call(methodName);

        public static void print(object message) => Debug.Log(message);
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        [NotCopied] private Transform m_parent;
        [NotCopied] private List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        protected internal Transform() { }

        internal override Component CopyComponent()
        {
            var copy = (Transform)base.CopyComponent();
            copy.m_parent = null;
            copy.m_children = new List<Transform>();
            return copy;
        }

        internal List<Transform> Children() => new List<Transform>(m_children);

        internal void RemoveChild(Transform child) => m_children.Remove(child);

        internal void AttachTo(Transform parent)
        {
            m_parent = parent;
            parent.m_children.Add(this);
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            Live.Remove(this);
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>A local point in world space: position + rotation * (lossyScale * point).</summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var s = lossyScale;
            return new Vector3(Divide(local.x, s.x), Divide(local.y, s.y), Divide(local.z, s.z));
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            for (var p = parent; p != null; p = p.m_parent)
                if (p == this) throw new InvalidOperationException("A transform cannot be its own ancestor.");
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = parent != null ? parent.lossyScale : Vector3.one;
                m_localScale = new Vector3(Divide(scale.x, ps.x), Divide(scale.y, ps.y), Divide(scale.z, ps.z));
            }
            if (gameObject != null && parent != null) gameObject.AwakeWhereActive();
        }

        public Transform root
        {
            get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; }
        }

        /// <summary>A direct child by name; a path with '/' goes down several levels.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var child in t.m_children)
                    if (child.gameObject.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() { if (m_parent != null) SetSiblingIndex(m_parent.m_children.Count); }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void Translate(Vector3 translation) => position += rotation * translation;
        public void Rotate(Vector3 eulers) => m_localRotation = m_localRotation * Quaternion.Euler(eulers);

        public IEnumerator GetEnumerator() => Children().GetEnumerator();
    }

    /// <summary>
    /// A plain rect transform: the rect is sizeDelta around the pivot, anchors are kept but not
    /// used for placement, and anchoredPosition is the local position's x and y.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>World corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
