// Stand-in for the engine's sound (UnityEngine): an AudioClip keeps its samples; an AudioSource keeps
// its settings and play state, its play head moving with unscaled frame time (times pitch) until a
// clip that does not loop runs out; filters keep their settings. Nothing is heard. Only the members
// the plug-in calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        float[] data;   // interleaved, channels per sample frame

        public delegate void PCMReaderCallback(float[] data);

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        // Stand-in only: whether it was made as a stream.
        public bool Stream { get; private set; }

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null);

        // A reader fills the whole clip here, in blocks, rather than while it plays.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            var c = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency, Stream = stream };
            c.name = name;
            c.data = new float[lengthSamples * channels];
            if (pcmreadercallback != null)
                for (int at = 0; at < c.data.Length; at += 4096 * channels)
                {
                    var block = new float[Math.Min(4096 * channels, c.data.Length - at)];
                    pcmreadercallback(block);
                    Array.Copy(block, 0, c.data, at, block.Length);
                }
            return c;
        }

        // Offsets count sample frames; the data is interleaved. Wraps round past the end, as the engine does.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data == null) return false;
            int start = ((offsetSamples % samples) + samples) % samples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data == null) return false;
            int start = ((offsetSamples % samples) + samples) % samples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip clip_;
        float pitch_ = 1f, head, since;   // the play head (seconds in the clip) as it was at unscaled time `since`
        bool playing, paused;
        float startAt;                    // unscaled time the play head starts moving (after PlayDelayed)
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        // Stand-in only: how many times it was started (Play, PlayDelayed), and the last start's delay.
        public int Plays { get; private set; }
        public float LastDelay { get; private set; }

        void Awake()
        {
            if (playOnAwake && clip_ != null) Play();
        }

        public AudioClip clip
        {
            get => clip_;
            set { Move(); clip_ = value; head = 0f; }
        }

        public float pitch
        {
            get => pitch_;
            set { Move(); pitch_ = value; }
        }

        public bool isPlaying { get { Move(); return playing && !paused; } }
        // Stand-in only: paused by Pause and not yet resumed.
        public bool Paused => playing && paused;

        public float time
        {
            get { Move(); return head; }
            set { Move(); head = clip_ != null ? Mathf.Clamp(value, 0f, clip_.length) : 0f; }
        }

        public int timeSamples
        {
            get => clip_ != null ? Math.Min(clip_.samples - 1, (int)(time * clip_.frequency)) : 0;
            set => time = clip_ != null ? (float)value / clip_.frequency : 0f;
        }

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            Move();
            if (clip_ == null) return;
            if (playing && !paused) head = 0f;   // restarted from the top
            playing = true; paused = false;
            startAt = since = Time.unscaledTime + Math.Max(0f, delay);
            Plays++; LastDelay = delay;
        }

        public void Stop() { Move(); playing = paused = false; head = 0f; }
        public void Pause() { Move(); if (playing) paused = true; }
        public void UnPause() { Move(); if (playing && paused) { paused = false; since = Math.Max(Time.unscaledTime, startAt); } }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out AnimationCurve c) ? c : null;

        // Brings the play head up to now: it moves by unscaled time times pitch, wrapping when looped,
        // and the source stops at the end of a clip that does not loop.
        void Move()
        {
            float now = Time.unscaledTime;
            if (!playing || paused || clip_ == null || now <= since) { if (!playing || paused) since = now; return; }
            head += (now - since) * Math.Abs(pitch_);
            since = now;
            float len = clip_.length;
            if (head < len) return;
            if (loop && len > 0f) head %= len;
            else { playing = false; head = 0f; }
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
