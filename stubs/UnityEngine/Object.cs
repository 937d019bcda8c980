// Stand-in for the game engine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour): hierarchy, activation, components, Instantiate and Destroy, with the lifecycle
// calls that EngineLoop drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in memory, with hierarchy, activation, components,
    /// Instantiate and Destroy. Objects register with EngineLoop when they are built. Activation
    /// finds parameterless Awake and OnEnable methods by reflection and runs them. Instantiate
    /// rebuilds a hierarchy by creating each component anew and copying only its serialised fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public enum PrimitiveType { Cylinder }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private string _name = "";
        internal bool Destroyed;
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public static implicit operator bool(Object value) => value is not null && !value.Destroyed;
        public static bool operator ==(Object a, Object b) { bool left = a, right = b; return !left || !right ? left == right : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Destruction happens at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object value) { if (value) EngineLoop.QueueDestroy(value); }
        /// <summary>
        /// Empty here; the engine keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object value) { }
        internal virtual void DestroyNow() { Destroyed = true; }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // The engine can also instantiate other objects, such as a ScriptableObject; this stub
            // throws for anything that is not a game object or a component.
            if (source == null) throw new ArgumentException("Only game objects and components can be instantiated");
            GameObject copy = Cloner.CloneHierarchy(source, parent, worldPositionStays);
            copy.name = source.name + "(Clone)";
            copy.Activate();
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            bool active = source.activeSelf;
            source.activeSelf = false;
            T copy;
            try { copy = Instantiate(original, null, true); }
            finally { source.activeSelf = active; }
            GameObject made = copy as GameObject ?? (copy as Component).gameObject;
            made.transform.SetPositionAndRotation(position, rotation);
            made.SetActive(active);
            return copy;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => EngineLoop.Objects.OfType<GameObject>().Where(go => go && go.activeInHierarchy).SelectMany(go => go.Components).OfType<T>().Where(c => c).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The engine runs Awake and OnEnable on a new ScriptableObject; here only the constructor
        /// runs.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool activeSelfField = true;
        public int layer;
        /// <summary>
        /// A plain field: the engine rejects a tag that is not defined in its tag list, while this
        /// stub accepts any string.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Attach((Component)Activator.CreateInstance(transformType, true));
            EngineLoop.Register(this);
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        internal GameObject(string name, Transform transform) { this.name = name; Attach(transform); EngineLoop.Register(this); }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf { get => activeSelfField; internal set => activeSelfField = value; }
        public bool activeInHierarchy => this && activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            List<Behaviour> enabled = EnabledBehaviours().ToList();
            activeSelfField = value;
            // Unlike the engine, which calls OnEnable each time an object becomes active again,
            // this call reaches Wake. Wake returns early for a component that is already awake, so
            // OnEnable runs only on first activation.
            if (value) Activate();
            else foreach (Behaviour behaviour in enabled) behaviour.Call("OnDisable");
        }

        /// <summary>Runs Awake and OnEnable on the components that have just become active.</summary>
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (GameObject go in Hierarchy().ToList())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component component in go.Components.ToList()) component.Wake();
            }
        }

        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform.Children.ToList())
                foreach (GameObject go in child.gameObject.Hierarchy()) yield return go;
        }
        private IEnumerable<Behaviour> EnabledBehaviours()
            => Hierarchy().Where(go => go.activeInHierarchy).SelectMany(go => go.Components).OfType<Behaviour>().Where(b => b.enabled);

        private void Attach(Component component) { component.gameObjectField = this; Components.Add(component); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) component.Wake();
            return component;
        }
        internal void AddCopied(Component component) => Attach(component);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => transform.GetComponentsInChildren(includeInactive, results);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<CapsuleCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component component in Components.ToList())
            {
                if (component.Destroyed) continue;
                if (wasActive && component is Behaviour { enabled: true } behaviour) behaviour.Call("OnDisable");
                if (component.Awake) component.Call("OnDestroy");
                component.Destroyed = true;
            }
            transform.SetParent(null);
            Destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectField;
        internal bool Awake;
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField.transform;
        public override string name { get => gameObjectField != null ? gameObjectField.name : base.name; set { if (gameObjectField != null) gameObjectField.name = value; else base.name = value; } }
        public string tag => gameObjectField.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.Components.Where(c => c).OfType<T>().ToArray();
        /// <summary>
        /// The engine's default GetComponentInParent skips inactive game objects; this stub
        /// searches the object and every parent whatever their active state.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                object found = t.gameObject.GetComponent(typeof(T));
                if (found != null) return (T)found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (GameObject go in gameObject.Hierarchy())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.Components) if (c && c is T match) results.Add(match);
            }
        }

        internal virtual void Wake()
        {
            if (Awake) return;
            Awake = true;
            Call("Awake");
            if (this is Behaviour { enabled: true } && gameObject.activeInHierarchy && !Destroyed) Call("OnEnable");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        /// <summary>Finds a lifecycle method by name on the component's own type or its bases.</summary>
        internal static MethodInfo Find(Type type, string method)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, method), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(Component) && found == null; t = t.BaseType)
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Methods[(type, method)] = found;
            }
        }
        internal void Call(string method)
        {
            MethodInfo found = Find(GetType(), method);
            if (found == null) return;
            try { found.Invoke(this, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException ?? error); }
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (Awake && gameObject.activeInHierarchy && !Destroyed) Call(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => this && m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        [SerializeField] private Vector3 m_LocalPosition;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;

        public Transform parent => _parent;
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public void SetParent(Transform value) => SetParent(value, true);
        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 position = this.position; Quaternion rotation = this.rotation;
            _parent?.Children.Remove(this);
            _parent = value;
            value?.Children.Add(this);
            // The engine also adjusts localScale to keep the world scale; this stub keeps only
            // world position and rotation and leaves localScale as it was.
            if (worldPositionStays) { this.position = position; this.rotation = rotation; }
        }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(m_LocalPosition) : m_LocalPosition;
            set => m_LocalPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * m_LocalRotation : m_LocalRotation;
            set => m_LocalRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return _parent != null ? _parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent != null ? _parent.InverseTransformPoint(point) : point;
            Vector3 unrotated = Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition);
            return new Vector3(unrotated.x / m_LocalScale.x, unrotated.y / m_LocalScale.y, unrotated.z / m_LocalScale.z);
        }
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }
    }

    /// <summary>
    /// Copies a hierarchy the way the engine does: each component is made anew (its own
    /// initialisers run) and only its serialised fields are copied; references into the copied
    /// hierarchy are pointed at the copies, so copies share no per-instance state.
    /// </summary>
    internal static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = Shell(source, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && pair.Value is Component to) CopyFields(from, to, from.GetType(), map);
            Vector3 position = source.transform.position; Quaternion rotation = source.transform.rotation;
            root.transform.SetParent(parent, false);
            if (worldPositionStays) root.transform.SetPositionAndRotation(position, rotation);
            return root;
        }
        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var transform = (Transform)Activator.CreateInstance(source.transform.GetType(), true);
            var copy = new GameObject(source.name, transform) { layer = source.layer, tag = source.tag };
            copy.activeSelfField = source.activeSelfField;
            map[source] = copy; map[source.transform] = transform;
            foreach (Component component in source.Components.Skip(1))
            {
                if (!component) continue;
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.AddCopied(made); map[component] = made;
            }
            foreach (Transform child in source.transform.Children)
                Shell(child.gameObject, map).transform.SetParent(transform, false);
            return copy;
        }
        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || field.IsInitOnly || !(field.IsPublic || field.IsDefined(typeof(SerializeField)))) continue;
                    if (!Serialisable(field.FieldType)) continue;
                    field.SetValue(to, Copy(field.GetValue(from), map));
                }
        }
        /// <summary>
        /// The engine serialises a custom struct only when it is marked Serializable, and it does
        /// not serialise nested lists or jagged arrays. This test copies any value type and accepts
        /// a List of Lists or an array of arrays.
        /// </summary>
        private static bool Serialisable(Type type)
            => type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType || typeof(Object).IsAssignableFrom(type)
               || type.IsArray && Serialisable(type.GetElementType())
               || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && Serialisable(type.GetGenericArguments()[0])
               || type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type);
        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object unity: return map.TryGetValue(unity, out Object mapped) ? mapped : unity;
                case string or ValueType: return value;
                case Array array:
                    Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(Copy(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Copy(item, map));
                    return newList;
                default:
                    object made = Activator.CreateInstance(value.GetType(), true);
                    CopyFields(value, made, value.GetType(), map);
                    return made;
            }
        }
    }
}
