// A stand-in for the Unity engine: scenes. There is one scene, loaded at boot and never unloaded; the
// game imports this namespace and calls nothing in it.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
