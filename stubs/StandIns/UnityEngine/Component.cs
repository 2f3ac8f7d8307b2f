// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour (coroutines) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Components reach their GameObject for name, tag, transform and lookups, and keep the name
    /// themselves only while detached. Behaviour.enabled and DestroyComponentNow both call
    /// Lifecycle.Refresh, which works from the component's lifecycle flags. MonoBehaviour records
    /// each coroutine and registers it with Frames before running its first step.
    /// ScriptableObject.CreateInstance sends Awake and then OnEnable before returning.
    /// </summary>
    public class Component : Object
    {
        [NotCloned] internal GameObject m_GameObject;
        // Lifecycle state: Awake ran, OnEnable ran (and no OnDisable since), Start ran, being destroyed.
        [NotCloned] internal bool m_Awoken;
        [NotCloned] internal bool m_Live;
        [NotCloned] internal bool m_Started;
        [NotCloned] internal bool m_Dying;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject != null ? m_GameObject.m_Transform : null;

        public string tag
        {
            get => m_GameObject != null ? m_GameObject.tag : null;
            set { if (m_GameObject != null) m_GameObject.tag = value; }
        }

        internal override string GetNameInternal() => m_GameObject != null ? m_GameObject.name : m_Name;

        internal override void SetNameInternal(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else m_Name = value ?? "";
        }

        /// <summary>Whether lifecycle messages treat this component as enabled (Behaviour.enabled; others always).</summary>
        internal virtual bool EnabledForMessages => true;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponentNow()
        {
            if (m_Destroyed || m_Dying) return;
            m_Dying = true;
            Lifecycle.Refresh(this); // OnDisable if live, coroutines stopped
            if (m_Awoken) Lifecycle.Send(this, "OnDestroy");
            m_GameObject?.m_Components.Remove(this);
            m_Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Lifecycle.Refresh(this);
            }
        }

        internal override bool EnabledForMessages => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        [NotCloned] internal List<Coroutine> m_Coroutines;

        /// <summary>Runs the routine's first step now; later steps in Frames.Step's coroutine pass.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_Destroyed || m_Dying || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            (m_Coroutines ??= new List<Coroutine>()).Add(co);
            Frames.RegisterCoroutine(co);
            co.Advance();
            return co;
        }

        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (var co in m_Coroutines.ToArray()) co.Stop();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Send(so, "Awake");
            Lifecycle.Send(so, "OnEnable");
            return so;
        }
    }
}
