// Stand-in for UnityEngine.GameObject (engine): component list, activation with Awake/OnEnable/OnDisable, hierarchy lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal int m_Layer;
        [NonSerialized] internal string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            m_Name = name ?? "";
            bool rect = components != null && components.Contains(typeof(RectTransform));
            Component t = rect ? (Component)CreateInstance(typeof(RectTransform), this) : (Component)CreateInstance(typeof(Transform), this);
            AttachComponent(t);
            EngineLoop.s_GameObjects.Add(this);
            if (components != null)
                foreach (var c in components)
                    if (c != typeof(Transform) && c != typeof(RectTransform)) AddComponent(c);
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        public int layer { get => m_Layer; set => m_Layer = value; }
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = transform; t != null; t = t.m_Parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public SceneManagement.Scene scene => new SceneManagement.Scene(1);

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            ChangeActivation(() => m_ActiveSelf = value);
        }

        // Runs a hierarchy change and then the engine calls for every object whose activeInHierarchy flipped.
        internal void ChangeActivation(Action change)
        {
            var before = new List<KeyValuePair<GameObject, bool>>();
            Collect(transform, before);
            change();
            foreach (var p in before)
            {
                bool now = p.Key.activeInHierarchy;
                if (now != p.Value) p.Key.RunActivation(now);
            }
        }
        static void Collect(Transform t, List<KeyValuePair<GameObject, bool>> list)
        {
            list.Add(new KeyValuePair<GameObject, bool>(t.gameObject, t.gameObject.activeInHierarchy));
            foreach (var c in t.m_Children) Collect(c, list);
        }

        internal void RunActivation(bool active)
        {
            if (active)
            {
                foreach (var c in m_Components.ToArray())
                {
                    if (!activeInHierarchy) return;
                    c.OnBecameActive();
                }
                // Children of a freshly instantiated root are activated here too.
                foreach (var child in transform.m_Children.ToArray())
                    if (child.gameObject.activeInHierarchy && child.gameObject.NeedsActivation()) child.gameObject.RunActivation(true);
            }
            else
            {
                foreach (var c in m_Components.ToArray()) c.OnBecameInactive();
            }
        }
        bool NeedsActivation() => m_Components.Any(c => !c.m_Awoken || (c is Behaviour b && b.m_Enabled && !c.m_EnableCalled));

        // ---- components ----
        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.s_Behaviours.Add(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform)) return transform is RectTransform rt ? rt : transform.ReplaceWithRect();
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rtp in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rtp != null && GetComponent(rtp) == null) AddComponent(rtp);
            var c = (Component)CreateInstance(componentType, this);
            AttachComponent(c);
            if (activeInHierarchy) c.OnBecameActive();
            return c;
        }

        internal Component FindComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)FindComponent(typeof(T));
        public Component GetComponent(Type type) => FindComponent(type);
        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = FindComponent(type); return component != null; }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents(typeof(T)).Cast<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();

        internal void CollectInChildren(Type type, bool includeInactive, List<Component> result, bool first)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) { result.Add(c); if (first) return; }
            foreach (var child in transform.m_Children)
            {
                if (first && result.Count > 0) return;
                child.gameObject.CollectInChildren(type, includeInactive, result, first);
            }
        }
        internal Component FindInChildren(Type type, bool includeInactive)
        {
            var r = new List<Component>(1);
            CollectInChildren(type, includeInactive, r, true);
            return r.Count > 0 ? r[0] : null;
        }
        internal Component[] FindAllInChildren(Type type, bool includeInactive)
        {
            var r = new List<Component>();
            CollectInChildren(type, includeInactive, r, false);
            return r.ToArray();
        }
        internal Component FindInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                var go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.FindComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        internal Component[] FindAllInParent(Type type, bool includeInactive)
        {
            var r = new List<Component>();
            for (Transform t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents(type));
            return r.ToArray();
        }

        public T GetComponentInChildren<T>() => (T)(object)FindInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)FindInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => FindInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => FindInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => FindAllInChildren(typeof(T), false).Cast<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => FindAllInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(FindAllInChildren(typeof(T), includeInactive).Cast<T>());
        }
        public Component[] GetComponentsInChildren(Type type) => FindAllInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => FindAllInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => (T)(object)FindInParent(typeof(T), false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)FindInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => FindInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => FindInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => FindAllInParent(typeof(T), false).Cast<T>().ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive) => FindAllInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(FindAllInParent(typeof(T), includeInactive).Cast<T>());
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreatePrimitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal void DestroyGameObject()
        {
            if (m_Destroyed) return;
            if (activeInHierarchy) ChangeActivation(() => m_ActiveSelf = false);
            transform.SetParentRaw(null);
            DestroyTree();
        }
        void DestroyTree()
        {
            foreach (var child in transform.m_Children.ToArray()) child.gameObject.DestroyTree();
            for (int i = m_Components.Count - 1; i >= 0; i--) m_Components[i].DestroyComponentRaw();
            MarkDestroyed();
            EngineLoop.s_GameObjects.Remove(this);
        }
    }
}
