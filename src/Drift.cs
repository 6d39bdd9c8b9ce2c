namespace NaturalWeather
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Snow lifted off the ground by the wind. One Unity particle system covering a
    /// 36 m square around the main camera (maximum 32,000 tufts at once, alpha blended,
    /// drawn stretched along their own flight, fading in and out over their life).
    ///
    /// It does not choose its own wind: it asks the provider for the wind 10 m above the ground
    /// and lifts snow only where that wind beats the snow's threshold, which is set by the temperature
    /// and by how fresh the snow is, and only where there is snow lying.
    ///
    /// The drift is made of streamers: each sits at its own place across the wind, wanders a few metres
    /// either way, and beats on and off at its own slow pace. Every tuft leaves with a speed of its own,
    /// 55% to 105% of half the wind, a little faster the higher it starts, and a small random lift.
    /// Tufts near a streamer's centre are more opaque than those at its edge, and each is tinted by the
    /// light on the snow.
    /// </summary>
    public sealed class Drift : MonoBehaviour
    {
        /// <summary>A sentence on the drift, for the Adjustments window.</summary>
        public static string Report = "";

        /// <summary>The half-side of the square around the main camera the tufts are placed in: 36 m.</summary>
        const float Area = 36f;

        /// <summary>How opaque a tuft is drawn, least and most.</summary>
        static float alphaLo = 0.16f, alphaHi = 0.42f;

        /// <summary>A tuft's size in metres, least and most.</summary>
        static float sizeLo = 0.18f, sizeHi = 0.7f;

        /// <summary>How dark the darkest tuft is against the light on the snow.</summary>
        static float shadeLo = 0.78f;

        /// <summary>Tufts per second at full drift strength.</summary>
        static float rate = 11000f;

        /// <summary>How much longer than its width a tuft is drawn.</summary>
        static float stretch = 3f;

        /// <summary>Along the wind, the faster the tuft, the longer it is drawn.</summary>
        static float speedStretch = 0.0625f;

        /// <summary>How many streamers the drift is made of.</summary>
        const int Streamers = 9;

        UnityEngine.GameObject holder;
        ParticleSystem grains;
        ParticleSystemRenderer drawn;
        Material mat;
        readonly float[] streamWay = new float[Streamers];
        readonly float[] streamPhase = new float[Streamers];
        readonly float[] streamBeat = new float[Streamers];

        /// <summary>How much snow lifts right now, 0 to 1, eased toward what the wind and snow allow. 0 with no
        /// atmosphere, in the map, with lying snow off, or with no drifting here.</summary>
        float strength;

        /// <summary>The drift's own clock: what the streamers' beats and wanders ride on.</summary>
        float clock;

        /// <summary>Tufts owed toward the next frame, so the rate holds whatever the frame rate.</summary>
        float owed;

        void Start()
        {
            var shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? UnityEngine.Shader.Find("Particles/Alpha Blended");
            if (shader == null)
            {
                Report = "drifting snow cannot be drawn: the game's particle shader was not found";
                // Disabled, LateUpdate never runs and the report keeps this sentence.
                enabled = false;
                return;
            }

            mat = new Material(shader)
            {
                name = "NaturalWeather drifting snow",
                mainTexture = Grain(),
                renderQueue = 3100
            };

            holder = new UnityEngine.GameObject("NaturalWeather drifting snow")
            {
                layer = 0
            };
            grains = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared, so it holds nothing while it is set up. It is started only at
            // the end of Start.
            grains.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // every tuft is put down deliberately in LateUpdate().
            var main = grains.main;
            main.loop = true;
            main.playOnAwake = false;
            // In world space a tuft stays where it was put as the camera moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.maxParticles = 32000;
            main.gravityModifier = 0f;
            main.startLifetime = 2f;

            var emission = grains.emission;
            emission.enabled = true;
            // No tufts of its own: only the Emit calls below make any.
            emission.rateOverTime = 0f;
            var shape = grains.shape;
            shape.enabled = false;

            var noise = grains.noise;
            noise.enabled = true;

            // mildly: small tangles on top of the flight the wind gives each tuft.
            noise.strength = 0.35f;
            noise.frequency = 0.6f;
            noise.scrollSpeed = 0.4f;
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;

            // fades in over the first 15% of its life and back out over the last 30%, so no tuft pops in or out.
            var color = grains.colorOverLifetime;
            color.enabled = true;

            var shade = new Gradient();
            shade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f)
                });
            color.color = shade;

            drawn = holder.GetComponent<ParticleSystemRenderer>();
            drawn.sharedMaterial = mat;
            drawn.renderMode = ParticleSystemRenderMode.Stretch;
            drawn.lengthScale = stretch;
            drawn.velocityScale = speedStretch;
            drawn.cameraVelocityScale = 0f;
            drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            drawn.receiveShadows = false;
            drawn.minParticleSize = 0f;
            drawn.maxParticleSize = 0.05f;

            // the streamers: spread evenly across the square, each with its own phase and beat.
            for (var s = 0; s < Streamers; s++)
            {
                // Nine stations 8 m apart, from -32 m to +32 m across the wind.
                streamWay[s] = (((s + 0.5f) / Streamers) * 2f - 1f) * Area;
                streamPhase[s] = (float)luck.NextDouble() * 6.283f;
                // 0.15 to 0.4 beats a second, one every 2.5 to 6.7 s.
                streamBeat[s] = 0.15f + 0.25f * (float)luck.NextDouble();
            }

            grains.Play();
        }

        void OnDestroy()
        {
            if (holder != null) Destroy(holder);

            // The material and its grain were made here, so they are not freed along with the holder.
            if (mat != null) { Destroy(mat.mainTexture); Destroy(mat); }
        }

        void LateUpdate()
        {
            if (grains == null) return;

            // Clamped so a long frame or a pause neither releases a burst of tufts nor jumps the
            // streamers' clock: a 0.5 s frame counts as 0.1 s.
            var dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            clock += dt;

            var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            var body = FlightGlobals.currentMainBody;
            var want = 0f;
            var speed = 0f;

            // the wind speed the snow must beat before it lifts.
            var lift = 0f;

            // the wind the tufts are carried by.
            var gust = UnityEngine.Vector3.zero;

            // the local up, for laying the streamers across the wind.
            var localUp = UnityEngine.Vector3.up;
            var terrain = 0d;

            var alive = Weather.On != null && Weather.On.Value && Weather.LyingSnow != null && Weather.LyingSnow.Value
                && cam != null && body != null && body.atmosphere && !MapView.MapIsEnabled;
            var at = cam != null ? cam.transform.position : UnityEngine.Vector3.zero;

            if (alive)
            {
                var lat = body.GetLatitude(at, false);
                var lon = body.GetLongitude(at, false);
                var alt = body.GetAltitude(at);
                terrain = body.TerrainAltitude(lat, lon, true);

                // over the sea the ground is the water's surface.
                if (body.ocean && terrain < 0d) terrain = 0d;

                var height = (float)(alt - terrain);
                var world = World.Of(body);

                // only close to the ground.
                if (world != null && height < 60f)
                {
                    var now = Planetarium.GetUniversalTime();
                    Vector3d east, north, up;
                    Provider.Axes(body, at, out east, out north, out up);
                    localUp = (UnityEngine.Vector3)up;

                    // the wind 10 m above the ground.
                    var wind10 = Provider.Local(world, lat, lon, terrain + 10d, 10f, now, true);
                    speed = new UnityEngine.Vector2(wind10.x, wind10.y).magnitude;
                    gust = (UnityEngine.Vector3)(east * wind10.x + north * wind10.y) * 0.5f;

                    // the threshold: lower for fresh snow, higher near melting, never when warm.
                    var air = Snow.TemperatureHere > 0f ? Snow.TemperatureHere : 300f;
                    // Below 272.15 K the threshold runs from 7.7 m/s for old snow to 4.5 m/s for
                    // fresh. Up to 273.65 K it is 9.9 m/s, and above that it is 1e6, which no wind
                    // reaches and the report reads as too warm. No temperature (0 or below) counts
                    // as 300 K.
                    lift = air < 272.15f ? Mathf.Lerp(7.7f, 4.5f, Snow.FreshHere) : air < 273.65f ? 9.9f : 1e6f;

                    // full with 4 cm of snow lying and a wind 6 m/s above the threshold.
                    want = Mathf.Clamp01((Snow.DeepHere - 1f) / 3f) * Noise.Smooth(lift, lift + 6f, speed);
                }
            }

            // eased in and out, quick to catch a gust, never a switch-off.
            strength += (want - strength) * UnityEngine.Mathf.Min(1f, dt / 2f);
            Report = strength < 0.005f
                ? "none (" + (lift > 100000f
                    ? "too warm"
                    : "the wind at 10 m " + speed.ToString("F1") + " m/s against the snow's " + lift.ToString("F1")
                        + "; " + Snow.DeepHere.ToString("F1") + " cm lying") + ")"
                : "drifting, " + Mathf.RoundToInt(100f * strength).ToString() + "% (the wind at 10 m " + speed.ToString("F1")
                    + " m/s against the snow's " + lift.ToString("F1") + "), " + grains.particleCount.ToString() + " tufts in the air";

            // Same 0.005 cut as the report above. A wind under 0.1 m/s gives no direction to
            // normalize.
            if (strength < 0.005f || gust.sqrMagnitude < 0.01f) return;

            // along the wind, and across it for the streamers' stations.
            var along = gust.normalized;
            var facing = UnityEngine.Vector3.Cross(localUp, along);
            var lit = Rain.SnowLit;
            // The fraction carries to the next frame. At full strength and 50 frames a second this
            // owes 220 tufts a frame; with dt at most 0.1 s it never owes more than 1100, under
            // the 1500 cap.
            owed += strength * rate * dt;
            var born = Mathf.Min(1500, (int)owed);
            owed -= born;
            var each = new ParticleSystem.EmitParams();
            for (var k = 0; k < born; k++)
            {
                var s = luck.Next(Streamers);

                // each streamer beats on and off at its own pace.
                var beat = 0.5f + 0.5f * Mathf.Sin(clock * streamBeat[s] * 6.283f + streamPhase[s]);
                // Kept with chance beat squared, and a refused tuft is not owed again. Averaged
                // over a beat that keeps 37.5% of the rate.
                if ((float)luck.NextDouble() > beat * beat) continue;

                // where: along the wind anywhere in the square, across it at the streamer's station, with its
                // slow wander and a little spread; then the ground under it, if it is level enough and not a vessel.
                var where = ((float)luck.NextDouble() * 2f - 1f) * Area;
                var spread = 0.8f * Gauss();
                var across = streamWay[s] + 3f * Mathf.Sin(clock * 0.13f + streamPhase[s] + where * 0.05f) + spread;
                var point = at + along * where + facing * across;
                // Cast from 80 m above the camera's ground height and 200 m down. A tuft whose
                // cast misses, meets a slope steeper than about 53° or meets a vessel is dropped
                // and not owed again.
                if (Physics.Raycast(point + localUp * (float)(terrain + 80d - body.GetAltitude(point)),
                    -localUp, out var ground, 200f, 32769, UnityEngine.QueryTriggerInteraction.Ignore)
                    && UnityEngine.Vector3.Dot(ground.normal, localUp) >= 0.6f
                    && ground.collider.GetComponentInParent<Part>() == null)
                {
                    // how high above the ground it starts: exponential, higher with a stronger drift.
                    var up = -Mathf.Log(1f - 0.999f * (float)luck.NextDouble()) * (0.06f + 0.25f * strength * strength);
                    each.position = ground.point + localUp * (0.02f + up);

                    // its start: a share of the wind, a little faster the higher it starts, and a small lift.
                    var share = 0.55f + 0.5f * (float)luck.NextDouble();
                    // The gust is already half the wind. Tufts starting 0.5 m or higher leave 1.4
                    // times faster.
                    each.velocity = gust * share * (1f + 0.4f * Mathf.Clamp01(up / 0.5f)) + localUp * (0.25f * Gauss());

                    each.startSize = sizeLo + (sizeHi - sizeLo) * (float)luck.NextDouble();
                    each.startLifetime = 1.2f + 1.8f * (float)luck.NextDouble();

                    // more opaque near the streamer's centre than at its edge.
                    var centre = 0.45f + 0.55f * Mathf.Exp(-spread * spread / 0.5f);
                    var alpha = (alphaLo + (alphaHi - alphaLo) * (float)luck.NextDouble())
                        * centre * Mathf.Clamp01(strength * 1.5f);

                    // a little darker the lower it starts.
                    var shade = Mathf.Lerp(shadeLo, 0.97f, (float)luck.NextDouble())
                        * Mathf.Lerp(0.85f, 1f, Mathf.Clamp01(up / 0.08f));
                    each.startColor = new UnityEngine.Color(lit.r * shade, lit.g * shade, lit.b * shade, alpha);
                    grains.Emit(each, 1);
                }
            }
        }

        // a unit normal, for the spread of the tufts.
        System.Random luck = new System.Random(1729);
        float Gauss()
        {
            // 1 - NextDouble lies in (0, 1], so the log never sees zero.
            var u = 1 - luck.NextDouble();
            var v = luck.NextDouble();
            return (float)(System.Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * v));
        }

        /// <summary>White, fading to transparent at the rim: a wisp is diffuse, not a hard grain.</summary>
        static Texture2D Grain()
        {
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, true)
            {
                name = "NaturalWeather drifting grain",
                wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color[32 * 32];
            for (var y = 0; y < 32; y++)
                for (var x = 0; x < 32; x++)
                {
                    var cx = (x + 0.5f) / 32f * 2f - 1f;
                    var cy = (y + 0.5f) / 32f * 2f - 1f;
                    var r2 = cx * cx + cy * cy;
                    // 1 at the centre and 0 at the rim of the inscribed circle. At r2 = 0.25 it is
                    // about 0.31. The corners clamp to 0.
                    var a = Mathf.Clamp01(Mathf.Exp(-r2 * 3.5f) * (1f - r2));
                    px[y * 32 + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels(px);
            // Builds the mipmaps and drops the CPU copy, so the pixels cannot be set again.
            t.Apply(true, true);
            return t;
        }
    }
}
