// Stand-in for the engine's scene objects (not the real engine code): GameObject, Component, Behaviour, with activation and component lookup.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_activeSelf = true;
        // True while Instantiate builds the copy: no Awake until it is complete.
        [NonSerialized] internal bool m_constructing;
        private Transform m_transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        internal GameObject(string name, bool forClone) : this(name)
        {
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        /// <summary>
        /// Any int is accepted here. Unity allows only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string can be set as a tag here. Unity reports an error when the tag is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                // A destroyed object reads as inactive here, and SetActive on it does nothing. In
                // Unity, using a destroyed object's properties or methods throws
                // MissingReferenceException.
                if (m_destroyed || !m_activeSelf)
                {
                    return false;
                }
                Transform parent = m_transform.m_parent;
                return parent == null || parent.m_gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// An undefined tag simply compares unequal here, whereas Unity reports an error for a tag
        /// that is not defined.
        /// </summary>
        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool isActive = activeInHierarchy;
            if (!wasActive && isActive)
            {
                ActivateHierarchy();
            }
            else if (wasActive && !isActive)
            {
                DeactivateHierarchy();
            }
        }

        /// <summary>Awake (once) and OnEnable for this object and its active children, which have just become active.</summary>
        internal void ActivateHierarchy()
        {
            if (m_constructing)
            {
                return;
            }
            foreach (Component component in m_components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.m_destroyed && activeInHierarchy)
                {
                    behaviour.AwakeAndEnable();
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child.m_gameObject.m_activeSelf && activeInHierarchy)
                {
                    child.m_gameObject.ActivateHierarchy();
                }
            }
        }

        /// <summary>OnDisable for this object and its children, which have just become inactive.</summary>
        internal void DeactivateHierarchy()
        {
            foreach (Component component in m_components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    behaviour.StopAllCoroutines();
                    behaviour.Disable();
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child.m_gameObject.m_activeSelf)
                {
                    child.m_gameObject.DeactivateHierarchy();
                }
            }
        }

        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = m_transform;
            replacement.m_gameObject = this;
            replacement.m_localPosition = old.m_localPosition;
            replacement.m_localRotation = old.m_localRotation;
            replacement.m_localScale = old.m_localScale;
            replacement.m_parent = old.m_parent;
            if (old.m_parent != null)
            {
                int index = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[index] = replacement;
            }
            foreach (Transform child in old.m_children)
            {
                child.m_parent = replacement;
                replacement.m_children.Add(child);
            }
            old.m_children.Clear();
            m_components[m_components.IndexOf(old)] = replacement;
            m_transform = replacement;
            old.MarkDestroyed();
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
                {
                    ReplaceTransform(new RectTransform());
                    return m_transform;
                }
                return null;
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy && !m_constructing)
            {
                behaviour.AwakeAndEnable();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (!component.m_destroyed && component is T match)
                {
                    return match;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
            {
                if (!component.m_destroyed && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            CollectOwn(result);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(result, includeInactive);
            return result.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform current = m_transform; current != null; current = current.m_parent)
            {
                GameObject go = current.m_gameObject;
                if (includeInactive || go.activeInHierarchy)
                {
                    T found = go.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default(T);
        }

        private void CollectOwn<T>(List<T> result)
        {
            foreach (Component component in m_components)
            {
                if (!component.m_destroyed && component is T match)
                {
                    result.Add(match);
                }
            }
        }

        private void CollectInChildren<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            CollectOwn(result);
            foreach (Transform child in m_transform.m_children)
            {
                child.m_gameObject.CollectInChildren(result, includeInactive);
            }
        }

        internal override void DestroyImmediateInternal()
        {
            if (m_destroyed)
            {
                return;
            }
            if (activeInHierarchy)
            {
                DeactivateHierarchy();
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.DestroyImmediateInternal();
            }
            foreach (Component component in m_components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    behaviour.CallDestroyMessage();
                }
            }
            m_transform.DetachFromParent();
            foreach (Component component in m_components)
            {
                component.MarkDestroyed();
            }
            MarkDestroyed();
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject != null ? m_gameObject.transform : null; }
        }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public string tag
        {
            get { return m_gameObject.tag; }
            set { m_gameObject.tag = value; }
        }

        public bool CompareTag(string tag)
        {
            return m_gameObject.CompareTag(tag);
        }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_gameObject.GetComponentInParent<T>(includeInactive); }

        internal override void DestroyImmediateInternal()
        {
            // Destroying a Transform is silently ignored in this stub. Unity also refuses it, but
            // logs an error saying that destroying the transform component is not permitted.
            if (m_destroyed || this is Transform)
            {
                return;
            }
            if (this is MonoBehaviour behaviour)
            {
                behaviour.StopAllCoroutines();
                behaviour.Disable();
                behaviour.CallDestroyMessage();
            }
            if (m_gameObject != null)
            {
                m_gameObject.m_components.Remove(this);
            }
            MarkDestroyed();
        }
    }

    public partial class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (this is MonoBehaviour behaviour && m_gameObject != null && m_gameObject.activeInHierarchy && behaviour.m_awoken)
                {
                    if (value)
                    {
                        behaviour.Enable();
                    }
                    else
                    {
                        behaviour.Disable();
                    }
                }
            }
        }

    }
}
