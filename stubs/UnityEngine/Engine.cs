// Stand-in for Unity, written for this project: not Unity's code. The player loop: object
// registry, lifecycle calls, coroutines, end-of-frame destruction and scene switches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        internal static int frame;
        internal static bool Loading;

        internal static void Register(GameObject go) => objects.Add(go);

        internal static IEnumerable<T> FindAll<T>() =>
            objects.ToList().Where(g => !g.destroyed && g.activeInHierarchy)
                   .SelectMany(g => g.components.ToList()).Where(c => !c.destroyed).OfType<T>();

        static IEnumerable<GameObject> Hierarchy(GameObject go) =>
            new[] { go }.Concat(go.transform.children.ToList().SelectMany(c => Hierarchy(c.gameObject)));

        // ---- lifecycle ----
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        static void Call(MonoBehaviour mb, string name)
        {
            var m = Find(mb.GetType(), name);
            if (m == null) return;
            try
            {
                var result = m.Invoke(mb, null);
                if (result is IEnumerator e) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Driver.Write("Exception", ex.InnerException); }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            if (!mb.destroyed && mb.enabled && !mb.onEnableCalled && mb.gameObject.activeInHierarchy)
            {
                mb.onEnableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        internal static void Activated(GameObject go)
        {
            if (Loading) return;
            foreach (var g in Hierarchy(go).Where(g => g.activeInHierarchy).ToList())
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                    Wake(mb);
        }

        internal static void Deactivated(GameObject go)
        {
            foreach (var g in Hierarchy(go).ToList())
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                {
                    StopAllCoroutines(mb);
                    if (mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable"); }
                }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.awoken || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.onEnableCalled) { mb.onEnableCalled = true; Call(mb, "OnEnable"); }
            else if (!mb.enabled && mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable"); }
        }

        static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        static List<MonoBehaviour> Behaviours() => FindAll<MonoBehaviour>().ToList();

        // ---- destruction ----
        internal static void DestroyLater(Object obj)
        {
            if (obj != null && !destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivated(go);
                var all = Hierarchy(go).ToList();
                foreach (var g in all)
                    foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                        if (mb.awoken) Call(mb, "OnDestroy");
                foreach (var g in all)
                {
                    foreach (var c in g.components) c.destroyed = true;
                    g.destroyed = true;
                    objects.Remove(g);
                }
                go.transform.parentField?.children.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform is silently ignored here, whereas Unity refuses with a
                // logged error telling the caller to destroy the game object instead.
                if (c is Transform) return;
                if (c is MonoBehaviour mb)
                {
                    StopAllCoroutines(mb);
                    if (mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable"); }
                    if (mb.awoken) Call(mb, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            coroutines.Remove(c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.Where(c => c.owner == (object)owner).ToList()) StopCoroutine(c);
        }

        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                bool more;
                try { more = c.routine.MoveNext(); }
                catch (Exception ex) { Driver.Write("Exception", ex); more = false; }
                if (c.done) return;
                if (!more) { Finish(c); return; }

                object y = c.routine.Current;
                c.custom = null;
                c.resumeTime = float.NegativeInfinity;
                c.resumeFrame = frame + 1;
                switch (y)
                {
                    case Coroutine other:
                        if (other.done) continue;
                        Wait(c, other);
                        return;
                    case CustomYieldInstruction custom:
                        c.custom = custom;
                        return;
                    case IEnumerator nested:
                        var child = StartCoroutine(c.owner, nested);
                        if (child == null || child.done) continue;
                        Wait(c, child);
                        return;
                    case WaitForSeconds w:
                        c.resumeTime = Time.time + w.seconds;
                        return;
                    // Any other yielded value resumes on the next frame's coroutine pass, whereas
                    // Unity resumes WaitForEndOfFrame later in the same frame and
                    // WaitForFixedUpdate at the physics step.
                    default:
                        return;
                }
            }
        }

        static void Wait(Coroutine c, Coroutine on)
        {
            c.waitingOn = on;
            on.waiters.Add(c);
        }

        // A finished coroutine resumes those that waited on it; a stopped one does not.
        static void Finish(Coroutine c)
        {
            c.done = true;
            coroutines.Remove(c);
            foreach (var w in c.waiters.ToList())
                if (!w.done && w.waitingOn == c) { w.waitingOn = null; Step(w); }
        }

        static void RunCoroutines()
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.done || c.waitingOn != null || c.resumeFrame > frame) continue;
                if (c.custom != null && c.custom.keepWaiting) continue;
                if (Time.time < c.resumeTime) continue;
                Step(c);
            }
        }

        // ---- frame ----
        internal static void Frame()
        {
            // Each frame runs only Start, Update, coroutines and LateUpdate, with no physics step,
            // whereas Unity also calls FixedUpdate, OnGUI and its other per-frame callbacks.
            frame++;
            for (int pass = 0; pass < 10; pass++)
            {
                var pending = Behaviours().Where(mb => !mb.started && mb.awoken).ToList();
                if (pending.Count == 0) break;
                foreach (var mb in pending)
                    if (Live(mb) && !mb.started) { mb.started = true; Call(mb, "Start"); }
            }
            foreach (var mb in Behaviours()) if (Live(mb) && mb.started) Call(mb, "Update");
            RunCoroutines();
            foreach (var mb in Behaviours()) if (Live(mb) && mb.started) Call(mb, "LateUpdate");
            EndOfFrame();
        }

        internal static void EndOfFrame()
        {
            while (destroyQueue.Count > 0)
            {
                var obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
            SceneManagement.SceneManager.SwitchIfPending();
        }

        // A scene load (keepMarked) spares the roots marked DontDestroyOnLoad, with their coroutines.
        internal static void DestroyAll(bool keepMarked = false)
        {
            foreach (var go in objects.Where(g => g.transform.parent == null && !(keepMarked && g.keptOnLoad)).ToList()) DestroyNow(go);
            objects.RemoveAll(g => g.destroyed);
            coroutines.RemoveAll(c => c.owner.destroyed);
            destroyQueue.Clear();
        }

        internal static void ActivateAll(List<GameObject> roots)
        {
            foreach (var go in roots) if (!go.destroyed && go.activeInHierarchy) Activated(go);
        }
    }
}
