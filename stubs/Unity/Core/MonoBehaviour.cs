// Stand-in for UnityEngine.MonoBehaviour (engine): coroutines and Invoke, run by EngineLoop.
using System;
using System.Collections;
using System.Linq;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineLoop.s_Coroutines.Add(c);
            EngineLoop.Step(c);
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = EngineLoop.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            return m?.Invoke(this, value == null ? null : new[] { value }) is IEnumerator e ? StartCoroutine(e) : null;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) routine.Stop();
        }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in EngineLoop.s_Coroutines.ToArray())
                if (c.m_Owner == this && c.m_Routine == routine) c.Stop();
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var c in EngineLoop.s_Coroutines.ToArray())
                if (c.m_Owner == this && c.m_MethodName == methodName) c.Stop();
        }
        public void StopAllCoroutines() => EngineLoop.StopAll(this, false);

        public void Invoke(string methodName, float time) => EngineLoop.s_Invokes.Add(new EngineLoop.InvokeEntry(this, methodName, time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineLoop.s_Invokes.Add(new EngineLoop.InvokeEntry(this, methodName, time, repeatRate));
        public void CancelInvoke() => EngineLoop.s_Invokes.RemoveAll(i => i.Owner == this);
        public void CancelInvoke(string methodName) => EngineLoop.s_Invokes.RemoveAll(i => i.Owner == this && i.Method == methodName);
        public bool IsInvoking() => EngineLoop.s_Invokes.Any(i => i.Owner == this);
        public bool IsInvoking(string methodName) => EngineLoop.s_Invokes.Any(i => i.Owner == this && i.Method == methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
