// Stand-in for UnityEngine.Object: names, instance ids, Unity-null semantics, Instantiate (deep clone), Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Marks an engine bookkeeping field that Instantiate resets to its default instead of copying.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NotClonedAttribute : Attribute { }

    public class Object
    {
        private static int s_NextInstanceId;

        [NotCloned] internal int m_InstanceID;
        [NotCloned] internal bool m_Destroyed;
        [NotCloned] internal bool m_DestroyPending;
        [NotCloned] internal bool m_DontDestroyOnLoad;
        internal string m_Name = "";
        private HideFlags m_HideFlags;

        public Object()
        {
            m_InstanceID = ++s_NextInstanceId;
            Frames.RegisterObject(this);
        }

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string value) => m_Name = value ?? "";

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        /// <summary>Hook for stand-ins in this assembly: runs on every clone made by Instantiate, after its
        /// fields were copied and remapped and before Awake/OnEnable.</summary>
        internal virtual void AfterClone(Object original) { }

        public override string ToString() => $"{name} ({GetType().FullName})";

        // ---- Unity null -------------------------------------------------------------------------

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        public override bool Equals(object other)
        {
            if (other is Object o) return CompareBaseObjects(this, o);
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => m_InstanceID;

        // ---- Destroy ----------------------------------------------------------------------------

        /// <summary>Deferred to the end of the current frame (or of the next Frames.Step outside a frame).</summary>
        public static void Destroy(Object obj)
        {
            // This stub takes no delay argument, unlike Unity's Destroy(obj, t), which can
            // postpone the destruction by t seconds.
            if (ReferenceEquals(obj, null) || obj.m_Destroyed || obj.m_DestroyPending) return;
            if (obj is Transform)
            {
                Console.Error.WriteLine("Destroying the transform component is not allowed (" + obj.name + ").");
                return;
            }
            obj.m_DestroyPending = true;
            Frames.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            if (obj is Transform)
            {
                Console.Error.WriteLine("Destroying the transform component is not allowed (" + obj.name + ").");
                return;
            }
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchyNow(); break;
                case Component c: c.DestroyComponentNow(); break;
                default:
                    if (obj is ScriptableObject)
                    {
                        Lifecycle.Send(obj, "OnDisable");
                        Lifecycle.Send(obj, "OnDestroy");
                    }
                    obj.m_Destroyed = true;
                    break;
            }
        }

        /// <summary>Marker only: nothing here unloads scenes.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // Only the flag is set. There is no check that the target is a root GameObject or a
            // component on one, while Unity logs a warning for any other target.
            if (!ReferenceEquals(target, null)) target.m_DontDestroyOnLoad = true;
        }

        // ---- Find -------------------------------------------------------------------------------

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Frames.LiveObjects(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }

        // ---- Instantiate ------------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object
            => (T)CloneObject(original, null, true, false, default, default);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, true, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays,
            bool setPose, Vector3 position, Quaternion rotation)
        {
            if (ReferenceEquals(original, null) || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");

            if (original is GameObject go)
                return CloneHierarchy(go, parent, worldPositionStays, setPose, position, rotation, out _);
            if (original is Component comp)
            {
                CloneHierarchy(comp.gameObject, parent, worldPositionStays, setPose, position, rotation, out var map);
                return map[comp];
            }

            // An asset (ScriptableObject, Mesh, Material, ...): a field copy with its own identity.
            var clone = original.CloneShallow();
            CloneFields.ResetEngineFields(clone);
            CloneFields.Fix(clone, new Dictionary<Object, Object>(RefComparer.Instance));
            clone.InitCloneIdentity();
            clone.m_Name = original.m_Name + "(Clone)";
            clone.AfterClone(original);
            if (clone is ScriptableObject)
            {
                Lifecycle.Send(clone, "Awake");
                Lifecycle.Send(clone, "OnEnable");
            }
            return clone;
        }

        /// <summary>
        /// MemberwiseClone copies every field, including private and non-serialized ones, and runs
        /// no constructor or field initializer. Unity's Instantiate copies through serialization
        /// instead, so fields it does not serialize keep the values from their initializers.
        /// </summary>
        internal Object CloneShallow() => (Object)MemberwiseClone();

        internal void InitCloneIdentity()
        {
            m_InstanceID = ++s_NextInstanceId;
            Frames.RegisterObject(this);
        }

        private static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldPositionStays,
            bool setPose, Vector3 position, Quaternion rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(RefComparer.Instance);
            var srcObjects = new List<GameObject>();
            src.CollectHierarchy(srcObjects, true);

            // Objects and their components (shallow copies first, so every reference can be remapped).
            var cloneObjects = new List<GameObject>(srcObjects.Count);
            var cloneComponents = new List<KeyValuePair<Component, Component>>();
            foreach (var s in srcObjects)
            {
                var c = new GameObject(s.m_Name, s.m_ActiveSelf, s.layer, s.tag, s.hideFlags);
                map[s] = c;
                cloneObjects.Add(c);
                foreach (var sc in s.m_Components)
                {
                    if (sc.m_Destroyed) continue;
                    var cc = (Component)sc.CloneShallow();
                    CloneFields.ResetEngineFields(cc);
                    cc.m_GameObject = c;
                    if (cc is Transform t)
                    {
                        t.m_Children = new List<Transform>();
                        c.m_Transform = t;
                    }
                    c.m_Components.Add(cc);
                    map[sc] = cc;
                    cloneComponents.Add(new KeyValuePair<Component, Component>(sc, cc));
                }
            }

            // Structure: children in the same order as the original (depth-first order preserves it).
            for (int i = 1; i < srcObjects.Count; i++)
            {
                var st = srcObjects[i].transform;
                var ct = (Transform)map[st];
                var cp = (Transform)map[st.m_Parent];
                ct.m_Parent = cp;
                cp.m_Children.Add(ct);
            }

            // Field copy with references into the hierarchy remapped.
            foreach (var pair in cloneComponents)
                CloneFields.Fix(pair.Value, map);
            foreach (var pair in cloneComponents)
                pair.Value.InitCloneIdentity();

            var root = (GameObject)map[src];
            root.m_Name = src.m_Name + "(Clone)";
            var srcT = src.transform;
            var rootT = root.transform;
            if (ReferenceEquals(parent, null) || parent.m_Destroyed)
            {
                rootT.m_LocalPosition = srcT.position;
                rootT.m_LocalRotation = srcT.rotation;
            }
            else if (worldPositionStays)
            {
                Vector3 wp = srcT.position;
                Quaternion wr = srcT.rotation;
                Vector3 ws = srcT.lossyScale;
                rootT.AttachTo(parent);
                rootT.position = wp;
                rootT.rotation = wr;
                rootT.SetWorldScaleApprox(ws);
            }
            else
            {
                rootT.AttachTo(parent);
            }
            if (setPose)
            {
                rootT.position = position;
                rootT.rotation = rotation;
            }

            foreach (var pair in cloneComponents)
            {
                Frames.RegisterComponent(pair.Value);
                pair.Value.AfterClone(pair.Key);
            }
            // Awake / OnEnable once everything is copied, remapped and placed.
            foreach (var c in cloneObjects)
                c.RefreshComponents();
            return root;
        }

        internal sealed class RefComparer : IEqualityComparer<Object>
        {
            public static readonly RefComparer Instance = new RefComparer();
            public bool Equals(Object x, Object y) => ReferenceEquals(x, y);
            public int GetHashCode(Object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>The field walk behind Instantiate: resets engine bookkeeping, gives arrays/lists/dictionaries
    /// their own copies, and remaps references to objects of the cloned hierarchy.</summary>
    internal static class CloneFields
    {
        private sealed class TypeInfo
        {
            public FieldInfo[] Reset;
            public FieldInfo[] Remap;
        }

        private static readonly Dictionary<Type, TypeInfo> s_Types = new Dictionary<Type, TypeInfo>();
        private static readonly Dictionary<Type, bool> s_HasRefs = new Dictionary<Type, bool>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static TypeInfo Info(Type type)
        {
            if (s_Types.TryGetValue(type, out var info)) return info;
            var reset = new List<FieldInfo>();
            var remap = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(Flags))
                {
                    if (f.IsDefined(typeof(NotClonedAttribute), false)) reset.Add(f);
                    else if (NeedsRemap(f.FieldType)) remap.Add(f);
                }
            }
            info = new TypeInfo { Reset = reset.ToArray(), Remap = remap.ToArray() };
            s_Types[type] = info;
            return info;
        }

        /// <summary>True when a value of this type can hold (or be) an object reference.</summary>
        private static bool NeedsRemap(Type type)
        {
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum || type.IsPointer) return false;
            if (!type.IsValueType) return true;
            if (s_HasRefs.TryGetValue(type, out var has)) return has;
            s_HasRefs[type] = false; // guards recursion
            has = false;
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (NeedsRemap(f.FieldType)) { has = true; break; }
            s_HasRefs[type] = has;
            return has;
        }

        internal static void ResetEngineFields(object target)
        {
            foreach (var f in Info(target.GetType()).Reset)
                f.SetValue(target, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }

        /// <summary>Copies-on-write every array/List/Dictionary field and remaps references through map
        /// (engine fields must have been reset first).</summary>
        internal static void Fix(object target, Dictionary<Object, Object> map)
        {
            foreach (var f in Info(target.GetType()).Remap)
            {
                var v = f.GetValue(target);
                if (v == null) continue;
                var nv = Remap(v, map);
                if (!ReferenceEquals(nv, v) || f.FieldType.IsValueType) f.SetValue(target, nv);
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (v is Array arr)
            {
                if (arr.Rank != 1) return arr;
                if (!NeedsRemap(type.GetElementType())) return arr.Clone();
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType)
            {
                var def = type.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var src = (IList)v;
                    var copy = (IList)Activator.CreateInstance(type, src.Count);
                    foreach (var e in src) copy.Add(Remap(e, map));
                    return copy;
                }
                // The copy keeps the original's comparer. Unity does not serialize Dictionary
                // fields, so there the clone's dictionary comes only from its field initializer.
                if (def == typeof(Dictionary<,>))
                {
                    var src = (IDictionary)v;
                    var comparer = type.GetProperty("Comparer").GetValue(v);
                    var copy = (IDictionary)Activator.CreateInstance(type, comparer);
                    foreach (DictionaryEntry e in src) copy[Remap(e.Key, map)] = Remap(e.Value, map);
                    return copy;
                }
            }
            if (type.IsValueType && NeedsRemap(type))
            {
                // v is already a boxed copy: fix its fields in place.
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!NeedsRemap(f.FieldType)) continue;
                    var fv = f.GetValue(v);
                    if (fv != null) f.SetValue(v, Remap(fv, map));
                }
                return v;
            }
            // Unity's Instantiate gives the clone its own copy of a Serializable plain class held
            // in a serialized field. In this stub, the original and the clone keep pointing at the
            // same instance.
            return v; // other references (plain classes, delegates) are shared
        }
    }
}
