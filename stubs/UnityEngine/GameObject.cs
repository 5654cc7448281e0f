// Part of the engine stand-in: game objects, their components and activation.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>
        /// Only Unity's built-in tags are defined, so a tag added in the project's tag settings
        /// throws here, while Unity accepts it.
        /// </summary>
        internal static readonly HashSet<string> DefinedTags = new HashSet<string>
            { "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController" };

        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        private Transform transformComponent;
        private bool active = true;
        private string tagValue = "Untagged";

        // A prefab asset: outside every scene, never active in the hierarchy.
        internal bool isAsset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneData = Engine.ActiveScene;
            var rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transformComponent = rect ? new RectTransform() : new Transform();
            transformComponent.AttachTo(this);
            this.components.Add(transformComponent);
            if (components == null) return;
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform => transformComponent;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => !isAsset && active && (transformComponent.parent is null || transformComponent.parent.gameObject.activeInHierarchy);

        public Scene scene => Root().isAsset ? default : new Scene(Root().sceneData);

        public string tag
        {
            get => tagValue;
            set
            {
                if (!DefinedTags.Contains(value)) throw new UnityException("Tag: " + value + " is not defined.");
                tagValue = value;
            }
        }

        public bool CompareTag(string tag) => tagValue == tag;

        internal GameObject Root()
        {
            var t = transformComponent;
            while (t.parent is not null) t = t.parent;
            return t.gameObject;
        }

        public void SetActive(bool value)
        {
            if (destroyed || active == value) return;
            var wasActive = activeInHierarchy;
            active = value;
            Engine.OnHierarchyActiveChanged(this, wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var go in Engine.Subtree(this, includeInactive))
            {
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Engine.Subtree(this, includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transformComponent; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            if (name != null && name.Contains('/'))
            {
                var parts = name.Trim('/').Split('/');
                var root = Engine.FindObjects<GameObject>(false).FirstOrDefault(g => g.transform.parent is null && g.name == parts[0]);
                var t = root?.transform;
                for (var i = 1; i < parts.Length && t is not null; i++) t = t.Find(parts[i]);
                return t is not null && t.gameObject.activeInHierarchy ? t.gameObject : null;
            }
            return Engine.FindObjects<GameObject>(false).FirstOrDefault(g => g.name == name);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            if (!DefinedTags.Contains(tag)) throw new UnityException("Tag: " + tag + " is not defined.");
            return Engine.FindObjects<GameObject>(false).FirstOrDefault(g => g.tagValue == tag);
        }

        internal void ReplaceTransform(Transform replacement)
        {
            var index = components.IndexOf(transformComponent);
            components[index] = replacement;
            transformComponent = replacement;
        }
    }
}
