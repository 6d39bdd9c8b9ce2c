/*
 * Makes the thunder for a bolt. Thunder finds each segment's distance from the listener and the
 * loudness and delay of the sound. It plays a recording if any is installed. Otherwise Rumble
 * builds the sound from the segments' distances on a worker thread and PlayWhenMade plays it when
 * ready. Voice hands out pooled audio sources for both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Keystone;

namespace NaturalWeather
{
    public sealed partial class Lightning : MonoBehaviour
    {
        // ---------------- thunder ----------------

        const int Rate = 22050;

        /// <summary>
        /// Returns early while paused, when every segment is over 25 km away, or when the volume
        /// comes out under 0.01.
        /// </summary>
        private void Thunder(Bolt b, Vector3 ear, Vector3d foot)
        {
            if (Hush.Paused) return;
            Vector3d e, n, u; Provider.Axes(b.Body, foot, out e, out n, out u);
            int points = b.Points.Count;
            float[] dist = new float[points], len = new float[points], wt = new float[points];
            float nearest = float.MaxValue;
            for (int i = 1; i < points; i++)
            {
                int parent = b.From[i]; if (parent < 0) continue;
                Vector3 p0 = b.Points[parent], p1 = b.Points[i];
                // How far the middle of this segment is from the listener.
                Vector3 mid = (Vector3)(foot + e * ((p0.x + p1.x) / 2) + n * ((p0.y + p1.y) / 2) + u * ((p0.z + p1.z) / 2));
                // Distances are floored at 30 m, so a segment on top of the listener does not give
                // a huge pulse.
                dist[i] = Mathf.Max(30f, (mid - ear).magnitude);
                len[i] = (p0 - p1).magnitude;
                wt[i] = b.Weight[i];
                if (dist[i] < nearest) nearest = dist[i];
            }
            if (nearest > 25000) return;

            // Loudness scales as 1500 / nearest between 0.04 and 1, so 3 km gives 0.5.
            float loud = Weather.Thunder * GameSettings.AMBIENCE_VOLUME * Mathf.Clamp(1500f / nearest, 0.04f, 1f) * Mathf.Clamp01(b.F.Brightness);
            if (loud < 0.01f) return;
            int seed = b.F.Seed;
            // Sound at 343 m/s: thunder from 3 km arrives after about 8.7 s.
            float delay = nearest / 343f;

            // Recorded thunder, if any is installed.
            List<AudioClip> his = Recordings.Starting(nearest < 1500 ? "thunder-near-" : "thunder-far-");
            if (his.Count > 0)
            {
                AudioSource src = Voice();
                if (src.clip != null && src.clip.name == "thunder") Destroy(src.clip);
                src.clip = his[(seed & int.MaxValue) % his.Count];
                src.volume = loud;
                // Pitch runs from 0.92 to 1.04, taken from the second byte of the seed.
                src.pitch = 0.92f + 0.12f * (((seed >> 8) & 0xff) / 255f);
                src.PlayDelayed(delay);
                return;
            }

            // Otherwise the rumble is made on a worker thread from the bolt's segments.
            Task<float[]> made = Task.Run(delegate { return Rumble(dist, len, wt, nearest, seed); });
            StartCoroutine(PlayWhenMade(made, delay, loud));
        }

        // Waits for the rumble, then plays it, keeping the delay the sound takes to arrive.
        private IEnumerator PlayWhenMade(Task<float[]> made, float delay, float loud)
        {
            float asked = Time.realtimeSinceStartup;
            while (!made.IsCompleted) yield return null;
            if (made.IsFaulted || made.Result == null) yield break;
            float[] r = made.Result;
            AudioSource voc = Voice();
            if (voc.clip != null && voc.clip.name == "thunder") Destroy(voc.clip);
            AudioClip clip = AudioClip.Create("thunder", r.Length, 1, Rate, false); clip.SetData(r, 0);
            voc.clip = clip;
            voc.volume = loud; voc.pitch = 1f;
            // The time spent waiting for the rumble is taken off the delay, so the sound still
            // arrives on time.
            voc.PlayDelayed(Mathf.Max(0, delay - (Time.realtimeSinceStartup - asked)));
        }

        private AudioSource Voice()
        {
            foreach (AudioSource a in voices) if (a != null && !a.isPlaying) return a;
            GameObject go = new GameObject("NaturalWeather thunder");
            // A pooled source is 2D with no doppler, survives scene loads, and is registered with
            // Hush.
            DontDestroyOnLoad(go);
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 0; src.playOnAwake = false; src.loop = false; src.dopplerLevel = 0;
            Hush.Add(src); voices.Add(src);
            return src;
        }

        private static float[] Rumble(float[] dist, float[] len, float[] wt, float nearest, int seed)
        {
            // As long as the farthest segment takes to be heard, plus a tail.
            float end = nearest;
            for (int i = 0; i < dist.Length; i++) if (dist[i] > end) end = dist[i];
            const float SoundSpeed = 343f;
            // The length is the spread of arrival times plus 3.5 s, capped at 14 s. For example
            // segments from 2 to 6 km give 11.7 + 3.5, capped to 14 s.
            int outLen = (int)(Mathf.Min(14f, (end - nearest) / SoundSpeed + 3.5f) * Rate);
            float[] outv = new float[outLen];
            System.Random rng = new System.Random(seed);

            // Each segment adds a short pulse when its sound arrives, longer and weaker the farther it is.
            for (int i = 0; i < dist.Length; i++)
            {
                if (len[i] <= 0) continue;
                // Each segment's pulse starts at its arrival after the nearest, in samples.
                int idx = (int)((dist[i] - nearest) / SoundSpeed * Rate);
                float natural = 0.004f * (1f + dist[i] / 1500f);
                // The ramp lasts 4 ms up close and grows with distance, 12 ms at 3 km, never under
                // 4 samples.
                int rampIn = Mathf.Max(4, (int)(natural * Rate));
                // Longer and heavier segments are louder, and loudness falls as 1 / distance.
                float amp = len[i] * (0.5f + 0.5f * wt[i]) / dist[i];
                for (int k = 0; k < rampIn && idx + k < outLen; k++)
                {
                    float v = (float)k / rampIn;
                    // Each pulse ramps from +amp down to -amp.
                    outv[idx + k] += amp * (1f - 2f * v);
                }
            }

            // The air takes the highs away, the more the farther.
            float air = 3500f / (1f + nearest / 1200f);
            float pass = Mathf.Exp(-2f * Mathf.PI * air / Rate);
            for (int round = 0; round < 2; round++)
            {
                float z = 0;
                for (int j = 0; j < outLen; j++) { z = (1 - pass) * outv[j] + pass * z; outv[j] = z; }
            }

            // Filtered noise shaped by the pulses' envelope, plus a fading floor of it.
            float[] envelope = new float[outLen];
            float env = 0, release = Mathf.Exp(-4f / Rate);
            // The envelope follows the pulses' peaks and releases with a 0.25 s time constant.
            for (int j = 0; j < outLen; j++) { env = Mathf.Max(Mathf.Abs(outv[j]), env * release); envelope[j] = env; }
            // The noise is low-passed twice at 90 Hz.
            float low1 = 0, low2 = 0, noisePass = Mathf.Exp(-2f * Mathf.PI * 90f / Rate);
            float pulsePeak = 1e-9f;
            for (int j = 0; j < outLen; j++) pulsePeak = Mathf.Max(pulsePeak, Mathf.Abs(outv[j]));
            for (int j = 0; j < outLen; j++)
            {
                float noise = (float)(rng.NextDouble() * 2 - 1);
                low1 = (1 - noisePass) * noise + noisePass * low1;
                low2 = (1 - noisePass) * low1 + noisePass * low2;
                // The floor decays with a 2.2 s time constant and scales with the loudest pulse.
                outv[j] += low2 * 14f * envelope[j] + low2 * 3f * pulsePeak * Mathf.Exp(-j / (Rate * 2.2f));
            }

            // A few echoes.
            foreach (int ms in new int[] { 948, 1565, 2491 })
            {
                // Offsets are in samples. The pass runs forward in place, so each echo is echoed
                // again.
                for (int j = ms; j < outLen; j++) outv[j] += 0.33f * outv[j - ms];
            }

            // Normalised, with the last second faded out.
            float peak = 1e-9f;
            for (int j = 0; j < outLen; j++) peak = Mathf.Max(peak, Mathf.Abs(outv[j]));
            int fadeLen = Math.Min(outLen, Rate);
            for (int j = 0; j < outLen; j++)
            {
                float fade = j > outLen - fadeLen ? (float)(outLen - j) / fadeLen : 1f;
                // Scaled to a 0.9 peak, with the last second (or all of a shorter clip) faded out
                // linearly.
                outv[j] = outv[j] / peak * 0.9f * fade;
            }
            return outv;
        }
    }
}
