// Part of the engine stand-in: assets under Resources/<path>.json beside the program.
// A ScriptableObject asset is filled by JsonUtility; a field that references another asset holds
// that asset's Resources path, and a prefab reference gives a blank placeholder GameObject, which
// carries the tag and engine components its prefab's JSON names, where there is one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>(StringComparer.Ordinal);

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (Loaded.TryGetValue(path, out var cached) && cached != null && systemTypeInstance.IsInstanceOfType(cached)) return cached;
            var file = Path.Combine(Root, path + ".json");
            if (!File.Exists(file)) return null;
            var name = Path.GetFileName(path);
            Object asset;
            if (typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance)) asset = FromJsonAsset(systemTypeInstance, File.ReadAllText(file), name);
            else if (systemTypeInstance == typeof(GameObject) || systemTypeInstance == typeof(Object)) asset = Prefab(name, File.ReadAllText(file));
            else return null;
            Loaded[path] = asset;
            return asset;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.AllObjects().OfType<T>().Where(o => o != null).ToArray();


        internal static Object FromJsonAsset(Type type, string json, string name)
        {
            var asset = ScriptableObject.CreateInstance(type);
            JsonUtility.FromJsonOverwrite(json, asset);
            asset.name = name;
            return asset;
        }

        // The value of an object-reference field in an asset's JSON.
        internal static Object LoadReference(Type type, string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var name = Path.GetFileName(path);
            if (type == typeof(GameObject)) return Load(path, typeof(GameObject)) ?? Placeholder(name);
            if (typeof(Component).IsAssignableFrom(type))
            {
                var go = (GameObject)(Load(path, typeof(GameObject)) ?? Placeholder(name));
                return go.GetComponent(type) ?? (type.IsAbstract ? null : go.AddComponent(type));
            }
            var asset = Load(path, type);
            if (asset != null || type.IsAbstract || typeof(ScriptableObject).IsAssignableFrom(type)) return asset;
            // Missing art is a blank placeholder of the referenced kind.
            if (type == typeof(Material)) return new Material(Shader.Find("Standard")) { name = name };
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(1, 1) { name = name };
            if (type == typeof(Sprite)) return Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            var placeholder = (Object)Activator.CreateInstance(type, true);
            placeholder.name = name;
            return placeholder;
        }

        private static GameObject Placeholder(string name) => new GameObject(name) { isAsset = true, sceneData = null };

        // A prefab's JSON: { "tag": "MainCamera", "components": [ "UnityEngine.Camera" ] }, engine
        // components by full name.
        private static GameObject Prefab(string name, string json)
        {
            var data = JsonUtility.FromJson<PrefabData>(json);
            var prefab = Placeholder(name);
            if (!string.IsNullOrEmpty(data.tag)) prefab.tag = data.tag;
            foreach (var component in data.components ?? Array.Empty<string>()) prefab.AddComponent(typeof(Object).Assembly.GetType(component, true));
            return prefab;
        }

        [Serializable]
        private sealed class PrefabData
        {
            public string tag;
            public string[] components;
        }

        internal static void ResetStatics() => Loaded.Clear();
    }
}
