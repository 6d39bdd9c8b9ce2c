using System;
using System.Collections.Generic;
using Keystone;
using UnityEngine;

namespace NaturalWeather {
    /// <summary>
    /// Solid weather made as particles: stones of hail, and ice pellets,
    /// drawn in a box that follows the camera and falling with the wind.
    /// Large stones can break extended panels on ships in the storm.
    /// </summary>
    public sealed class Hail : MonoBehaviour {
        static public string Report = "";

        GameObject follower;
        ParticleSystem stones, grains;
        Material stoneMat, grainMat;
        Texture2D ball;
        AudioSource clatter;
        AudioLowPassFilter clatterMuffle;
        AudioClip clatterClip;
        float breaksAt;
        const float Box = 22f;
        float owedStones, owedGrains;

        void Start() {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Alpha Blended");
            if (shader == null) {
                Report = "Hail cannot be drawn: the game's particle shader was not found.";
                enabled = false;
                return;
            }
            ball = MakeBall();
            stoneMat = new Material(shader) { mainTexture = ball, renderQueue = 3100, name = "NaturalWeather hail" };
            grainMat = new Material(shader) { mainTexture = ball, renderQueue = 3100, name = "NaturalWeather pellets" };

            follower = new GameObject("NaturalWeather hail");
            stones = Make("hail", stoneMat, 4000, 0.4f);
            grains = Make("pellets", grainMat, 6000, 0.45f);
        }

        ParticleSystem Make(string name, Material mat, int most, float bounce) {
            GameObject host = new GameObject(name);
            host.transform.SetParent(follower.transform, false);
            host.layer = 0;

            ParticleSystem ps = host.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing; it is stopped and cleared so setup
            // starts empty, and it plays only at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.maxParticles = most;
            main.startLifetime = 4f;
            main.gravityModifier = 0f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);

            // A slab above the camera, moved every late update so it is
            // always around the player.
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(Box, 1f, Box);

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;

            // The weather moves with the air.
            ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.World;

            ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.dampen = 1f;
            limit.space = ParticleSystemSimulationSpace.World;

            ParticleSystem.CollisionModule coll = ps.collision;
            coll.enabled = true;
            // In World, so they bounce off the ground and the scenery.
            coll.type = ParticleSystemCollisionType.World;
            coll.mode = ParticleSystemCollisionMode.Collision3D;
            coll.quality = ParticleSystemCollisionQuality.Medium;
            coll.collidesWith = 32769; // layers 0 and 15
            coll.bounce = new ParticleSystem.MinMaxCurve(bounce * 0.6f, bounce * 1.2f);
            coll.dampen = new ParticleSystem.MinMaxCurve(0.25f);
            coll.lifetimeLoss = new ParticleSystem.MinMaxCurve(0.35f);
            coll.radiusScale = 0.5f;
            coll.sendCollisionMessages = false;
            coll.maxCollisionShapes = 64;
            coll.enableDynamicColliders = true;

            ParticleSystemRenderer r = host.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.lengthScale = 1f;
            // A stone at 22 m/s gets a tenth of a unit longer.
            r.velocityScale = 1f / 220f;
            // Camera motion does not lengthen streaks; it is already in the relative motion.
            r.cameraVelocityScale = 0f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.minParticleSize = 0f;
            r.maxParticleSize = 0.02f;

            // World-space particles have to move with the floating origin.
            try { FloatingOrigin.RegisterParticleSystem(ps); } catch (Exception) { }

            ps.Play();
            return ps;
        }

        void OnDestroy() {
            foreach (ParticleSystem ps in new[] { stones, grains }) {
                if (ps == null) continue;
                try { FloatingOrigin.UnregisterParticleSystem(ps); } catch (Exception) { }
            }
            if (clatter != null) Destroy(clatter.gameObject);
            if (clatterClip != null) Destroy(clatterClip);
            if (follower != null) Destroy(follower);
            if (stoneMat != null) Destroy(stoneMat);
            if (grainMat != null) Destroy(grainMat);
            if (ball != null) Destroy(ball);
        }

        void LateUpdate() {
            if (follower == null) return;

            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            CelestialBody body = FlightGlobals.currentMainBody;
            // When inactive the amounts stay zero, so Feed stops emitting and the sound fades out.
            bool active = cam != null && body != null && body.atmosphere && Weather.On && Weather.Rain && Model.Allowed(body) && !MapView.MapIsEnabled;

            float stonesHere = 0, stoneSize = 0, pelletsHere = 0;
            Vector3 wind = Vector3.zero, down = Vector3.down;
            Vector3 camera = cam != null ? cam.transform.position : Vector3.zero, mover = Vector3.zero;
            Vessel vessel = FlightGlobals.ActiveVessel;
            // 4e6 is 2000 squared: only a vessel within 2 km of the camera lends its surface
            // velocity, otherwise the view is treated as still.
            if (vessel != null && cam != null && (vessel.CoMD - camera).sqrMagnitude < 4e6) mover = vessel.srf_velocity;

            if (active) {
                double lat = body.GetLatitude(camera), lon = body.GetLongitude(camera), alt = body.GetAltitude(camera);
                World world = World.Of(body);
                double now = Planetarium.GetUniversalTime();
                WeatherHere h = Model.Here(world, lat, lon, now);

                // Stones fall from just under the top of the low deck.
                float falling = h.Low.Cover > 0.05f ? Noise.Smooth(h.Low.Top, h.Low.Top - 400f, (float)alt) : 1f;
                stonesHere = h.Hail * falling;
                stoneSize = h.HailSize;
                pelletsHere = h.Rain * h.Pellets * (h.Low.Cover > 0.05f ? Noise.Smooth(h.Low.Top, h.Low.Base, (float)alt) : 1f);

                Provider.Axes(body, camera, out Vector3d east, out Vector3d north, out Vector3d up);
                down = -(Vector3)up;

                Column column = Model.ColumnAt(world, lat, lon, now);
                double ground = body.TerrainAltitude(lat, lon, true);
                // Over sea the ground is taken as sea level, and Max(1, ...) keeps the height
                // above it at least 1 m.
                if (body.ocean && ground < 0) ground = 0;
                Vector3 mean = Model.Mean(column, alt, (float)Math.Max(1, alt - ground));
                // The mean wind's x is eastward and its y northward.
                wind = (Vector3)(east * mean.x + north * mean.y);
            }

            float still = Noise.Smooth(80f, 55f, mover.magnitude);
            follower.transform.position = camera;
            // An identity rotation keeps the slab offsets in world axes, matching the world
            // velocities.
            follower.transform.rotation = Quaternion.identity;

            // Bigger stones fall faster and are drawn wider.
            float fall = 4.4f * Mathf.Sqrt(Mathf.Max(stoneSize, 4f));
            // Width goes with size: 20 mm gives 0.03 and the 6 mm floor gives 0.009, under the
            // renderer's 0.02 screen cap.
            Feed(stones, ref owedStones, stonesHere * still, fall, Mathf.Max(stoneSize, 6f) * 0.0015f, 420, wind, down, mover);
            Feed(grains, ref owedGrains, pelletsHere * still, 9f, 0.007f, 2600, wind, down, mover);

            // Tinted with the light the snow gets.
            Color c = Rain.SnowLit;
            stoneMat.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, 0.5f));
            grainMat.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, 0.32f));

            // A stone amount of 1 at 14 mm or more gives full loudness; pellets count for 0.35 of
            // theirs.
            Sound(Mathf.Max(stonesHere * Mathf.Clamp01(stoneSize / 20f + 0.3f), pelletsHere * 0.35f), stoneSize);
            if (active && Weather.HailBreaks != null && Weather.HailBreaks) Breaks(body);

            Report = stonesHere > 0.02f ? "Hail here, stones of " + Mathf.RoundToInt(stoneSize) + " mm."
                   : pelletsHere > 0.02f ? "Ice pellets here."
                   : "";
        }

        // Each system is given the world velocity of its fall in the wind,
        // and its slab is set upstream of the camera so what it emits
        // passes through the view.
        void Feed(ParticleSystem ps, ref float owed, float amount, float fall, float across, float most, Vector3 wind, Vector3 down, Vector3 camVel) {
            ParticleSystem.EmissionModule emission = ps.emission;
            // Clearing the debt keeps a backlog from bursting out when the weather comes back.
            if (amount < 0.01f) { emission.rateOverTime = 0f; owed = 0f; return; }

            Vector3 world = wind + down * fall;
            Vector3 relative = world - camVel;
            // Well under the diagonal of the box, or it would teleport.
            float life = Mathf.Clamp(Box / Mathf.Max(relative.magnitude, 1f), 0.4f, 3f);

            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life + 1.2f, life + 2.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(across * 0.7f, across * 1.3f);

            // Just the one world velocity per stone: a Stretched render that
            // adds its own stream down the streak draws it twice as long.
            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = false;
            main.startSpeed = 0f;
            ParticleSystem.InheritVelocityModule inherit = ps.inheritVelocity;
            inherit.enabled = false;

            ParticleSystem.ShapeModule shape = ps.shape;
            // The 11 m slab is centred 5.5 m up the local vertical and shifted half a lifetime
            // upstream: at 11 m/s relative and a 2 s life that is 11 m back along the flow.
            shape.position = -relative * (life * 0.5f) + -down * 5.5f;
            shape.scale = new Vector3(Box, 11f, Box);

            ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
            // The pull runs along the local down, which on a round world is not the scene's -Y;
            // gravityModifier is zero for that reason.
            Vector3 gravity = down * 9.81f;
            force.x = gravity.x; force.y = gravity.y; force.z = gravity.z;

            ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
            // The pull speeds each stone up, and the limit with full dampening holds its speed
            // near 1.05 times its speed in the wind.
            limit.limit = world.magnitude * 1.05f;

            // Emitted by hand at a rate that grows with the amount and keeps
            // the box filled whatever the lifetime, at most 400 a frame.
            float density = most * Mathf.Pow(Mathf.Clamp01(amount), 0.7f) / life;
            emission.rateOverTime = 0f;
            // Fractions carry over between frames: 30 a second at 60 fps adds 0.5 a frame and
            // emits one every second frame. Anything over 400 stays owed for later frames.
            owed += density * Time.deltaTime;
            int due = Mathf.Min(400, (int)owed);
            if (due <= 0) return;
            owed -= due;

            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams {
                applyShapeToPosition = true,
                velocity = world,
            };
            ps.Emit(emit, due);
        }

        // A looped clatter that follows the amount of ice falling, lower in
        // pitch for bigger stones.
        void Sound(float amount, float size) {
            if (Hush.Paused) return;

            // Louder from inside the cabin, and silent above physics warp.
            bool cockpit = CameraManager.Instance != null && CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.IVA;
            float wanted = (float)Weather.Patter * GameSettings.AMBIENCE_VOLUME
                * Mathf.Pow(Mathf.Clamp01(amount), 0.6f) * (cockpit ? 1.5f : 1f)
                * (TimeWarp.CurrentRate > 4.1f ? 0f : 1f);

            if (wanted < 0.005f) {
                // Eased out, not cut.
                if (clatter != null && clatter.isPlaying) {
                    // Unscaled time keeps the fade at real speed under warp; at 0.5 a second full
                    // volume is gone in 2 s.
                    clatter.volume = Mathf.MoveTowards(clatter.volume, 0f, Time.unscaledDeltaTime * 0.5f);
                    if (clatter.volume <= 0) clatter.Stop();
                }
                return;
            }

            if (clatter == null) {
                GameObject host = new GameObject("NaturalWeather hail sound");
                clatter = host.AddComponent<AudioSource>();
                clatter.spatialBlend = 0f;
                clatter.loop = true;
                clatter.playOnAwake = false;
                clatter.volume = 0f;
                clatterClip = MakeClatter();
                clatter.clip = clatterClip;
                Hush.Add(clatter);
                // Muffled when heard from inside the cabin.
                clatterMuffle = host.AddComponent<AudioLowPassFilter>();
            }

            if (clatterMuffle != null) clatterMuffle.cutoffFrequency = cockpit ? 3000f : 22000f;
            if (!clatter.isPlaying) clatter.Play();
            // Rises by 0.4 a real second.
            clatter.volume = Mathf.MoveTowards(clatter.volume, wanted, Time.unscaledDeltaTime * 0.4f);
            // Pitch: 5 mm gives 1.25, 25 mm gives 0.975, 45 mm and up gives 0.7.
            clatter.pitch = Mathf.Lerp(1.25f, 0.7f, Mathf.Clamp01((size - 5f) / 40f));
        }

        // Sharp decaying sine cracks, each with a click of noise at its
        // start, laid at random through a four second loop.
        static AudioClip MakeClatter() {
            // 22050 samples a second for four seconds: 88200 mono samples.
            int len = 22050 * 4;
            float[] data = new float[len];
            // A fixed seed makes the same clip every time.
            System.Random rng = new System.Random(77123);
            for (int e = 0; e < 1040; e++) {
                int start = rng.Next(len);
                float amp = (float)(0.2 + 0.8 * rng.NextDouble() * rng.NextDouble());
                float freq = (float)(900 + 2600 * rng.NextDouble());
                // Decay in samples: about 33 to 121, that is 1.5 to 5.5 ms.
                float decay = (float)(0.0015 + 0.004 * rng.NextDouble()) * 22050f;
                for (int s = 0; s < 420; s++) {
                    // Wrapping past the end lets a crack over the loop point carry on at the
                    // start, so the loop has no seam.
                    int pos = (start + s) % len;
                    data[pos] += amp * Mathf.Exp(-s / decay) * Mathf.Sin(2f * Mathf.PI * freq * s / 22050f)
                        + (s < 6 ? amp * 0.6f * (float)(rng.NextDouble() * 2 - 1) : 0f);
                }
            }
            // Starting just above zero avoids dividing by zero on silence; the loudest sample ends
            // at 0.7.
            float peak = 0.000001f;
            for (int i = 0; i < len; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            AudioClip clip = AudioClip.Create("hail", len, 1, 22050, false);
            for (int i = 0; i < len; i++) data[i] = data[i] / peak * 0.7f;
            clip.SetData(data, 0);
            return clip;
        }

        // Stones of 20 mm and more can break extended, breakable deployable
        // parts on loaded ships under the cloud top. Checked once a second;
        // each break is shown on screen and logged.
        void Breaks(CelestialBody body) {
            if (Time.time < breaksAt) return;
            // Time.time is scaled game time, so this runs once a game second.
            breaksAt = Time.time + 1f;

            World world = World.Of(body);
            double now = Planetarium.GetUniversalTime();

            List<Vessel> near = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < near.Count; i++) {
                Vessel other = near[i];
                // Packed vessels and those around another body are skipped.
                if (other == null || other.packed || other.mainBody != body) continue;
                WeatherHere here = Model.Here(world, other.latitude, other.longitude, now);
                if (here.Hail < 0.1f || here.HailSize < 20f) continue;
                // Above the cloud top there is no hail.
                if (other.altitude > here.Low.Top) continue;
                // Hail 1 at 40 mm gives 0.2 a panel each check; at 20 mm about 0.018.
                float chancePerPanel = here.Hail * Mathf.Clamp01((here.HailSize - 18f) / 22f) * 0.2f;
                for (int p = 0; p < other.parts.Count; p++) {
                    Part part = other.parts[p];
                    if (part == null) continue;
                    // Only a panel opened out is exposed.
                    ModuleDeployablePart panel = part.FindModuleImplementing<ModuleDeployablePart>();
                    if (panel == null || !panel.isBreakable) continue;
                    if (panel.deployState != ModuleDeployablePart.DeployState.EXTENDED) continue;
                    if (UnityEngine.Random.value > chancePerPanel) continue;
                    // A panel that throws is skipped and the rest are still checked; the message
                    // and log follow only a break that returned.
                    try {
                        panel.breakPanels();
                        ScreenMessages.PostScreenMessage("Hail has broken " + part.partInfo.title + ".", 5f, ScreenMessageStyle.UPPER_LEFT);
                        Weather.Log("hail (" + Mathf.RoundToInt(here.HailSize) + " mm) broke " + part.partInfo.title + " on " + other.GetDisplayName());
                    } catch (Exception) { }
                }
            }
        }

        // A soft round stone, pale and lit on one side, fading at its edge.
        static Texture2D MakeBall() {
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "NaturalWeather ice",
            };
            for (int y = 0; y < 32; y++) {
                for (int x = 0; x < 32; x++) {
                    float dx = (x + 0.5f) / 32f * 2 - 1, dy = (y + 0.5f) / 32f * 2 - 1;
                    float d = dx * dx + dy * dy;
                    // Full alpha out to d = 5/6, fading to zero at the disc edge; the corners stay
                    // clear.
                    float a = Mathf.Clamp01((1f - d) * 6f);
                    // Brighter where dy exceeds dx; grey runs 0.78 to 1, less up to 0.12 toward
                    // the edge.
                    float g = 0.78f + 0.22f * Mathf.Clamp01(0.5f + 0.6f * (dy - dx) * 0.7f) - 0.12f * d;
                    t.SetPixel(x, y, new Color(g, g, g, a));
                }
            }
            // Making the texture unreadable drops its CPU copy, so no pixels can be set
            // afterwards.
            t.Apply(false, true);
            return t;
        }
    }
}
