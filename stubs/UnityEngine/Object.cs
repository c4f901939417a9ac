// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour): a parent/child hierarchy of game objects holding components, no engine behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId = 1;
        private int _instanceId = _nextInstanceId++;
        internal bool destroyed;

        public string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public override string ToString() => name;

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => _instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys now, or after t seconds of game time (run by the engine loop).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }

            if (t > 0f)
            {
                Engine.Schedule(Time.time + t, () => DestroyImmediate(obj));
                return;
            }

            // Destruction happens at once here, while Unity's Destroy with no delay waits until
            // the end of the current frame's update loop, so the object still reads as alive until
            // then.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }

            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                // Destroying a Transform removes its whole game object here, while Unity refuses
                // to destroy a Transform and logs an error instead.
                case Transform tr:
                    tr.gameObject.DestroyTree();
                    break;
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        /// <summary>
        /// Does nothing in this stub, while Unity marks the object so that it survives loading a
        /// new scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent);

        /// <summary>
        /// worldPositionStays is ignored: the clone is always parented as if it were false, which
        /// keeps its local position, while Unity with true keeps the clone's world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)CloneObject(original, null);
            Transform t = clone is GameObject g ? g.transform : (clone as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }

            return clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T clone = Instantiate(original, position, rotation);
            Transform t = clone is GameObject g ? g.transform : (clone as Component)?.transform;
            t?.SetParent(parent, true);
            return clone;
        }

        public static Object Instantiate(Object original) => CloneObject(original, null);

        private static Object CloneObject(Object original, Transform parent)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            switch (original)
            {
                case GameObject go:
                    return GameObject.CloneTree(go, parent);
                case Component c:
                    GameObject cloneRoot = GameObject.CloneTree(c.gameObject, parent);
                    int index = c.gameObject.components.IndexOf(c);
                    return cloneRoot.components[index];
                default:
                    Object copy = (Object)original.MemberwiseClone();
                    copy._instanceId = _nextInstanceId++;
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }

        internal Object CopyForClone()
        {
            Object copy = (Object)MemberwiseClone();
            copy._instanceId = _nextInstanceId++;
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type)
        {
            return GameObject.All
                .Where(go => go.activeInHierarchy)
                .SelectMany(go => type == typeof(GameObject) ? new Object[] { go } : go.components.Where(type.IsInstanceOfType).ToArray())
                .Where(o => !(o is Behaviour b) || b.enabled)
                .ToArray();
        }
    }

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

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform => components.Count > 0 ? (Transform)components[0] : null;

        public GameObject gameObject => this;

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            List<Behaviour> before = BehavioursInTree().Where(b => b.isActiveAndEnabled).ToList();
            _activeSelf = value;
            foreach (Behaviour b in BehavioursInTree())
            {
                bool now = b.isActiveAndEnabled;
                bool was = before.Contains(b);
                if (now && !was)
                {
                    b.NotifyEnabled();
                }
                else if (!now && was)
                {
                    Engine.Send(b, "OnDisable");
                }
            }
        }

        private IEnumerable<Behaviour> BehavioursInTree()
        {
            return GetComponentsInChildren<Behaviour>(true);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType) && components.Count > 0)
            {
                return ReplaceTransform(componentType);
            }

            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type type in required.Types)
                {
                    if (type != null && GetComponent(type) == null)
                    {
                        AddComponent(type);
                    }
                }
            }

            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObjectRef = this;
            c.name = name;
            components.Add(c);
            if (c is Behaviour b)
            {
                Engine.Register(b);
                if (activeInHierarchy)
                {
                    b.awoken = true;
                    Engine.Send(b, "Awake");
                    if (b.isActiveAndEnabled)
                    {
                        Engine.Send(b, "OnEnable");
                    }
                }
            }

            return c;
        }

        /// <summary>Adding a RectTransform to an object with a plain Transform turns its Transform into one.</summary>
        private Component ReplaceTransform(Type componentType)
        {
            Transform old = transform;
            if (componentType.IsInstanceOfType(old))
            {
                return old;
            }

            var t = (Transform)Activator.CreateInstance(componentType, true);
            t.gameObjectRef = this;
            t.name = name;
            t.parentRef = old.parentRef;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            if (old.parentRef != null)
            {
                int index = old.parentRef.Children.IndexOf(old);
                old.parentRef.Children[index] = t;
            }

            t.Children.AddRange(old.Children);
            foreach (Transform child in t.Children)
            {
                child.parentRef = t;
            }

            components[0] = t;
            old.destroyed = true;
            return t;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.isActiveAndEnabled)
            {
                Engine.Send(b, "OnDisable");
            }

            components.Remove(c);
            c.destroyed = true;
            if (c is Behaviour behaviour)
            {
                Engine.Send(behaviour, "OnDestroy");
            }
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToList())
            {
                child.gameObject.DestroyTree();
            }

            foreach (Component c in components.ToList())
            {
                if (c is Behaviour b && b.isActiveAndEnabled)
                {
                    Engine.Send(b, "OnDisable");
                }
            }

            destroyed = true;
            foreach (Component c in components.ToList())
            {
                c.destroyed = true;
                if (c is Behaviour b)
                {
                    Engine.Send(b, "OnDestroy");
                }
            }

            transform.parentRef?.Children.Remove(transform);
            All.Remove(this);
        }

        internal static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(original, map);
            root.name = original.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>())
            {
                RemapFields(c, map);
            }

            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }

            root.WakeTree();
            return root;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)original.CopyForClone();
            copy.components = new List<Component>();
            map[original] = copy;
            All.Add(copy);
            foreach (Component c in original.components)
            {
                // MemberwiseClone copies every field, including non-serialized ones and references
                // to the original's lists and arrays, while Unity's Instantiate copies only
                // serialized data into new instances.
                Component cc = (Component)c.CopyForClone();
                cc.gameObjectRef = copy;
                map[c] = cc;
                copy.components.Add(cc);
                if (cc is Behaviour b)
                {
                    b.awoken = false;
                    b.started = false;
                    Engine.Register(b);
                }
            }

            // The copied Transform still shares the original's child list: it gets its own.
            Transform t = copy.transform;
            t.Children = new List<Transform>();
            t.parentRef = null;
            foreach (Transform child in original.transform.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentRef = t;
                t.Children.Add(childCopy.transform);
            }

            return copy;
        }

        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == nameof(Component.gameObjectRef) || f.Name == nameof(Transform.parentRef) || f.Name == nameof(Transform.Children))
                    {
                        continue;
                    }

                    // Only fields typed as a single Object are pointed at the copies, while Unity
                    // also redirects references inside serialized arrays and lists.
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object value && map.TryGetValue(value, out Object mapped))
                    {
                        f.SetValue(c, mapped);
                    }
                }
            }
        }

        internal void WakeTree()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(false))
            {
                if (!b.awoken)
                {
                    b.awoken = true;
                    Engine.Send(b, "Awake");
                    if (b.isActiveAndEnabled)
                    {
                        Engine.Send(b, "OnEnable");
                    }
                }
            }
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            result.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, result);
            }
        }

        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored and every ancestor is searched, so even the parameterless
        /// form returns components on inactive ancestors, which Unity's GetComponentInParent skips.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (Transform t = transform; t != null; t = t.parentRef)
            {
                result.AddRange(t.gameObject.components.OfType<T>());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Matches the exact name only, while Unity's GameObject.Find also accepts a
        /// slash-separated hierarchy path.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject => gameObjectRef;

        public Transform transform => gameObjectRef?.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken;
        internal bool started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                bool was = isActiveAndEnabled;
                _enabled = value;
                if (!was && isActiveAndEnabled)
                {
                    NotifyEnabled();
                }
                else if (was && !isActiveAndEnabled)
                {
                    Engine.Send(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal void NotifyEnabled()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.Send(this, "Awake");
            }

            Engine.Send(this, "OnEnable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time)
        {
            Engine.Schedule(Time.time + time, () =>
            {
                if (this)
                {
                    Engine.Send(this, methodName);
                }
            });
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Only the constructor runs here, while Unity also calls Awake and OnEnable on a new
        /// ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(System.Type type) => (ScriptableObject)System.Activator.CreateInstance(type, true);
    }
}
