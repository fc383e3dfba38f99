// A plain stand-in for the Unity engine's scene manager: the scene is replaced at the end of the
// frame, by the scene that the player (stubs/Player) builds under that name.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
    }
}
