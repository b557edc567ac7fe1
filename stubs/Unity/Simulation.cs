// Stand-in for the Unity engine's player loop. Time is simulated: Step advances game time and real
// time by one frame and runs that frame (Start, Update, coroutines, LateUpdate, end-of-frame destroys),
// so a test can run minutes of game time at once; the host example calls Step in real time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Simulation
    {
        public const float DefaultFrame = 1f / 60f;

        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<(Object obj, float at)> _destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt = DefaultFrame)
        {
            Time.Advance(dt);
            foreach (var b in Behaviours())
            {
                if (b.started || !b.awoken || !Runs(b)) continue;
                b.started = true;
                var r = Invoke(b, "Start", null);
                if (r is IEnumerator e && b is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            foreach (var b in Behaviours()) if (b.started && Runs(b)) Invoke(b, "Update", null);
            // A coroutine started in an Update of this frame is already in the list this pass
            // reads, so one that yields null resumes in the same frame. Unity resumes it on the
            // next frame.
            foreach (var b in Behaviours())
                foreach (var c in b.coroutines.ToList())
                    if (Runs(b) || !(b is Behaviour)) Tick(c);
            foreach (var b in Behaviours()) if (b.started && Runs(b)) Invoke(b, "LateUpdate", null);
            FlushDestroys();
        }

        /// <summary>Runs frames of dt seconds until the given game time has passed.</summary>
        public static void Run(float seconds, float dt = DefaultFrame)
        {
            for (float t = 0; t < seconds - 1e-5f; t += dt) Step(dt);
        }

        static bool Runs(Component c) => !c.destroyed && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy;

        static List<Component> Behaviours() =>
            _objects.ToList().Where(g => !g.destroyed).SelectMany(g => g.components.ToList()).Where(c => c is Behaviour && !c.destroyed).ToList();

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static IEnumerable<Object> LiveObjects(Type type, bool activeOnly)
        {
            foreach (var go in _objects.ToList())
            {
                if (go.destroyed || (activeOnly && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToList())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Invoke(c, "Awake", null);
            if (c is Behaviour b && b.enabled && !c.destroyed) Invoke(c, "OnEnable", null);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (active) { if (!c.awoken) Awaken(c); else if (c is Behaviour b && b.enabled) Invoke(c, "OnEnable", null); }
                else
                {
                    if (c.awoken && c is Behaviour b && b.enabled) Invoke(c, "OnDisable", null);
                    foreach (var co in c.coroutines.ToList()) StopCoroutine(c, co);
                }
            }
        }

        internal static void Send(Component c, string name, object arg)
        {
            var m = Find(c.GetType(), name, arg != null);
            if (m == null) return;
            try { m.Invoke(c, arg != null ? new[] { arg } : null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }

        static object Invoke(Component c, string name, object arg)
        {
            var m = Find(c.GetType(), name, false);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); return null; }
        }

        static MethodInfo Find(Type type, string name, bool oneArg)
        {
            var key = (type, name + (oneArg ? "/1" : ""));
            if (_messages.TryGetValue(key, out var found)) return found;
            for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == (oneArg ? 1 : 0) && !m.IsGenericMethodDefinition);
                if (found != null) break;
            }
            return _messages[key] = found;
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj, float delay = 0f)
        {
            if ((object)obj == null) return;
            _destroyQueue.Add((obj, Time.time + delay));
        }

        static void FlushDestroys()
        {
            var due = _destroyQueue.Where(d => d.at <= Time.time + 1e-6f).ToList();
            foreach (var d in due) { _destroyQueue.Remove(d); DestroyNow(d.obj); }
        }

        public static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyComponent(c);
                go.destroyed = true;
                go.transform.SetParent(null, true);
                _objects.Remove(go);
            }
            else if (obj is Component c)
            {
                // Unity refuses to destroy a Transform and logs an error, leaving the object in
                // place. This stub instead destroys the Transform's whole GameObject.
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            foreach (var co in c.coroutines.ToList()) StopCoroutine(c, co);
            if (c.awoken)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Invoke(c, "OnDisable", null);
                Invoke(c, "OnDestroy", null);
            }
            c.destroyed = true;
        }

        /// <summary>Destroys every object of the scenes that are not kept across loads (a scene load).</summary>
        internal static void DestroySceneObjects()
        {
            foreach (var go in _objects.ToList())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) DestroyNow(go);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(Component owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(owner, routine);
            owner.coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Component owner, Coroutine co)
        {
            if (co == null) return;
            co.Done = true;
            owner.coroutines.Remove(co);
        }

        static void Tick(Coroutine co)
        {
            if (co.Done) return;
            switch (co.Wait)
            {
                case WaitForSeconds w when Time.time < w.until: return;
                case WaitForSecondsRealtime w when Time.realtimeSinceStartup < w.until: return;
                case CustomYieldInstruction c when c.keepWaiting: return;
                case Coroutine other when !other.Done: return;
            }
            Advance(co);
        }

        static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(co); return; }
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { co.Stack.Push(nested); continue; }
                if (cur is WaitForSeconds w) w.until = Time.time + w.seconds;
                if (cur is WaitForSecondsRealtime r) r.until = Time.realtimeSinceStartup + r.seconds;
                co.Wait = cur;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.Done = true;
            co.Owner.coroutines.Remove(co);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Component Owner;
        internal readonly IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal bool Done;
        internal Coroutine(Component owner, IEnumerator routine) { Owner = owner; Root = routine; Stack.Push(routine); }
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// Nothing treats this yield specially here. A routine that yields it waits only for the next
    /// coroutine pass, which runs before a LateUpdate, whereas Unity resumes it at the end of the
    /// frame after rendering.
    /// </summary>
    public class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSecondsRealtime(float time) { seconds = time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        /// <summary>
        /// Unity resets timeSinceLevelLoad when a scene loads. In this stub it is always the total
        /// game time, so DestroySceneObjects leaves it unchanged.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }
}
