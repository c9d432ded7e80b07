// Stand-in for UnityEngine.Video.VideoPlayer: keeps url/time/isPlaying; Prepare completes at once and
// playing advances time each frame.
using System;
using UnityEngine;

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoSource { VideoClip, Url }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public class VideoClip : Object
    {
        public double length { get; set; }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public VideoPlayer() { }
        public VideoPlayer(IntPtr pointer) : base(pointer) { }

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;

        string videoUrl = "";
        public string url { get => videoUrl; set { videoUrl = value ?? ""; isPrepared = false; isPlaying = false; time = 0; } }
        public VideoClip clip { get; set; }
        public VideoSource source { get; set; } = VideoSource.Url;
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPrepared { get; private set; }
        public double time { get; set; }
        public double length { get; private set; }
        public ulong frameCount => (ulong)(length * frameRate);
        /// <summary>
        /// Always 30 in this stub; Unity reports the frame rate of the loaded source, so frameCount
        /// differs from Unity's too.
        /// </summary>
        public float frameRate => 30f;
        public float playbackSpeed { get; set; } = 1f;
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Texture texture => targetTexture;
        AudioSource audioTarget;
        /// <summary>
        /// This stub ignores trackIndex and keeps one source, whereas Unity sets the source for
        /// each audio track.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => audioTarget = source;

        public void Prepare()
        {
            if (isPrepared) return;
            if (string.IsNullOrEmpty(videoUrl) && clip == null) { errorReceived?.Invoke(this, "No video source set"); return; }
            isPrepared = true;
            // Without a clip, the length here is a fixed 60 seconds, whereas Unity reads the real
            // duration of the media.
            length = clip != null ? clip.length : 60.0;
            prepareCompleted?.Invoke(this);
        }
        public void Play()
        {
            if (!isPrepared) Prepare();
            if (!isPrepared) return;
            isPlaying = true;
            started?.Invoke(this);
        }
        public void Pause() => isPlaying = false;
        public void Stop() { isPlaying = false; time = 0; isPrepared = false; }

        void Update()
        {
            if (!isPlaying) return;
            time += Time.deltaTime * playbackSpeed;
            if (time < length) return;
            loopPointReached?.Invoke(this);
            if (isLooping) time = 0; else { time = length; isPlaying = false; }
        }
    }
}
