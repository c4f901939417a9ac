// Stand-in for Unity's scene management: the host side names the active scene through LoadScene
// (which raises sceneLoaded and activeSceneChanged); no scene content is loaded.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }

        public int handle { get; }

        public bool IsValid() => handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;

        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;

        public override bool Equals(object other) => other is Scene s && s.handle == handle;

        public override int GetHashCode() => handle;
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public static class SceneManager
    {
        private static int _nextHandle = 1;
        private static Scene _active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// Host side: a new scene of that name is loaded (sceneLoaded); with Single it becomes the
        /// active one (activeSceneChanged).
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Scene previous = _active;
            var scene = new Scene(sceneName, _nextHandle++);
            sceneLoaded?.Invoke(scene, mode);
            if (mode == LoadSceneMode.Single)
            {
                _active = scene;
                activeSceneChanged?.Invoke(previous, scene);
            }
        }
    }
}
