// Stand-in for the Unity engine: animation, audio and video components as data holders (nothing plays).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { }
    public enum AnimatorCullingMode { AlwaysAnimate }
    public sealed class Animator : Behaviour
    {
        public float speed = 1;
        public bool applyRootMotion;
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public AnimatorCullingMode cullingMode;
        // Seconds of animation advanced by Update since the last Rebind.
        internal float played;
        public void Rebind() => played = 0;
        public void Update(float deltaTime) => played += deltaTime * speed;
    }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] d, int offsetSamples) { Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1;
        /// <summary>
        /// Unity spawns a temporary object whose AudioSource plays the clip and is then destroyed.
        /// This stub only records the clip's name in StandIn.Engine.PlayedSounds.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) { if (c != null) StandIn.Engine.PlayedSounds.Add(c.name); }
    }
}

namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        bool playing;
        public bool isPlaying => playing;
        public void Play() => playing = true;
        public void Stop() => playing = false;
    }
}
