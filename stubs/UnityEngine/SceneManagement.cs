// Stand-in for UnityEngine.SceneManagement: a scene is its name. LoadSceneAsync takes effect at the end of
// the frame: every root object not kept by DontDestroyOnLoad goes, the scene becomes active, and
// sceneLoaded is raised so that the host can build the scene's objects.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene activeScene;

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => activeScene;

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            Player.pendingScene = sceneName;
            return new AsyncOperation();
        }

        internal static void Loaded(string sceneName)
        {
            activeScene = new Scene { name = sceneName };
            sceneLoaded?.Invoke(activeScene, LoadSceneMode.Single);
        }
    }
}
