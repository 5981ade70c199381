// Stand-in for UnityEngine.SceneManagement.Scene (engine): a scene handle; its root objects are the live parentless GameObjects in it.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly int handle;

        internal Scene(int handle) { this.handle = handle; }

        public bool IsValid() => handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t.parent == null && t.gameObject.scene.handle == handle) roots.Add(t.gameObject);
            return roots.ToArray();
        }
    }
}
