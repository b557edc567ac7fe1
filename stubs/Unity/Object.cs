// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and transforms,
// as plain managed objects. Only what the plugin and the other stand-ins use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSaveInEditor = 4, DontSaveInBuild = 16, HideAndDontSave = 61 }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override string ToString() => name;

        static bool IsAlive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = IsAlive(a), lb = IsAlive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj) => Simulation.QueueDestroy(obj);
        public static void Destroy(Object obj, float t) => Simulation.QueueDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => Simulation.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object gets its root flagged here. Unity keeps only root objects across
            // loads and only logs a warning for a child.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        /// <summary>
        /// The rotation argument is ignored and only the position is set. Unity also applies the
        /// rotation to the copy's transform.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            var go = (copy as GameObject) ?? (copy as Component)?.gameObject;
            if (go != null) go.transform.position = position;
            return copy;
        }
        public static Object Instantiate(Object original)
        {
            if (original is GameObject go) return go.Clone(null);
            if (original is Component c) return c.gameObject.Clone(null).GetComponent(c.GetType());
            var clone = (Object)original.MemberwiseCloneObject();
            clone.name = original.name + "(Clone)";
            return clone;
        }
        internal object MemberwiseCloneObject()
        {
            var o = (Object)MemberwiseClone();
            typeof(Object).GetField("_id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(o, ++_nextId);
            return o;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => (T[])FindObjectsOfType(typeof(T));
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = Simulation.LiveObjects(type, activeOnly: true).ToList();
            var arr = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) arr.SetValue(found[i], i);
            return (Object[])arr;
        }
    }

    public class Resources
    {
        static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        /// <summary>Host side: makes an asset loadable by path.</summary>
        public static void Register(string path, Object asset) => _assets[path] = asset;
        public static Object Load(string path) => _assets.TryGetValue(path, out var a) ? a : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = Simulation.LiveObjects(typeof(T), activeOnly: false).Cast<T>().ToList();
            foreach (var a in _assets.Values)
            {
                if (a is T t && !list.Contains(t)) list.Add(t);
                if (a is GameObject go)
                    foreach (var c in go.GetComponentsInChildren<Component>(true))
                        if (c is T tc && !list.Contains(tc)) list.Add(tc);
            }
            return list.ToArray();
        }
    }
}
