// Stand-in for UnityEngine.GameObject: component list, hierarchy-wide lookups, activation with lifecycle messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A GameObject owns its component list, and the public constructors put a Transform in it
    /// first. It links to other objects only through that Transform's parent and children.
    /// Component lookups skip destroyed entries, and the InChildren variants walk the subtree
    /// depth-first with the object itself first. SetActive and AddComponent update components
    /// through Lifecycle.Refresh. DestroyHierarchyNow marks the subtree as dying, refreshes it,
    /// sends OnDestroy, detaches it, and only then flags everything destroyed.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_Dying;
        private int m_Layer;
        private string m_Tag = "Untagged";

        public GameObject(string name)
        {
            m_Name = name ?? "";
            CreateTransform(typeof(Transform));
        }

        public GameObject(string name, params Type[] components)
        {
            m_Name = name ?? "";
            bool rect = false;
            if (components != null)
                foreach (var t in components)
                    if (t == typeof(RectTransform)) rect = true;
            CreateTransform(rect ? typeof(RectTransform) : typeof(Transform));
            if (components != null)
                foreach (var t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>Used by Instantiate: no components yet (the cloned ones are added by the caller).</summary>
        internal GameObject(string name, bool activeSelf, int layer, string tag, HideFlags hideFlags)
        {
            m_Name = name;
            m_ActiveSelf = activeSelf;
            m_Layer = layer;
            m_Tag = tag;
            this.hideFlags = hideFlags;
        }

        private void CreateTransform(Type type)
        {
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Add(t);
            Frames.RegisterComponent(t);
        }

        public Transform transform => m_Transform;

        public int layer
        {
            get => m_Layer;
            // Any int is stored here, while Unity accepts only layers 0 to 31 and logs an error
            // for any other value.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any string is stored here and null becomes "Untagged", while Unity throws for a tag
            // that is not defined in its tag manager.
            set => m_Tag = value ?? "Untagged";
        }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return m_Transform != null;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshHierarchy();
        }

        // ---- components -------------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType.FullName + " is not a concrete Component type.");
            if (m_Destroyed)
            {
                Console.Error.WriteLine("AddComponent on destroyed GameObject '" + m_Name + "'.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                    ReplaceTransformWithRect();
                return componentType.IsInstanceOfType(m_Transform) ? m_Transform : null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            Frames.RegisterComponent(c);
            Lifecycle.Refresh(c);
            return c;
        }

        /// <summary>Unity replaces the Transform by a RectTransform when one is added.</summary>
        private void ReplaceTransformWithRect()
        {
            var old = m_Transform;
            var rt = (RectTransform)Activator.CreateInstance(typeof(RectTransform), true);
            rt.m_GameObject = this;
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            rt.m_Children = old.m_Children;
            foreach (var child in rt.m_Children) child.m_Parent = rt;
            old.m_Children = new List<Transform>();
            old.m_Parent = null;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.m_Destroyed = true;
            Frames.RegisterComponent(rt);
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
            => GetComponentInChildren(typeof(T), includeInactive) is T t ? t : default;

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var objects = new List<GameObject>();
            CollectHierarchy(objects, includeInactive);
            foreach (var go in objects)
            {
                var c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (var c in GetComponentsInChildren(typeof(T), includeInactive)) list.Add((T)(object)c);
            return list.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var objects = new List<GameObject>();
            CollectHierarchy(objects, includeInactive);
            var list = new List<Component>();
            foreach (var go in objects)
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
            => GetComponentInParent(typeof(T), includeInactive) is T t ? t : default;

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                var go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        // ---- static lookup ----------------------------------------------------------------------

        /// <summary>An active GameObject by name, or by a path "a/b" (a leading '/' means a root).</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var o in Frames.LiveObjects(typeof(GameObject), false))
            {
                var go = (GameObject)o;
                var t = go.m_Transform;
                int i = parts.Length - 1;
                while (i >= 0 && t != null && t.m_GameObject.m_Name == parts[i]) { t = t.m_Parent; i--; }
                if (i < 0 && (!rooted || t == null)) return go;
            }
            return null;
        }

        // ---- engine internals -------------------------------------------------------------------

        /// <summary>Depth-first, self first; skips inactive objects (and their subtrees) unless includeInactive.</summary>
        internal void CollectHierarchy(List<GameObject> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            Collect(this, into, includeInactive);
        }

        private static void Collect(GameObject go, List<GameObject> into, bool includeInactive)
        {
            if (go.m_Destroyed) return;
            if (!includeInactive && !go.m_ActiveSelf) return;
            into.Add(go);
            foreach (var child in go.m_Transform.m_Children)
                Collect(child.m_GameObject, into, includeInactive);
        }

        /// <summary>Brings every component below (and on) this object in line with its active/enabled state.</summary>
        internal void RefreshHierarchy()
        {
            var objects = new List<GameObject>();
            CollectHierarchy(objects, true);
            foreach (var go in objects) go.RefreshComponents();
        }

        internal void RefreshComponents()
        {
            foreach (var c in m_Components.ToArray()) Lifecycle.Refresh(c);
        }

        internal void DestroyHierarchyNow()
        {
            if (m_Destroyed || m_Dying) return;
            var objects = new List<GameObject>();
            CollectHierarchy(objects, true);
            foreach (var go in objects) go.m_Dying = true;
            foreach (var go in objects)
                foreach (var c in go.m_Components.ToArray())
                    Lifecycle.Refresh(c); // OnDisable for the live ones, coroutines stopped
            foreach (var go in objects)
                foreach (var c in go.m_Components.ToArray())
                    if (c.m_Awoken && !c.m_Destroyed) Lifecycle.Send(c, "OnDestroy");
            m_Transform.DetachFromParent();
            foreach (var go in objects)
            {
                foreach (var c in go.m_Components) c.m_Destroyed = true;
                go.m_Destroyed = true;
            }
        }
    }
}
