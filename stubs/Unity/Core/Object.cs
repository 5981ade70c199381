// Stand-in for UnityEngine.Object (engine): identity, "destroyed equals null", Instantiate as a deep copy, Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        // Scene objects (GameObjects and components) stay alive until destroyed; other objects (assets) are held weakly.
        internal static readonly Dictionary<int, Object> s_Scene = new Dictionary<int, Object>();
        internal static readonly Dictionary<int, WeakReference<Object>> s_Assets = new Dictionary<int, WeakReference<Object>>();

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] internal HideFlags m_HideFlags;

        public Object()
        {
            m_InstanceID = ++s_NextId;
            if (this is GameObject || this is Component) s_Scene[m_InstanceID] = this;
            else
            {
                s_Assets[m_InstanceID] = new WeakReference<Object>(this);
                if (s_Assets.Count % 4096 == 0) PruneAssets();
            }
        }

        static void PruneAssets()
        {
            foreach (var k in s_Assets.Where(p => !p.Value.TryGetTarget(out _)).Select(p => p.Key).ToList()) s_Assets.Remove(k);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";
        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }
        public int GetInstanceID() => m_InstanceID;

        public override string ToString() => (m_Destroyed ? "null" : name) + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xr = x is null, yr = y is null;
            if (xr && yr) return true;
            if (yr) return x.m_Destroyed;
            if (xr) return y.m_Destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) EngineLoop.s_TimedDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
            else if (EngineLoop.InFrame) { if (!EngineLoop.s_PendingDestroys.Contains(obj)) EngineLoop.s_PendingDestroys.Add(obj); }
            else DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'."); break;
                case Component c: c.DestroyComponent(); break;
                default:
                    if (obj is ScriptableObject) EngineLoop.SendMessage(obj, "OnDisable");
                    if (obj is ScriptableObject) EngineLoop.SendMessage(obj, "OnDestroy");
                    obj.MarkDestroyed();
                    break;
            }
        }
        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            s_Scene.Remove(m_InstanceID);
            s_Assets.Remove(m_InstanceID);
        }
        public static void DontDestroyOnLoad(Object target) { }

        // ---- lookup ----
        internal static IEnumerable<Object> AllObjects()
        {
            foreach (var o in s_Scene.Values.ToList()) yield return o;
            foreach (var w in s_Assets.Values.ToList()) if (w.TryGetTarget(out var o) && !o.m_Destroyed) yield return o;
        }
        static bool IsLive(Object o, bool includeInactive)
        {
            if (o.m_Destroyed) return false;
            if (includeInactive) return true;
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }
        internal static Object[] Find(Type type, bool includeInactive, bool sorted)
        {
            var list = AllObjects().Where(o => type.IsInstanceOfType(o) && IsLive(o, includeInactive));
            if (sorted) list = list.OrderBy(o => o.m_InstanceID);
            return list.ToArray();
        }
        static T[] Cast<T>(Object[] a) where T : Object { var r = new T[a.Length]; for (int i = 0; i < a.Length; i++) r[i] = (T)a[i]; return r; }

        public static T[] FindObjectsOfType<T>() where T : Object => Cast<T>(Find(typeof(T), false, true));
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Cast<T>(Find(typeof(T), includeInactive, true));
        public static Object[] FindObjectsOfType(Type type) => Find(type, false, true);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Find(type, includeInactive, true);
        public static T FindObjectOfType<T>() where T : Object => (T)Find(typeof(T), false, true).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Find(typeof(T), includeInactive, true).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Find(type, false, true).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Cast<T>(Find(typeof(T), false, sortMode == FindObjectsSortMode.InstanceID));
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Cast<T>(Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID));
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) =>
            Find(type, false, sortMode == FindObjectsSortMode.InstanceID);
        public static T FindFirstObjectByType<T>() where T : Object => (T)Find(typeof(T), false, true).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            (T)Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        // ---- instantiation ----
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            CloneObject(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)CloneObject(original, parent, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)CreateInstance(original.GetType());
                var map = new Dictionary<Object, Object> { [original] = copy };
                CopyFields(original, copy, original.GetType(), typeof(Object), map);
                copy.m_Name = original.m_Name + "(Clone)";
                copy.CopiedFrom(original);
                if (copy is ScriptableObject) { EngineLoop.SendMessage(copy, "Awake"); EngineLoop.SendMessage(copy, "OnEnable"); }
                return copy;
            }

            var objMap = new Dictionary<Object, Object>();
            var clone = CloneHierarchy(srcGo, objMap);
            foreach (var pair in objMap)
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, pair.Value, c.GetType(), typeof(Component), objMap);
                    pair.Value.CopiedFrom(c);
                }
            clone.m_Name = srcGo.m_Name + "(Clone)";

            Transform t = clone.transform, st = srcGo.transform;
            if (position.HasValue)
            {
                t.SetParentRaw(parent);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent != null && worldStays)
            {
                t.SetParentRaw(parent);
                t.position = st.position;
                t.rotation = st.rotation;
            }
            else if (parent != null) t.SetParentRaw(parent);
            else if (st.parent != null)
            {
                t.localPosition = st.position;
                t.localRotation = st.rotation;
            }

            if (clone.activeInHierarchy) clone.RunActivation(true);
            return original is Component oc ? objMap[oc] : clone;
        }

        static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.m_Name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Layer = src.m_Layer;
            go.m_Tag = src.m_Tag;
            go.m_HideFlags = src.m_HideFlags;
            map[src] = go;
            var srcT = src.transform;
            var t = go.transform;
            map[srcT] = t;
            t.CopyTransformFrom(srcT);
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)CreateInstance(c.GetType(), go);
                go.AttachComponent(nc);
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                map[c] = nc;
            }
            foreach (var child in srcT.m_Children)
            {
                var cc = CloneHierarchy(child.gameObject, map);
                cc.transform.SetParentRaw(t);
            }
            return go;
        }

        internal static object CreateInstance(Type type, GameObject owner = null)
        {
            Component.s_Constructing = owner;
            try
            {
                try { return Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { var o = FormatterServices.GetUninitializedObject(type); if (o is Object uo) uo.InitUninitialized(owner); return o; }
            }
            finally { Component.s_Constructing = null; }
        }
        internal void InitUninitialized(GameObject owner)
        {
            m_InstanceID = ++s_NextId;
            m_Name = "";
            if (this is Component c) { c.m_GameObject = owner; s_Scene[m_InstanceID] = this; }
            else s_Assets[m_InstanceID] = new WeakReference<Object>(this);
        }

        // Hook for types that hold data outside plain fields (kept deep, e.g. arrays of a Mesh).
        internal virtual void CopiedFrom(Object original) { }

        // Field-by-field copy as the engine's serializer does: references into the copied hierarchy are remapped,
        // lists/arrays and [Serializable] plain classes are copied deep, other references (dictionaries, delegates,
        // runtime state objects) keep the value the clone's own constructor gave them.
        static void CopyFields(object src, object dst, Type type, Type stopAt, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!engineType && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (TryCopyValue(f.GetValue(src), f.FieldType, map, 0, out var v)) f.SetValue(dst, v);
                }
            }
        }

        static bool TryCopyValue(object value, Type declared, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            if (value == null) return true;
            if (value is Object uo) { if (map.TryGetValue(uo, out var m)) result = m; return true; }
            Type vt = value.GetType();
            if (vt.IsPrimitive || vt.IsEnum || value is string) return true;
            if (depth > 16) return false;
            if (vt.IsValueType)
            {
                if (vt.Assembly == typeof(Object).Assembly || vt.Assembly == typeof(int).Assembly) return true;
                object boxed = value;
                var copy = Activator.CreateInstance(vt);
                CopyPlain(boxed, copy, vt, map, depth);
                result = copy;
                return true;
            }
            if (value is Array arr)
            {
                var et = vt.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    na.SetValue(TryCopyValue(arr.GetValue(i), et, map, depth + 1, out var e) ? e : arr.GetValue(i), i);
                result = na;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = vt.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(vt);
                foreach (var item in (IList)value)
                    nl.Add(TryCopyValue(item, et, map, depth + 1, out var e) ? e : item);
                result = nl;
                return true;
            }
            if (vt.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(vt) && !(value is IEnumerable)
                && vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                var copy = Activator.CreateInstance(vt, true);
                CopyPlain(value, copy, vt, map, depth);
                result = copy;
                return true;
            }
            return false;
        }

        static void CopyPlain(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (TryCopyValue(f.GetValue(src), f.FieldType, map, depth + 1, out var v)) f.SetValue(dst, v);
                }
        }
    }
}
