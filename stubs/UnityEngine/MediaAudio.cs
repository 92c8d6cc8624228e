// Stand-in for Unity's engine: audio clips and sources, the audio mixer, the animator and particle
// systems, kept as plain state the scripts read back. No sound is made and nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
}

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }

        // Length from a WAV header (placeholder files of any other kind give length 0).
        internal static AudioClip FromBytes(string name, byte[] b)
        {
            var c = new AudioClip { name = name };
            if (b.Length >= 44 && b[0] == 'R' && b[1] == 'I' && b[8] == 'W' && b[9] == 'A')
            {
                c.channels = Math.Max(1, (int)BitConverter.ToInt16(b, 22));
                c.frequency = BitConverter.ToInt32(b, 24);
                int bits = Math.Max(8, (int)BitConverter.ToInt16(b, 34));
                c.samples = BitConverter.ToInt32(b, 40) / (c.channels * bits / 8);
            }
            return c;
        }
    }

    public class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        // A clip of known length ends after its length in game time; one of unknown length plays until stopped.
        public bool isPlaying
        {
            get
            {
                if (playing && !loop && clip != null && clip.length > 0 && pitch != 0
                    && Time.unscaledTime - startedAt >= clip.length / Math.Abs(pitch)) playing = false;
                return playing;
            }
        }
        public float time
        {
            get { return isPlaying && clip != null && clip.length > 0 ? (Time.unscaledTime - startedAt) * Math.Abs(pitch) % clip.length : 0f; }
            set { startedAt = Time.unscaledTime - value / Math.Max(0.0001f, Math.Abs(pitch)); }
        }

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            playing = true; startedAt = Time.unscaledTime;
        }
        public void Stop() { playing = false; }
        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() { Stop(); }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        // What the scripts last asked of this animator, for the host to read back.
        public string lastTrigger { get; private set; }

        public void SetTrigger(string name) { lastTrigger = name; }
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public bool GetBool(string name) { return parameters.TryGetValue(name, out var v) && v is bool b && b; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
        }
        // As in Unity, the module is a handle: setting its fields changes the system.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get { return ps.startColor; } set { ps.startColor = value; } }
        }
        MinMaxGradient startColor = Color.white;

        public MainModule main => new MainModule(this);
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        public void Play() { Play(true); }
        public void Play(bool withChildren) { isPlaying = isEmitting = true; }
        public void Stop() { Stop(true); }
        public void Stop(bool withChildren) { isPlaying = isEmitting = false; }
    }
}
