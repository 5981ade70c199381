// Stand-in for UnityEngine.SceneManagement.SceneManager (engine): one active scene; sceneUnloaded listeners.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new Scene(1);
    }
}
