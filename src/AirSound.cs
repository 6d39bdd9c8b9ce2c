/*
 * Shapes the sound of loaded craft while the camera is inside a planet's air. Each frame
 * LateUpdate tracks the camera's velocity and the local speed of sound. For every loaded, unpacked
 * vessel it works out a Doppler factor, which Pitch writes onto that vessel's own audio sources.
 * Boom watches for the listener crossing into the craft's Mach cone; a crossing makes Play
 * synthesise a fresh clip through Make and NWave and play it on a small pool of sources.
 * Per-vessel state lives in crafts, keyed by vessel id, and Forget, Release and OnDestroy give
 * every touched source back its saved pitch and Doppler level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace NaturalWeather
{
    public sealed class AirSound : MonoBehaviour
    {
        /// <summary>
        /// One audio source being bent. Base is its pitch without our factor, and Written is the
        /// pitch last set here, negative until the first write. Doppler is the smoothed factor, and
        /// DopplerLevel is the engine's own Doppler level, kept to give back.
        /// </summary>
        sealed class Heard
        {
            public AudioSource Source;
            public float DopplerLevel;
            public float Base = 1f;
            public float Written = -1f;
            public float Doppler = 1f;
        }
        /// <summary>
        /// Per-vessel state. Inside and Armed carry the boom trigger across frames, and ScanAt is
        /// the real time after which the parts are searched again for new sources.
        /// </summary>
        sealed class Craft
        {
            public bool Inside;
            public bool Armed;
            public readonly List<Heard> Sources = new List<Heard>();
            public float ScanAt = -100f;
        }
        const int Rate = 44100;
        readonly Dictionary<Guid, Craft> crafts = new Dictionary<Guid, Craft>();
        readonly HashSet<Guid> seen = new HashSet<Guid>();
        readonly List<Guid> gone = new List<Guid>();
        /// <summary>
        /// Pool of boom players: Voice creates them, up to four, and OnDestroy destroys them.
        /// </summary>
        readonly List<AudioSource> voices = new List<AudioSource>();
        Vector3 lastCam;
        bool haveCam;
        Vector3 camVelocity;
        int lastSeed;
        /// <summary>
        /// Shared buffer refilled for each part, so scanning allocates no list per part.
        /// </summary>
        static readonly List<AudioSource> scratch = new List<AudioSource>();
        /// <summary>
        /// Blends the velocity toward the frame displacement over dt plus the Krakensbane frame
        /// velocity, with weight dt·8 (about 0.13 at 60 fps). The first frame after haveCam is
        /// cleared only records the position.
        /// </summary>
        bool TrackCamera(Camera cam, float dt)
        {
            Vector3 p = cam.transform.position;
            if (haveCam && dt > 0.0001f)
            {
                Vector3 d = p - lastCam;
                // A jump of 2000 m or more in one frame (4e6 is its square) is not treated as
                // motion, so the velocity is left as it was.
                if (d.sqrMagnitude < 4e6f)
                    camVelocity = Vector3.Lerp(camVelocity,
                        d / dt + (Vector3)Krakensbane.GetFrameVelocity(),
                        Mathf.Clamp01(dt * 8f));
            }
            lastCam = p;
            haveCam = true;
            return true;
        }
        void LateUpdate()
        {
            if (Hush.Paused) return;
            float dt = Time.deltaTime;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam == null || dt <= 0f || !HighLogic.LoadedSceneIsFlight) return;
            TrackCamera(cam, dt);
            CelestialBody sb = FlightGlobals.currentMainBody;
            // Time warp above 4x, map view, airless bodies and a camera above the atmosphere all
            // switch the effect off.
            bool flying = Weather.On && (Weather.Doppler || Weather.Booms) && sb != null
                && sb.atmosphere && TimeWarp.CurrentRate <= 4.1f && Model.Allowed(sb)
                && sb.GetAltitude(cam.transform.position) < sb.atmosphereDepth
                && !MapView.MapIsEnabled;
            if (!flying)
            {
                // Clearing haveCam keeps the camera's next jump from reading as velocity.
                Release();
                haveCam = false;
                return;
            }
            double h = sb.GetAltitude(cam.transform.position);
            double p = sb.GetPressure(h);
            if (p <= 1e-4) { Release(); return; }
            double T = sb.GetTemperature(h), rho = sb.GetDensity(p, T);
            // Floored at 50 m/s, so the Mach and Doppler divisions stay bounded.
            float c = Mathf.Max(50f, (float)sb.GetSpeedOfSound(p, rho));
            Vector3 listener = cam.transform.position;
            var vessels = FlightGlobals.VesselsLoaded;
            seen.Clear();
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                if (v == null || !v.loaded || v.packed || v.parts == null) continue;
                seen.Add(v.id);
                Vector3 vel = v.srf_velocity;
                // Taken relative to the moving listener, so a camera keeping pace with a craft
                // hears no shift.
                Vector3 rel = vel - camVelocity;
                Vector3 toCam = listener - (Vector3)v.CoMD;
                float far = toCam.magnitude;
                // Within 1 m there is no direction. The vessel is already in seen, so its state
                // survives this frame unchanged.
                if (far < 1f) continue;
                // closing > 0 when flying at the ear: higher pitch
                float closing = Vector3.Dot(rel, toCam / far);
                // Moving-source Doppler c/(c − closing): at c = 340 and closing = 100 m/s, 340/240
                // ≈ 1.42, and receding at 340 gives 0.5. The denominator never drops below 0.2c,
                // and the result is clamped to 0.5–2.
                float doppler = Weather.Doppler
                    ? Mathf.Clamp(c / Mathf.Max(c - closing, 0.2f * c), 0.5f, 2f) : 1f;
                Pitch(v, doppler, dt);
                if (Weather.Booms)
                    Boom(v, vel, rel, toCam, far, c, (float)v.staticPressurekPa);
            }
            // Runs after the loop, so only vessels missing from this frame's seen set are dropped.
            Forget();
        }
        Craft Of(Vessel v)
        {
            Craft c;
            if (!crafts.TryGetValue(v.id, out c)) { c = new Craft(); crafts[v.id] = c; }
            return c;
        }
        void Pitch(Vessel v, float doppler, float dt)
        {
            Craft k = Of(v);
            // Rescans at most every 3 real seconds. Known sources are skipped, and new ones have
            // their current pitch and Doppler level saved as the values to restore.
            if (Time.realtimeSinceStartup > k.ScanAt)
            {
                k.ScanAt = Time.realtimeSinceStartup + 3f;
                var have = new HashSet<AudioSource>();
                foreach (var e in k.Sources) if (e.Source != null) have.Add(e.Source);
                foreach (Part q in v.parts)
                {
                    if (q == null) continue;
                    q.GetComponentsInChildren<AudioSource>(true, scratch);
                    foreach (var found in scratch)
                    {
                        if (found == null || have.Contains(found)) continue;
                        k.Sources.Add(new Heard { Source = found, Base = found.pitch, DopplerLevel = found.dopplerLevel });
                        have.Add(found);
                    }
                }
            }
            // Walks backwards so dead sources can be removed in place.
            for (int i = k.Sources.Count - 1; i >= 0; i--)
            {
                Heard h = k.Sources[i];
                AudioSource a = h.Source;
                if (a == null) { k.Sources.RemoveAt(i); continue; }
                // A pitch that no longer matches the last write was changed elsewhere, so it
                // becomes the new base. On the first pass the current pitch is the base.
                if (h.Written >= 0f && Mathf.Abs(a.pitch - h.Written) > 0.0001f) h.Base = a.pitch;
                else if (h.Written < 0f) h.Base = a.pitch;
                // Eased at dt·10 per frame, so the shift glides rather than steps.
                h.Doppler = Mathf.Lerp(h.Doppler, doppler, Mathf.Clamp01(dt * 10f));
                // Unity's own Doppler is turned off while this one applies; its last non-zero
                // level is kept for Restore.
                if (a.dopplerLevel != 0f) { h.DopplerLevel = a.dopplerLevel; a.dopplerLevel = 0f; }
                // Factors within 0.002 of 1 write exactly the base pitch.
                float w = h.Base * (Mathf.Abs(h.Doppler - 1f) < 0.002f ? 1f : h.Doppler);
                a.pitch = w; h.Written = w;
            }
        }
        static void Restore(Craft k)
        {
            foreach (var e in k.Sources)
            {
                if (e.Source == null) continue;
                // The base goes back only if the pitch is still what was written here, which
                // leaves another writer's change in place.
                if (e.Written >= 0f && Mathf.Abs(e.Source.pitch - e.Written) < 0.0001f)
                    e.Source.pitch = e.Base;
                e.Source.dopplerLevel = e.DopplerLevel;
            }
            k.Sources.Clear();
        }
        void Forget()
        {
            gone.Clear();
            // Ids are gathered first, since the dictionary cannot change while it is enumerated.
            foreach (var kv in crafts) if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var id in gone) { Restore(crafts[id]); crafts.Remove(id); }
        }
        void Release()
        {
            foreach (var k in crafts.Values) Restore(k);
            crafts.Clear();
        }
        void OnDestroy()
        {
            Release();
            foreach (var voice in voices) if (voice != null) { if (voice.clip != null && voice.clip.name == "Natural Weather boom") Destroy(voice.clip); Destroy(voice.gameObject); }
            voices.Clear();
        }
        void Boom(Vessel v, Vector3 going, Vector3 rel, Vector3 toCam, float far, float c, float pressureKpa)
        {
            // Length is the largest vessel dimension, at least 3 m. The id is the low 16 bits of
            // the persistent id and is mixed into the noise seed.
            Boom(Of(v), v.GetDisplayName(), Mathf.Max(3f, Mathf.Max(v.vesselSize.x, Mathf.Max(v.vesselSize.y, v.vesselSize.z))),
                (int)v.persistentId & 65535, v.CoMD, going, rel, toCam, far, c, pressureKpa);
        }
        void Boom(Craft k, string name, float length, int id, Vector3 at, Vector3 going, Vector3 rel, Vector3 toCam, float far, float c, float pressureKpa)
        {
            float speed = going.magnitude;
            float mach = speed / Mathf.Max(c, 1f);
            // There is no boom below Mach 1.02, when the listener nearly keeps pace with the
            // craft, or beyond 25 km. Disarming needs Mach under 0.97 or a closer pace, so
            // hovering near Mach 1 cannot refire.
            if (mach < 1.02f || rel.magnitude < 0.7f * speed || far > 25000f)
            {
                k.Inside = false;
                if (mach < 0.97f || rel.magnitude < 0.5f * speed) k.Armed = false;
                return;
            }
            // The Mach cone's half-angle μ has sin μ = 1/M, and the cone trails behind the craft.
            float sinCone = 1f / mach;
            Vector3 d = going / speed;
            float a = Vector3.Dot(toCam, d);                   // negative once behind
            // Squared cosine of the angle between the heading and the line to the camera.
            float side2 = a * a / (far * far);
            // Inside means behind the craft and within μ of the rear axis: at Mach 2, μ = 30°, so
            // the squared cosine must exceed 0.75.
            bool inside = a < 0f && side2 > 1f - sinCone * sinCone;
            // Rearm only after the listener is comfortably outside again.
            if (!inside && (a > 0f || side2 < (1f - sinCone * sinCone) * 0.95f)) k.Armed = true;
            // Fires once, on the frame the listener crosses into the cone while armed.
            if (inside && !k.Inside && k.Armed)
            {
                k.Armed = false;
                Play(name, id, at, toCam, far, length, mach, c, pressureKpa);
            }
            k.Inside = inside;
        }
        void Play(string name, int id, Vector3 at, Vector3 toCam, float far, float length, float mach, float c, float pressureKpa)
        {
            // M² − 1 is floored at 0.01, so the powers below stay finite just above Mach 1.
            float s = Mathf.Max(0.01f, mach * mach - 1f);
            // A 20 m craft at 2000 m, Mach 2, sea-level pressure: 9 × 0.0316 × 1.147 × 1 ≈ 0.33
            // before ship volume. Thinner air lowers it through the square root of the pressure
            // ratio.
            float volume = 9f * Mathf.Pow(length / far, 0.75f) * Mathf.Pow(s, 0.125f)
                * Mathf.Sqrt(Mathf.Clamp01(Mathf.Max(pressureKpa, 0f) / 101.325f));
            volume = Mathf.Clamp01(volume) * GameSettings.SHIP_VOLUME;
            if (volume < 0.01f) return;
            // N-wave duration in seconds: the same case gives 0.32·2·6.69·9.46 / (340·1.51) ≈
            // 0.079 s, clamped to 0.03–0.45 s.
            float wave = Mathf.Clamp(0.32f * mach * Mathf.Pow(far, 0.25f) * Mathf.Pow(length, 0.75f)
                / (c * Mathf.Pow(s, 0.375f)), 0.03f, 0.45f);
            // A new seed for each boom, so repeated booms from one craft differ.
            int seed = ++lastSeed + id;
            var clip = Make(wave, far, seed);
            var voice = Voice();
            // Each clip is made fresh, so the reused voice's old boom clip is destroyed first.
            if (voice.clip != null && voice.clip.name == "Natural Weather boom") Destroy(voice.clip);
            voice.clip = clip;
            // A little toward the source: the arrival is the loudest part, and it ought
            // to come from overhead rather than from the camera's own height.
            voice.transform.position = at + toCam - toCam / far * 30f;
            voice.volume = volume;
            voice.pitch = 1f;
            voice.Play();
        }
        /// <summary>
        /// Returns an idle pooled source, or creates one while there are fewer than four. After
        /// that the first one is taken over even while it plays.
        /// </summary>
        AudioSource Voice()
        {
            foreach (var voice in voices)
                if (voice != null && !voice.isPlaying) return voice;
            if (voices.Count >= 4) return voices[0];
            var go = new GameObject("Natural Weather boom");
            go.transform.SetParent(transform, false);
            var added = go.AddComponent<AudioSource>();
            added.playOnAwake = false;
            added.dopplerLevel = 0f;
            added.spatialBlend = 0.6f;
            added.spread = 120f;
            added.rolloffMode = AudioRolloffMode.Custom;
            added.maxDistance = 50000f;
            // Flat rolloff: distance is already in the volume Play computes, so it must not be
            // applied twice.
            added.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            Hush.Add(added);
            voices.Add(added);
            return added;
        }
        /// <summary>
        /// Builds a mono 44.1 kHz clip: a main N-wave plus a weaker echo, then low-passed noise
        /// rumble, a distance-dependent low-pass, drift removal and normalisation to a 0.95 peak.
        /// </summary>
        static AudioClip Make(float wave, float far, int seed)
        {
            var rng = new System.Random(seed);
            float tail = 1.6f;
            int n = (int)((wave + tail) * Rate);
            float[] s = new float[n];
            float atm = Mathf.Clamp01(far / 8000f);
            // The shock front's rise time grows with distance up to 8 km, from 0.04 ms close in to
            // 1.54 ms at 8 km or more.
            float rise = 0.00004f + 0.0015f * atm * atm;
            // A second wave at 0.55 strength, arriving 6–26 ms later.
            float second = 0.006f + 0.02f * (float)rng.NextDouble();
            const float w2 = 0.55f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                s[i] = NWave(t, wave, rise) + w2 * NWave(t - second, wave, rise * 1.6f);
            }
            // Tail turbulence.
            float a = 0f, b = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float w = (float)(rng.NextDouble() * 2 - 1);
                // Two cascaded one-pole low-passes turn the white noise into a low rumble.
                a += 0.02f * (w - a); b += 0.02f * (a - b);
                // Decays with a 0.55 s time constant and fades in over the first 10 ms.
                s[i] += 3.2f * b * Mathf.Exp(-t / 0.55f) * Mathf.Clamp01(t / 0.01f);
            }
            // The air soaks up top first, with distance.
            float hz = Mathf.Clamp(9000f * Mathf.Pow(400f / Mathf.Max(far, 400f), 0.8f), 600f, 9000f);
            // One-pole coefficient for that cutoff; two passes give a steeper slope.
            float al = 1f - Mathf.Exp(-2f * Mathf.PI * hz / Rate);
            float x = 0f, y = 0f, peak = 1e-6f;
            for (int i = 0; i < n; i++) { x += (s[i] - x) * al; y += (x - y) * al; s[i] = y; peak = Mathf.Max(peak, Mathf.Abs(y)); }
            // Slow drift must be removed before leveling, or it soaks the level.
            float dc = 0f;
            for (int i = 0; i < n; i++)
            {
                // Tracks the slow mean at 0.0036 per sample, about a 6 ms time constant, and
                // subtracts it.
                dc += (s[i] - dc) * 0.0036f;
                s[i] -= dc;
            }
            // Peak is measured again after drift removal, and the 1e-6 floor keeps a silent buffer
            // from dividing by zero.
            peak = 1e-6f;
            foreach (float q in s) peak = Mathf.Max(peak, Mathf.Abs(q));
            for (int i = 0; i < n; i++) s[i] = s[i] / peak * 0.95f;
            var clip = AudioClip.Create("Natural Weather boom", n, 1, Rate, false);
            clip.SetData(s, 0);
            return clip;
        }
        static float NWave(float t, float wave, float rise)
        {
            if (t < 0 || t > wave + rise * 4) return 0f;
            // front and back are tanh steps centred at 2·rise and wave + 2·rise. Between them the
            // profile falls linearly from +1 to −1, giving the N shape.
            float front = 0.5f + 0.5f * (float)Math.Tanh((t - rise * 2) / rise);
            float back  = 0.5f + 0.5f * (float)Math.Tanh((t - wave - rise * 2) / rise);
            float profile = 1f - 2f * Mathf.Clamp01(t / wave);     // compression then rarefaction
            return front * profile * (1f - back);
        }
    }
}
