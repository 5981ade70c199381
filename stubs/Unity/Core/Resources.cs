// Stand-in for UnityEngine.Resources (engine): finds every live object of a type, inactive and assets included.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Find(type, true, true);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find(typeof(T), true, true).Cast<T>().ToArray();
    }
}
