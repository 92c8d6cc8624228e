// Stand-in for Unity's engine: audio clips and sources, the audio mixer, the animator and particle
// systems, kept as plain state the scripts read back. No sound is made and nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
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
        public bool LoadAudioData() { return true; }
        public bool UnloadAudioData() { return true; }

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
        bool playing, paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        // The last clip given to PlayOneShot, for the host to read back.
        public AudioClip lastOneShot { get; private set; }

        // A clip of known length ends after its length in game time; one of unknown length plays until stopped.
        public bool isPlaying
        {
            get
            {
                if (playing && !paused && !loop && clip != null && clip.length > 0 && pitch != 0
                    && Time.unscaledTime - startedAt >= clip.length / Math.Abs(pitch)) playing = false;
                return playing && !paused;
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
            playing = true; paused = false; startedAt = Time.unscaledTime;
        }
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); startedAt += delay; }
        public void PlayOneShot(AudioClip clip) { lastOneShot = clip; }
        public void PlayOneShot(AudioClip clip, float volumeScale) { lastOneShot = clip; }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing) paused = true; }
        public void UnPause() { paused = false; }
        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() { Stop(); }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        readonly List<string> triggers = new List<string>();
        // What the scripts last asked of this animator, for the host to read back.
        public string lastTrigger { get; private set; }
        public string lastState { get; private set; }
        public float speed { get; set; } = 1f;

        public void SetTrigger(string name) { if (!triggers.Contains(name)) triggers.Add(name); lastTrigger = name; }
        public void ResetTrigger(string name) { triggers.Remove(name); }
        public bool IsTriggerSet(string name) { return triggers.Contains(name); }
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public bool GetBool(string name) { return parameters.TryGetValue(name, out var v) && v is bool b && b; }
        public void SetInteger(string name, int value) { parameters[name] = value; }
        public int GetInteger(string name) { return parameters.TryGetValue(name, out var v) && v is int i ? i : 0; }
        public void SetFloat(string name, float value) { parameters[name] = value; }
        public float GetFloat(string name) { return parameters.TryGetValue(name, out var v) && v is float f ? f : 0f; }
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { lastState = stateName; }
        public void Rebind() { parameters.Clear(); triggers.Clear(); }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
        }
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }
        // As in Unity, the module is a handle: setting its fields changes the system.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get { return ps.startColor; } set { ps.startColor = value; } }
            public MinMaxCurve startSize { get { return ps.startSize; } set { ps.startSize = value; } }
            public MinMaxCurve startLifetime { get { return ps.startLifetime; } set { ps.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return ps.startSpeed; } set { ps.startSpeed = value; } }
            public float duration { get { return ps.duration; } set { ps.duration = value; } }
            public bool loop { get { return ps.loop; } set { ps.loop = value; } }
            public float simulationSpeed { get { return ps.simulationSpeed; } set { ps.simulationSpeed = value; } }
            public int maxParticles { get { return ps.maxParticles; } set { ps.maxParticles = value; } }
        }
        MinMaxGradient startColor = Color.white;
        MinMaxCurve startSize = 1f, startLifetime = 5f, startSpeed = 5f;
        float duration = 5f, simulationSpeed = 1f;
        bool loop = true;
        int maxParticles = 1000;

        public MainModule main => new MainModule(this);
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        public bool isPaused { get; private set; }
        public bool isStopped => !isPlaying && !isPaused;
        public int particleCount { get; private set; }

        public void Play() { Play(true); }
        public void Play(bool withChildren) { isPlaying = isEmitting = true; isPaused = false; }
        public void Stop() { Stop(true); }
        public void Stop(bool withChildren) { isPlaying = isEmitting = isPaused = false; }
        public void Pause() { if (isPlaying) { isPaused = true; isPlaying = false; } }
        public void Clear() { particleCount = 0; }
        public void Clear(bool withChildren) { Clear(); }
        public void Emit(int count) { particleCount = Math.Min(maxParticles, particleCount + count); }
    }
}
