// Part of the engine stand-in: components, behaviours, scripts and script assets.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject owner;
        internal bool awoken;
        internal bool enableCalled;
        internal bool started;

        internal void AttachTo(GameObject go) => owner = go;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag => owner.tag;
        public override string name { get => owner?.name ?? base.name; set { if (owner is null) base.name = value; else owner.name = value; } }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);

        // Whether the component counts as enabled for OnEnable/Update.
        internal virtual bool IsEnabledFlag => true;
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                Engine.OnBehaviourEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal override bool IsEnabledFlag => enabledValue;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Only the enumerator form of StartCoroutine and the Coroutine form of StopCoroutine exist
        /// here, while Unity also accepts a method name, and an IEnumerator for stopping.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Coroutines.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.Coroutines.Stop(routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            return instance;
        }
    }
}
