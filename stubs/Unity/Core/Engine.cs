// Stand-in for the Unity player loop (the engine cannot be had here). Stand-in-only host API: Engine.Frame runs the world
// for one frame; the rest is the bookkeeping behind GameObject, MonoBehaviour and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        // Raised last in every frame (cameras render and canvases lay out here).
        public static event Action EndOfFrame;

        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_scripts = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object target, float due)> s_pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();
        static GameObject s_constructing;
        static long s_sequence;
        static bool s_endOfFramePassed = true;
        static float s_fixedAccumulator;

        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
            public int Order;
        }

        // Runs one frame: time advances, Start for new behaviours, FixedUpdate steps, Update, coroutines,
        // LateUpdate, end-of-frame coroutines, the destruction of objects Destroyed this frame, then the EndOfFrame event.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            s_endOfFramePassed = false;
            RunStarts();
            RunFixedSteps(Time.deltaTime);
            foreach (MonoBehaviour mb in s_scripts.ToArray())
                if (mb.m_started && mb.m_enabledCalled && !mb.m_destroyed) Call(mb, MessagesOf(mb.GetType()).Update);
            RunCoroutines(false);
            foreach (MonoBehaviour mb in s_scripts.ToArray())
                if (mb.m_started && mb.m_enabledCalled && !mb.m_destroyed) Call(mb, MessagesOf(mb.GetType()).LateUpdate);
            s_endOfFramePassed = true;
            // End-of-frame coroutines resume here, before the EndOfFrame event where cameras
            // render, whereas Unity resumes WaitForEndOfFrame only after all cameras and GUI have
            // rendered.
            RunCoroutines(true);
            RunDestroys();
            EndOfFrame?.Invoke();
        }

        internal static IEnumerable<GameObject> AllGameObjects() => s_objects.Where(g => !g.m_destroyed).ToArray();

        internal static GameObject ConstructingFor => s_constructing;

        internal static Component CreateComponent(GameObject owner, Type type)
        {
            GameObject previous = s_constructing;
            s_constructing = owner;
            try
            {
                var component = (Component)Activator.CreateInstance(type, true);
                component.m_gameObject = owner;
                return component;
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            finally
            {
                s_constructing = previous;
            }
        }

        internal static void RegisterGameObject(GameObject go)
        {
            if (go.m_registered) return;
            go.m_registered = true;
            s_objects.Add(go);
            foreach (Component c in go.m_components) RegisterComponent(c);
        }

        internal static void RegisterComponent(Component c)
        {
            if (c.m_registered) return;
            c.m_registered = true;
            if (c is not MonoBehaviour mb) return;
            mb.m_sequence = ++s_sequence;
            mb.m_order = MessagesOf(mb.GetType()).Order;
            int index = s_scripts.Count;
            while (index > 0 && s_scripts[index - 1].m_order > mb.m_order) index--;
            s_scripts.Insert(index, mb);
        }

        static Messages MessagesOf(Type type)
        {
            if (s_messages.TryGetValue(type, out Messages m)) return m;
            var order = (DefaultExecutionOrder)type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
            m = new Messages
            {
                Awake = FindMethod(type, "Awake", false),
                OnEnable = FindMethod(type, "OnEnable", false),
                Start = FindMethod(type, "Start", false),
                Update = FindMethod(type, "Update", false),
                LateUpdate = FindMethod(type, "LateUpdate", false),
                FixedUpdate = FindMethod(type, "FixedUpdate", false),
                OnDisable = FindMethod(type, "OnDisable", false),
                OnDestroy = FindMethod(type, "OnDestroy", false),
                Order = order?.order ?? 0,
            };
            s_messages[type] = m;
            return m;
        }

        // Like Unity's messages: any visibility, declared on the type or a base class below MonoBehaviour.
        internal static MethodInfo FindMethod(Type type, string name, bool allowParameter)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    int count = m.GetParameters().Length;
                    if (count == 0 || (allowParameter && count == 1)) return m;
                }
            }
            return null;
        }

        // Calls a message; an exception is logged and the loop goes on, as in Unity. A Start that returns IEnumerator runs as a coroutine.
        internal static void Call(Component target, MethodInfo method, object[] args = null)
        {
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, args);
                // The check is on the returned value, not the method name, so an Awake, OnEnable
                // or Update that returns IEnumerator also runs as a coroutine here, whereas Unity
                // reports an error for an Update coroutine.
                if (result is IEnumerator routine && target is MonoBehaviour mb && !mb.m_destroyed) StartCoroutine(mb, routine, method.Name);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
        }

        // Brings one behaviour's Awake/OnEnable/OnDisable state in line with its object's activity and its enabled flag.
        internal static void Sync(Component c)
        {
            if (c.m_destroyed || !c.m_registered || c is not MonoBehaviour mb) return;
            GameObject go = c.m_gameObject;
            bool active = go.activeInHierarchy;
            if (active && !mb.m_awoken)
            {
                mb.m_awoken = true;
                Call(mb, MessagesOf(mb.GetType()).Awake);
                if (mb.m_destroyed) return;
                active = go.activeInHierarchy;
            }
            bool wanted = active && mb.m_Enabled;
            if (wanted && !mb.m_enabledCalled)
            {
                mb.m_enabledCalled = true;
                Call(mb, MessagesOf(mb.GetType()).OnEnable);
            }
            else if (!wanted && mb.m_enabledCalled)
            {
                mb.m_enabledCalled = false;
                Call(mb, MessagesOf(mb.GetType()).OnDisable);
            }
            // Coroutines stop when the object is deactivated (not when only the behaviour is disabled), as in Unity.
            if (!mb.m_destroyed && !go.activeInHierarchy) StopCoroutines(mb, co => true);
        }

        internal static void SyncTree(GameObject root)
        {
            if (root is null || !root.m_registered || root.m_destroyed) return;
            foreach (GameObject go in root.Walk(true).ToArray())
                foreach (Component c in go.m_components.ToArray())
                    Sync(c);
        }

        static void RunStarts()
        {
            bool any = true;
            for (int pass = 0; any && pass < 8; pass++)
            {
                any = false;
                foreach (MonoBehaviour mb in s_scripts.ToArray())
                {
                    if (mb.m_started || !mb.m_enabledCalled || mb.m_destroyed) continue;
                    mb.m_started = true;
                    any = true;
                    Call(mb, MessagesOf(mb.GetType()).Start);
                }
            }
        }

        static void RunFixedSteps(float deltaTime)
        {
            s_fixedAccumulator += deltaTime;
            float step = Math.Max(Time.fixedDeltaTime, 0.0001f);
            int steps = 0, maxSteps = Math.Max(1, (int)Math.Ceiling(Time.maximumDeltaTime / step));
            while (s_fixedAccumulator >= step && steps < maxSteps)
            {
                s_fixedAccumulator -= step;
                steps++;
                Time.BeginFixedStep(step);
                try
                {
                    foreach (MonoBehaviour mb in s_scripts.ToArray())
                        if (mb.m_started && mb.m_enabledCalled && !mb.m_destroyed) Call(mb, MessagesOf(mb.GetType()).FixedUpdate);
                }
                finally
                {
                    Time.EndFixedStep();
                }
            }
            if (s_fixedAccumulator >= step) s_fixedAccumulator = 0f;
        }

        // ----- destruction -----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            float due = Time.time + Math.Max(0f, delay);
            for (int i = 0; i < s_pendingDestroy.Count; i++)
            {
                if (!ReferenceEquals(s_pendingDestroy[i].target, target)) continue;
                if (due < s_pendingDestroy[i].due) s_pendingDestroy[i] = (target, due);
                return;
            }
            s_pendingDestroy.Add((target, due));
        }

        static void RunDestroys()
        {
            var due = s_pendingDestroy.Where(p => p.due <= Time.time).ToList();
            s_pendingDestroy.RemoveAll(p => p.due <= Time.time);
            foreach ((Object target, float _) in due) DestroyNow(target);
        }

        internal static void DestroyNow(Object target)
        {
            if (target is null || target.m_destroyed) return;
            switch (target)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    target.m_destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroying) return;
            GameObject[] tree = go.Walk(true).ToArray();
            foreach (GameObject g in tree) g.m_destroying = true;
            foreach (GameObject g in tree)
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_enabledCalled)
                    {
                        mb.m_enabledCalled = false;
                        Call(mb, MessagesOf(mb.GetType()).OnDisable);
                    }
            foreach (GameObject g in tree)
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Call(mb, MessagesOf(mb.GetType()).OnDestroy);
            go.RawTransform.AttachRaw(null);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_components) Forget(c);
                g.m_destroyed = true;
                s_objects.Remove(g);
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.m_enabledCalled)
                {
                    mb.m_enabledCalled = false;
                    Call(mb, MessagesOf(mb.GetType()).OnDisable);
                }
                if (mb.m_awoken && !mb.m_destroyed) Call(mb, MessagesOf(mb.GetType()).OnDestroy);
            }
            c.m_gameObject?.m_components.Remove(c);
            Forget(c);
        }

        static void Forget(Component c)
        {
            c.m_destroyed = true;
            if (c is not MonoBehaviour mb) return;
            mb.m_enabledCalled = false;
            s_scripts.Remove(mb);
            StopCoroutines(mb, co => true);
        }

        // ----- coroutines -----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_destroyed || !owner.m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine, methodName);
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
                if (ReferenceEquals(co.m_owner, owner) && match(co)) Finish(co);
        }

        static void Finish(Coroutine co)
        {
            co.m_done = true;
            s_coroutines.Remove(co);
        }

        // Runs a coroutine until its next yield and notes what it waits for.
        static void Step(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_owner);
                    Finish(co);
                    return;
                }
                if (co.m_done) return;
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) Finish(co);
                    continue;
                }
                object yielded = top.Current;
                co.m_wait = Coroutine.Wait.NextFrame;
                co.m_resumeFrame = Time.frameCount + 1;
                switch (yielded)
                {
                    case WaitForSeconds seconds:
                        co.m_wait = Coroutine.Wait.Seconds;
                        co.m_resumeTime = Time.time + seconds.m_Seconds;
                        return;
                    case WaitForEndOfFrame:
                        co.m_wait = Coroutine.Wait.EndOfFrame;
                        co.m_resumeFrame = s_endOfFramePassed ? Time.frameCount + 1 : Time.frameCount;
                        return;
                    case Coroutine other:
                        if (other.m_done) continue;
                        co.m_wait = Coroutine.Wait.Other;
                        co.m_other = other;
                        return;
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    // Any other yielded value, null included, resumes after Update on the next
                    // frame, so a yield instruction not matched above waits one frame here,
                    // whatever Unity would wait for it.
                    default:
                        return;
                }
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.activeInHierarchy)
                {
                    Finish(co);
                    continue;
                }
                bool ready = co.m_wait switch
                {
                    Coroutine.Wait.EndOfFrame => endOfFrame && Time.frameCount >= co.m_resumeFrame,
                    Coroutine.Wait.NextFrame => !endOfFrame && Time.frameCount >= co.m_resumeFrame,
                    Coroutine.Wait.Seconds => !endOfFrame && Time.frameCount >= co.m_resumeFrame && Time.time >= co.m_resumeTime,
                    _ => !endOfFrame && co.m_other.m_done,
                };
                if (ready) Step(co);
            }
        }
    }
}
