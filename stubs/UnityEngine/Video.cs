// A stand-in for the Unity engine: video playback. The game imports this namespace and calls nothing
// in it, so it holds only the player component, silent.
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
    }
}
