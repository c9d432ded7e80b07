// Stand-in for UnityEngine audio (AudioClip, AudioSource, AudioListener): state is kept, nothing plays.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data = new float[0];
        public AudioClip() { }
        public AudioClip(IntPtr pointer) : base(pointer) { }
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] samples, int offsetSamples)
        {
            Array.Copy(samples, 0, data, offsetSamples * channels, Math.Min(samples.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        public AudioSource() { }
        public AudioSource(IntPtr pointer) : base(pointer) { }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public float time { get; set; }
        // A clip "plays" until its length has passed in game time, or forever when looping.
        float startedAt;
        public bool isPlaying => playing && clip != null && (loop || Time.time - startedAt < clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        public void Play() { playing = true; startedAt = Time.time; }
        /// <summary>
        /// The delay is ignored; Unity starts the clip after that many samples.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void Stop() => playing = false;
        /// <summary>
        /// Pause acts exactly as Stop here, while Unity keeps the playback position so that UnPause
        /// resumes from it.
        /// </summary>
        public void Pause() => playing = false;
    }

    public class AudioListener : Behaviour
    {
        public AudioListener() { }
        public AudioListener(IntPtr pointer) : base(pointer) { }
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
