// A plain stand-in for the Unity engine's video player: a video has no length, so it ends
// (loopPointReached) on the frame after Play.
namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    public class VideoPlayer : Component
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler loopPointReached;
        public VideoSource source;
        public string url;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            Debug.Log("VideoPlayer: " + url);
            Engine.Later(() => { if (isPlaying) loopPointReached?.Invoke(this); });
        }

        public void Stop() => isPlaying = false;
    }
}
