// Part of the engine stand-in: the base object with "fake null" after destruction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Objects get fake null: a destroyed object compares equal to null, as in Unity. Each new
    /// object takes the next instance id and registers with Engine, which handles destruction,
    /// lookup and copying.
    /// </summary>
    public enum HideFlags { DontSave = 52 }

    public enum FindObjectsInactive { Include = 1 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        private static int nextId;
        internal readonly int instanceId;
        internal bool destroyed;
        private string objectName = "";

        public Object()
        {
            instanceId = ++nextId;
            Engine.Register(this);
        }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            var aliveA = IsAlive(a);
            var aliveB = IsAlive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Engine.MarkForDestroy(obj);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

        public static T FindAnyObjectByType<T>() where T : Object => Engine.FindObjects<T>(false).FirstOrDefault();
        public static T[] FindObjectsByType<T>() where T : Object => Engine.FindObjects<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            Engine.FindObjects<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original);
    }
}
