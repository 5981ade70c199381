// Stand-in for UnityEngine.ScriptableObject (engine): a data object; CreateInstance runs Awake and OnEnable.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)CreateInstance(type, null);
            EngineLoop.SendMessage(o, "Awake");
            EngineLoop.SendMessage(o, "OnEnable");
            return o;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}
