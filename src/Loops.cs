using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather
{
    // A set of looping sounds.
    //
    // Whatever is wanted of each is given to Want for this frame; Step moves
    // every loop towards its wanted volume - at `rate` a second - pauses it
    // when it has faded out and is wanted no more, and destroys it after it
    // has rested for Keep seconds.
    internal sealed class Loops
    {
        // How long a loop rests before it is destroyed, so a sound is not
        // ended and started again as the weather comes and goes around it.
        const float Keep = 60f;

        // How many times a loop has been started, woken from rest, and
        // ended, for the loop meter.
        internal static int Starts, Wakes, Ends;
        /// <summary>
        /// Holds at most 200 frames; the oldest is dropped first.
        /// </summary>
        internal static readonly List<int> WokenIn = new List<int>();   // the frame, ≤ 200 of them

        readonly string name;
        GameObject holder;
        readonly Dictionary<string, AudioSource> playing = new Dictionary<string, AudioSource>();
        /// <summary>
        /// Keys here are always also in `playing`. Values are the unscaled time each loop went
        /// silent.
        /// </summary>
        readonly Dictionary<string, float> resting = new Dictionary<string, float>();
        readonly Dictionary<string, float> wanted = new Dictionary<string, float>();
        readonly List<string> ended = new List<string>();

        public Loops(string name) { this.name = name; }

        // How loud the loop `loop` is wanted this frame - a loop not wanted
        // in a frame fades out.
        public void Want(string loop, float volume) { wanted[loop] = Mathf.Max(0f, volume); }

        // Nothing moves while Hush says the game is paused.
        public void Step(float rate, float cutoff = 22000f, float pitch = 1f)
        {
            // `wanted` is not cleared either, so the last wishes apply on the first step after the
            // pause.
            if (Hush.Paused) return;

            foreach (KeyValuePair<string, float> w in wanted)
            {
                if (w.Value < 0.002f) continue;   // that is silence
                AudioSource src;
                if (playing.TryGetValue(w.Key, out src))
                {
                    // The source was destroyed elsewhere. The second pass removes it, so it can
                    // start afresh on a later step.
                    if (src == null) continue;    // it ended
                    // Remove returns true only if the loop was resting.
                    if (resting.Remove(w.Key))    // it rested - picked up where it stopped
                    {
                        src.UnPause();
                        Wakes++;
                        if (WokenIn.Count >= 200) WokenIn.RemoveAt(0);
                        WokenIn.Add(Time.frameCount);
                    }
                    continue;
                }

                AudioClip clip = Recordings.Clip(w.Key);
                // Not loaded yet; retried on the next step.
                if (clip == null) continue;

                // Made lazily, and again after Drop.
                if (holder == null) holder = new GameObject(name);

                GameObject child = new GameObject(name + " " + w.Key);
                child.transform.SetParent(holder.transform, false);

                AudioSource s = child.AddComponent<AudioSource>();
                s.clip = clip;
                s.loop = true;
                s.playOnAwake = false;
                // silent and unfiltered to begin with; it fades in below.
                s.spatialBlend = 0f;
                s.dopplerLevel = 0f;
                s.volume = 0f;
                AudioLowPassFilter lpf = child.AddComponent<AudioLowPassFilter>();
                // The new source is already in `playing`, so the second pass gives it this step's
                // cutoff, pitch and volume.
                lpf.cutoffFrequency = 22000f;
                // Each loop begins at a random moment of its recording, so
                // several loops of the same recording do not play in step.
                s.time = Random.Range(0f, Mathf.Max(0f, clip.length - 0.1f));
                s.Play();
                Starts++;
                Hush.Add(s);

                playing[w.Key] = s;
            }

            // Keys are removed after the loop, because a Dictionary cannot change while it is
            // enumerated.
            ended.Clear();
            foreach (KeyValuePair<string, AudioSource> p in playing)
            {
                AudioSource s = p.Value;
                if (s == null) { ended.Add(p.Key); continue; }

                float silentSince;
                if (resting.TryGetValue(p.Key, out silentSince))
                {
                    // Unscaled time, so a loop rests 60 real seconds whatever the warp.
                    if (Time.unscaledTime - silentSince > Keep)
                    {
                        Object.Destroy(s.gameObject);
                        ended.Add(p.Key);
                        Ends++;
                    }
                    continue;
                }

                float wanting;
                float want = wanted.TryGetValue(p.Key, out wanting) ? wanting : 0f;
                // `rate` is volume per second. A rate of 0.5 takes 2 s from silence to full.
                s.volume = Mathf.MoveTowards(s.volume, want, Time.unscaledDeltaTime * rate);
                s.pitch = pitch;
                AudioLowPassFilter lpf = s.GetComponent<AudioLowPassFilter>();
                if (lpf != null) lpf.cutoffFrequency = cutoff;

                // Faded out and wanted nothing - the loop rests where it is and
                // wakes up again where it stopped, rather than being destroyed
                // and started from the beginning.
                if (want < 0.002f && s.volume <= 0f)
                {
                    s.Pause();
                    resting[p.Key] = Time.unscaledTime;
                }
            }
            foreach (string e in ended) { playing.Remove(e); resting.Remove(e); }

            // Cleared every step, so a loop not wanted again before the next step fades out.
            wanted.Clear();
        }

        // What is audible right now - the loops playing, with their volume, or
        // resting - for the console: telling whether the sounds are off or the
        // clip never started.
        public string Says()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(name).Append(":");
            foreach (KeyValuePair<string, AudioSource> p in playing)
                if (p.Value != null)
                    sb.Append(" ").Append(p.Key).Append(" ").Append(p.Value.volume.ToString("F3"))
                        .Append(resting.ContainsKey(p.Key) ? " resting" : p.Value.isPlaying ? " playing" : " not playing");
            return sb.ToString();
        }

        // Whether any loop of this has an audible volume right now.
        public bool Heard
        {
            get
            {
                foreach (AudioSource s in playing.Values)
                    if (s != null && s.volume > 0.002f) return true;
                return false;
            }
        }

        // Whether the clip for `loop` can be played at all.
        public static bool Can(string loop) { return Recordings.Clip(loop) != null; }

        // The loops stop being wanted, and their sources go.
        public void Drop()
        {
            // Destroying the holder takes every child source with it.
            if (holder != null) Object.Destroy(holder);
            holder = null;
            playing.Clear(); wanted.Clear(); resting.Clear();
        }
    }
}
