// Part of the engine stand-in: the object registry, script messages, activation, destruction and scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        private static int nextHandle;
        public readonly string name;
        public readonly int handle = ++nextHandle;
        public bool loaded;

        public SceneData(string name) { this.name = name; }
    }

    // The script messages of one component type, found by reflection (they are usually private).
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> Cache = new Dictionary<Type, Messages>();

        public MethodInfo Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDestroy;
        public int Order;

        public static Messages For(Type type)
        {
            if (Cache.TryGetValue(type, out var m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), OnDisable = Find(type, "OnDisable"),
                Start = Find(type, "Start"), Update = Find(type, "Update"), FixedUpdate = Find(type, "FixedUpdate"),
                LateUpdate = Find(type, "LateUpdate"), OnGUI = Find(type, "OnGUI"), OnDestroy = Find(type, "OnDestroy"),
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            Cache[type] = m;
            return m;
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (!typeof(MonoBehaviour).IsAssignableFrom(type)) return null;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    internal static class Engine
    {
        private static readonly SortedDictionary<int, Object> Objects = new SortedDictionary<int, Object>();
        // Kept in execution order (then creation order), so the frame passes need not sort.
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static SceneData activeScene;
        private static SceneData persistentScene;
        private static int suspendActivation;
        internal static string pendingSceneLoad;
        internal static readonly CoroutineRunner Coroutines = new CoroutineRunner();
        internal static event Action Resetting;

        internal static SceneData ActiveScene
        {
            get
            {
                if (activeScene == null) activeScene = new SceneData(EngineHost.SceneName) { loaded = true };
                return activeScene;
            }
            set => activeScene = value;
        }

        internal static SceneData PersistentScene => persistentScene ??= new SceneData("DontDestroyOnLoad") { loaded = true };

        internal static void Register(Object o)
        {
            Objects[o.instanceId] = o;
            if (o is MonoBehaviour mb)
            {
                var order = Messages.For(mb.GetType()).Order;
                Behaviours.Insert(Behaviours.FindLastIndex(b => Messages.For(b.GetType()).Order <= order) + 1, mb);
            }
        }

        private static void Unregister(Object o)
        {
            o.destroyed = true;
            Objects.Remove(o.instanceId);
            if (o is MonoBehaviour mb)
            {
                Behaviours.Remove(mb);
                Coroutines.StopAll(mb);
            }
        }

        internal static IEnumerable<Object> AllObjects() => Objects.Values.ToArray();

        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            foreach (var o in Objects.Values.ToArray())
            {
                if (o.destroyed || o is not T t) continue;
                if (o is GameObject g && (g.Root().isAsset || (!includeInactive && !g.activeInHierarchy))) continue;
                if (o is Component c && (c.gameObject is null || c.gameObject.Root().isAsset || (!includeInactive && !c.gameObject.activeInHierarchy))) continue;
                yield return t;
            }
        }

        internal static IEnumerable<GameObject> Subtree(GameObject root, bool includeInactive)
        {
            if (root.destroyed || (!includeInactive && !root.activeInHierarchy)) yield break;
            yield return root;
            foreach (var child in root.transform.children.ToArray())
            {
                foreach (var g in Subtree(child.gameObject, includeInactive)) yield return g;
            }
        }

        internal static void Call(Component c, MethodInfo method)
        {
            if (method == null || c.destroyed) return;
            try
            {
                method.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // ---- components and activation ----

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.destroyed || type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent failed for type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && go.transform is not RectTransform)
                {
                    var old = go.transform;
                    var rect = new RectTransform();
                    rect.AttachTo(go);
                    rect.TakeHierarchyOf(old);
                    go.ReplaceTransform(rect);
                    Unregister(old);
                    rect.awoken = true;
                    return rect;
                }
                return type.IsInstanceOfType(go.transform) ? go.transform : null;
            }
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && go.GetComponent(t) != null)
                {
                    Debug.LogWarning("Can't add component '" + type.Name + "' to " + go.name + " because such a component is already added to the game object!");
                    return null;
                }
            }
            foreach (var require in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (var r in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (r != null && go.GetComponent(r) == null) AddComponent(go, r);
                }
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component.AttachTo(go);
            go.components.Add(component);
            if (suspendActivation == 0 && go.activeInHierarchy) Awaken(component);
            return component;
        }

        private static void Awaken(Component c)
        {
            var m = Messages.For(c.GetType());
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, m.Awake);
            }
            if (!c.destroyed && !c.enableCalled && c.IsEnabledFlag && c.gameObject.activeInHierarchy)
            {
                c.enableCalled = true;
                Call(c, m.OnEnable);
            }
        }

        private static void Disable(Component c)
        {
            if (!c.enableCalled) return;
            c.enableCalled = false;
            Call(c, Messages.For(c.GetType()).OnDisable);
        }

        internal static void OnHierarchyActiveChanged(GameObject go, bool wasActive)
        {
            if (suspendActivation > 0 || go.activeInHierarchy == wasActive) return;
            if (go.activeInHierarchy)
            {
                foreach (var g in Subtree(go, false).ToArray())
                {
                    foreach (var c in g.components.ToArray())
                    {
                        if (g.activeInHierarchy) Awaken(c);
                    }
                }
            }
            else
            {
                foreach (var g in Subtree(go, true).ToArray())
                {
                    foreach (var c in g.components.ToArray())
                    {
                        Disable(c);
                        if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    }
                }
            }
        }

        internal static void OnBehaviourEnabledChanged(Behaviour b)
        {
            if (b.destroyed || b.gameObject is null || !b.gameObject.activeInHierarchy || suspendActivation > 0) return;
            if (b.enabled) Awaken(b);
            else Disable(b);
        }

        // ---- destruction ----

        internal static void MarkForDestroy(Object obj)
        {
            if (Object.IsAlive(obj) && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        internal static void ProcessPendingDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    var all = Subtree(go, true).ToArray();
                    foreach (var g in all)
                        foreach (var c in g.components.ToArray()) Disable(c);
                    foreach (var g in all)
                    {
                        foreach (var c in g.components.ToArray())
                        {
                            if (c.awoken) Call(c, Messages.For(c.GetType()).OnDestroy);
                        }
                    }
                    go.transform.parent?.children.Remove(go.transform);
                    foreach (var g in all)
                    {
                        foreach (var c in g.components) Unregister(c);
                        Unregister(g);
                    }
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    Disable(c);
                    if (c.awoken) Call(c, Messages.For(c.GetType()).OnDestroy);
                    c.gameObject.components.Remove(c);
                    Unregister(c);
                    break;
                default:
                    Unregister(obj);
                    break;
            }
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Object.IsAlive(go)) return;
            // Given a child, this moves its whole root hierarchy, whereas Unity's
            // DontDestroyOnLoad only works on root objects and logs a warning for others.
            go.Root().sceneData = PersistentScene;
        }

        // ---- instantiation ----

        internal static Object Instantiate(Object original)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return CloneTree(g);
            if (original is Component c)
            {
                var clone = CloneTree(c.gameObject);
                return clone.components[c.gameObject.components.IndexOf(c)];
            }
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneTree(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root;
            suspendActivation++;
            try
            {
                root = CloneObject(original, map);
                root.name = original.name + "(Clone)";
                foreach (var pair in map.ToArray())
                {
                    if (pair.Key is Component from) CopyFields(from, pair.Value, map);
                }
            }
            finally
            {
                suspendActivation--;
            }
            OnHierarchyActiveChanged(root, false);
            return root;
        }

        private static GameObject CloneObject(GameObject original, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(original.name) { layer = original.layer, tag = original.tag };
            map[original] = clone;
            if (original.transform is RectTransform rect)
            {
                AddComponent(clone, typeof(RectTransform));
                ((RectTransform)clone.transform).CopyRectFrom(rect);
            }
            clone.transform.CopyFrom(original.transform);
            map[original.transform] = clone.transform;
            foreach (var c in original.components)
            {
                if (c is Transform) continue;
                var existing = clone.components.FirstOrDefault(x => x.GetType() == c.GetType() && !map.ContainsValue(x));
                var copy = existing ?? AddComponent(clone, c.GetType());
                if (copy != null) map[c] = copy;
            }
            foreach (Transform child in original.transform)
            {
                var childClone = CloneObject(child.gameObject, map);
                childClone.transform.SetParent(clone.transform, false);
                childClone.transform.CopyFrom(child);
            }
            if (!original.activeSelf) clone.SetActive(false);
            return clone;
        }

        // Script fields follow the engine's serialization rule; the stand-in's own components copy all their state.
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb && to is Behaviour tb) tb.enabled = fb.enabled;
            var standIn = from.GetType().Assembly == typeof(Object).Assembly;
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!standIn && ((f.Attributes & System.Reflection.FieldAttributes.NotSerialized) != 0 || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
                    if (f.IsInitOnly && !standIn) continue;
                    var value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) value = mapped;
                    // Values are assigned as they are, so a list or array field ends up shared by
                    // original and clone, whereas Unity's serialization gives the clone its own
                    // copy; public fields of types Unity doesn't serialize, such as dictionaries,
                    // are copied here too.
                    f.SetValue(to, value);
                }
            }
        }

        // ---- scenes ----

        internal static void LoadPendingScene()
        {
            if (pendingSceneLoad == null) return;
            var name = pendingSceneLoad;
            pendingSceneLoad = null;
            var old = ActiveScene;
            foreach (var g in Objects.Values.OfType<GameObject>().ToArray())
            {
                if (!g.destroyed && g.transform.parent is null && g.sceneData == old) DestroyNow(g);
            }
            old.loaded = false;
            SceneManager.RaiseSceneUnloaded(new Scene(old));
            var scene = new SceneData(name) { loaded = true };
            ActiveScene = scene;
            SceneManager.RaiseSceneLoaded(new Scene(scene), LoadSceneMode.Single);
        }

        // ---- frame passes ----

        private static List<MonoBehaviour> With(Func<Messages, MethodInfo> pick) =>
            Behaviours.Where(b => pick(Messages.For(b.GetType())) != null).ToList();

        internal static void RunStart()
        {
            foreach (var b in Behaviours.ToArray())
            {
                if (b.started || !b.awoken || !b.isActiveAndEnabled) continue;
                b.started = true;
                // Call discards the return value, so a Start written as an IEnumerator never runs
                // its body here, whereas Unity runs such a Start as a coroutine.
                Call(b, Messages.For(b.GetType()).Start);
            }
        }

        internal static void RunMessage(Func<Messages, MethodInfo> pick)
        {
            foreach (var b in With(pick))
            {
                if (b.started && b.isActiveAndEnabled) Call(b, pick(Messages.For(b.GetType())));
            }
        }

        internal static void RunOnGUI()
        {
            foreach (var b in With(m => m.OnGUI))
            {
                if (b.isActiveAndEnabled) Call(b, Messages.For(b.GetType()).OnGUI);
            }
        }

        internal static void Reset()
        {
            foreach (var g in Objects.Values.OfType<GameObject>().ToArray())
            {
                if (!g.destroyed && g.transform.parent is null) DestroyNow(g);
            }
            foreach (var o in Objects.Values.ToArray()) o.destroyed = true;
            Objects.Clear();
            Behaviours.Clear();
            PendingDestroy.Clear();
            Coroutines.Clear();
            activeScene = null;
            persistentScene = null;
            pendingSceneLoad = null;
            suspendActivation = 0;
            Resetting?.Invoke();
        }
    }
}
