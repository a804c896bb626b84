// Stand-in for the engine's object base (not the real engine code): identity, names, destroyed-equals-null, Instantiate, Destroy, object queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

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
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public partial class Object
    {
        private static int s_nextInstanceId;
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> s_live = new List<Object>();
        // Pending Destroy calls: the object and the time at which it goes.
        internal static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();

        [NonSerialized] private int m_InstanceID;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal bool m_dontDestroyOnLoad;
        private string m_name = "";

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            m_InstanceID = ++s_nextInstanceId;
            s_live.Add(this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            Object otherObject = other as Object;
            if (otherObject == null && other != null && !(other is Object))
            {
                return false;
            }
            return this == otherObject;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        // ---- destruction ----

        /// <summary>Destroys the object at the end of the current frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>
        /// Assets are destroyed here like any other object; Unity refuses to destroy an asset this
        /// way unless allowDestroyingAssets is passed.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.DestroyImmediateInternal();
            }
        }

        /// <summary>
        /// Only the given object's own flag is set here, with no check that it is a root; Unity
        /// applies this to the whole game object and its children, and warns when the object is not
        /// a root.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsNull(target))
            {
                target.m_dontDestroyOnLoad = true;
            }
        }

        /// <summary>Runs the destruction; components and game objects override it.</summary>
        internal virtual void DestroyImmediateInternal()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        /// <summary>Carries out the Destroy calls whose time has come (end of frame).</summary>
        internal static void ProcessPendingDestroys()
        {
            if (s_pendingDestroy.Count == 0)
            {
                return;
            }
            List<KeyValuePair<Object, float>> due = new List<KeyValuePair<Object, float>>();
            for (int i = s_pendingDestroy.Count - 1; i >= 0; i--)
            {
                if (s_pendingDestroy[i].Value <= Time.time)
                {
                    due.Insert(0, s_pendingDestroy[i]);
                    s_pendingDestroy.RemoveAt(i);
                }
            }
            foreach (KeyValuePair<Object, float> entry in due)
            {
                if (!IsNull(entry.Key))
                {
                    entry.Key.DestroyImmediateInternal();
                }
            }
        }

        // ---- queries ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // The sortMode argument is ignored here, so results always follow the order of s_live;
            // Unity sorts by instance ID only when asked and otherwise leaves the order open.
            List<T> result = new List<T>();
            foreach (Object o in s_live.ToArray())
            {
                if (o is T t && IsInScene(o, false))
                {
                    result.Add(t);
                }
            }
            return result.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsSortMode.None);
        }

        /// <summary>Live scene objects: game objects and components that are active (or any when includeInactive).</summary>
        internal static bool IsInScene(Object o, bool includeInactive)
        {
            if (o.m_destroyed)
            {
                return false;
            }
            if (o is GameObject go)
            {
                return includeInactive || go.activeInHierarchy;
            }
            if (o is Component c)
            {
                if (c.m_gameObject == null)
                {
                    return false;
                }
                if (includeInactive)
                {
                    return true;
                }
                return c.m_gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
            }
            return false;
        }

        // ---- instantiation ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)CloneObject(original, parent, worldPositionStays, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, false, new KeyValuePair<Vector3, Quaternion>(position, rotation));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, new KeyValuePair<Vector3, Quaternion>(position, rotation));
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, KeyValuePair<Vector3, Quaternion>? pose)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject sourceRoot = original as GameObject ?? (original as Component)?.m_gameObject;
            if (sourceRoot == null)
            {
                // An asset (texture, material, mesh ...): a field-by-field copy.
                Object copy = (Object)FormatterServices.GetUninitializedObject(original.GetType());
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.Register();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject cloneRoot = CloneHierarchy(sourceRoot, map);
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            cloneRoot.name = sourceRoot.name + "(Clone)";

            Transform cloneTransform = cloneRoot.transform;
            if (pose.HasValue)
            {
                cloneTransform.SetParent(parent, false);
                cloneTransform.position = pose.Value.Key;
                cloneTransform.rotation = pose.Value.Value;
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    cloneTransform.SetParent(parent, false);
                    cloneTransform.position = sourceRoot.transform.position;
                    cloneTransform.rotation = sourceRoot.transform.rotation;
                }
                else
                {
                    cloneTransform.SetParent(parent, false);
                }
            }

            // Awake / OnEnable on the new objects, as AddComponent does.
            cloneRoot.m_constructing = false;
            foreach (Object o in map.Values)
            {
                if (o is GameObject go)
                {
                    go.m_constructing = false;
                }
            }
            if (cloneRoot.activeInHierarchy)
            {
                cloneRoot.ActivateHierarchy();
            }
            return map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name, true);
            clone.m_constructing = true;
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.hideFlags = source.hideFlags;
            clone.m_activeSelf = source.m_activeSelf;
            map[source] = clone;
            foreach (Component component in source.m_components)
            {
                Component copy;
                if (component is Transform)
                {
                    if (component is RectTransform && !(clone.transform is RectTransform))
                    {
                        clone.ReplaceTransform(new RectTransform());
                    }
                    copy = clone.transform;
                }
                else
                {
                    copy = (Component)Activator.CreateInstance(component.GetType(), true);
                    copy.m_gameObject = clone;
                    clone.m_components.Add(copy);
                }
                map[component] = copy;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParentInternal(clone.transform);
            }
            return clone;
        }

        // Copies what the engine would serialize: every instance field not marked [NonSerialized].
        // References to objects inside the copied hierarchy point to their copies; arrays, lists and
        // [Serializable] classes are copied by value; anything else is shared.
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    // Unlike Unity, which copies only public or [SerializeField] fields of types
                    // it can serialize and leaves every other field at its default in the clone,
                    // every field here is copied, including private ones, dictionaries and
                    // delegates.
                    field.SetValue(target, CloneValue(field.GetValue(source), map, 0));
                }
            }
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || depth > 16)
            {
                return value;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate)
            {
                return value;
            }
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                if (array.Rank == 1)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(CloneValue(array.GetValue(i), map, depth + 1), i);
                    }
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(CloneValue(item, map, depth + 1));
                }
                return list;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    dictionary[entry.Key] = CloneValue(entry.Value, map, depth + 1);
                }
                return dictionary;
            }
            if (!type.IsValueType && type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : FormatterServices.GetUninitializedObject(type);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }
    }
}
