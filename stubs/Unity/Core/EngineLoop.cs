// Stand-in only (engine): the frame loop that plays the engine's part - Start, FixedUpdate, Update, Invoke, coroutines,
// LateUpdate, the player loop's added systems, deferred Destroy - and advances Time. Called by the host example and tests, never by the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static bool InFrame;
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        internal static readonly List<Object> s_PendingDestroys = new List<Object>();
        internal static readonly List<KeyValuePair<Object, float>> s_TimedDestroys = new List<KeyValuePair<Object, float>>();

        internal sealed class InvokeEntry
        {
            public readonly MonoBehaviour Owner;
            public readonly string Method;
            public readonly float Rate;
            public float Due;
            public readonly int Frame;
            public InvokeEntry(MonoBehaviour owner, string method, float time, float rate)
            {
                Owner = owner; Method = method; Rate = rate; Due = Time.time + time; Frame = Time.frameCount;
            }
        }

        public static void Run(int frames, float dt = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Frame(dt);
        }

        public static void Frame(float dt = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.Advance(dt);
                Input.BeginFrame();
                LowLevel.PlayerLoop.Run(typeof(PlayerLoop.EarlyUpdate));
                RunStarts();
                // Exactly one fixed step runs per frame, with fixed time equal to frame time,
                // whatever dt is; Unity runs FixedUpdate zero or more times per frame according to
                // Time.fixedDeltaTime.
                Time.s_InFixedStep = true;
                Time.s_FixedTime = Time.s_Time;
                try
                {
                    LowLevel.PlayerLoop.Run(typeof(PlayerLoop.FixedUpdate), 0);
                    Each("FixedUpdate");
                    LowLevel.PlayerLoop.Run(typeof(PlayerLoop.FixedUpdate), 1);
                }
                finally { Time.s_InFixedStep = false; }
                RunStarts();
                Each("Update");
                RunInvokes();
                foreach (var c in s_Coroutines.ToArray()) if (!c.m_Done) Step(c);
                Each("LateUpdate");
                LowLevel.PlayerLoop.Run(typeof(PlayerLoop.PostLateUpdate));
                RunDestroys();
            }
            finally
            {
                InFrame = false;
                Input.EndFrame();
            }
        }

        public static void Reset()
        {
            InFrame = false;
            foreach (var go in s_GameObjects.ToArray()) if (!go.m_Destroyed && go.transform.m_Parent == null) Object.DestroyImmediate(go);
            foreach (var go in s_GameObjects.ToArray()) Object.DestroyImmediate(go);
            foreach (var o in Object.AllObjects().ToList()) Object.DestroyImmediate(o);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_PendingDestroys.Clear();
            s_TimedDestroys.Clear();
            Object.s_Scene.Clear();
            Object.s_Assets.Clear();
            Time.Reset();
            Input.Reset();
        }

        static bool Runs(MonoBehaviour b) => !b.m_Destroyed && b.m_Awoken && b.m_Enabled && b.m_GameObject != null && b.m_GameObject.activeInHierarchy;

        static void RunStarts()
        {
            foreach (var b in s_Behaviours.ToArray())
                if (!b.m_Started && Runs(b)) CallStart(b);
        }
        static void CallStart(MonoBehaviour b)
        {
            b.m_Started = true;
            SendMessage(b, "Start");
        }

        static void Each(string message)
        {
            foreach (var b in s_Behaviours.ToArray())
            {
                if (!b.m_Started || !Runs(b)) continue;
                var m = FindMessage(b.GetType(), message);
                if (m != null) Call(b, m, null);
            }
        }

        static void RunInvokes()
        {
            foreach (var inv in s_Invokes.ToArray())
            {
                if (inv.Owner.m_Destroyed) { s_Invokes.Remove(inv); continue; }
                if (inv.Frame >= Time.frameCount || Time.time < inv.Due || !s_Invokes.Contains(inv)) continue;
                if (inv.Rate > 0f) inv.Due = Time.time + inv.Rate;
                else s_Invokes.Remove(inv);
                if (!inv.Owner.m_GameObject.activeInHierarchy) continue;
                var m = FindMethod(inv.Owner.GetType(), inv.Method, 0);
                if (m == null) Debug.LogError("Trying to Invoke method: " + inv.Owner.GetType().Name + "." + inv.Method + " couldn't be called.");
                else Call(inv.Owner, m, null);
            }
        }

        static void RunDestroys()
        {
            for (int i = s_TimedDestroys.Count - 1; i >= 0; i--)
                if (Time.time >= s_TimedDestroys[i].Value)
                {
                    var o = s_TimedDestroys[i].Key;
                    s_TimedDestroys.RemoveAt(i);
                    if (!s_PendingDestroys.Contains(o)) s_PendingDestroys.Add(o);
                }
            while (s_PendingDestroys.Count > 0)
            {
                var o = s_PendingDestroys[0];
                s_PendingDestroys.RemoveAt(0);
                Object.DestroyImmediate(o);
            }
        }

        // ---- coroutines ----
        internal static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                var owner = c.m_Owner;
                if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy) { c.Stop(); return; }
                if (c.m_Stack.Count == 0) { c.m_Done = true; s_Coroutines.Remove(c); return; }
                if (!Ready(c)) return;
                c.m_Wait = null;
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Stop(); return; }
                if (c.m_Done) return;
                if (!moved) { if (c.m_Stack.Count > 0 && c.m_Stack.Peek() == top) c.m_Stack.Pop(); continue; }
                object y = top.Current;
                c.m_WaitFrame = Time.frameCount;
                switch (y)
                {
                    case CustomYieldInstruction cy: c.m_Wait = cy; return;
                    case IEnumerator nested: c.m_Stack.Push(nested); continue;
                    case WaitForSeconds w: c.m_Wait = w; c.m_WaitUntil = Time.time + w.m_Seconds; return;
                    // Any other yielded value, null included, resumes on a later frame; Unity
                    // instead resumes WaitForEndOfFrame at the end of the frame and
                    // WaitForFixedUpdate after the next fixed step.
                    default: c.m_Wait = y ?? c; return;
                }
            }
        }
        static bool Ready(Coroutine c)
        {
            switch (c.m_Wait)
            {
                case null: return true;
                case Coroutine other when other != c: return other.m_Done;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case WaitForSeconds _: return Time.frameCount > c.m_WaitFrame && Time.time >= c.m_WaitUntil;
                default: return Time.frameCount > c.m_WaitFrame;
            }
        }
        internal static void StopAll(MonoBehaviour owner, bool invokesToo)
        {
            foreach (var c in s_Coroutines.ToArray()) if (c.m_Owner == owner) c.Stop();
            if (invokesToo) s_Invokes.RemoveAll(i => i.Owner == owner);
        }

        // ---- engine messages ----
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_Messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        // The most-derived parameterless method of that name, any visibility, below the engine's own base classes.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            if (s_Messages.TryGetValue(key, out var m)) return m;
            m = FindMethod(type, name, 0, typeof(MonoBehaviour));
            s_Messages[key] = m;
            return m;
        }
        internal static MethodInfo FindMethod(Type type, string name, int args, Type stopAt = null)
        {
            for (var t = type; t != null && t != stopAt && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == args && !m.IsGenericMethodDefinition) return m;
            return null;
        }
        internal static void SendMessage(Object target, string message)
        {
            var m = FindMessage(target.GetType(), message);
            if (m != null) Call(target, m, null);
        }
        static void Call(Object target, MethodInfo m, object[] args)
        {
            try
            {
                var r = m.Invoke(target, args);
                // Any called message that returns IEnumerator is started as a coroutine, Update
                // and LateUpdate included; Unity does this for Start but reports an error for an
                // Update written as a coroutine.
                if (r is IEnumerator e && target is MonoBehaviour mb && !mb.m_Destroyed) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
