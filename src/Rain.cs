/*
 * Draws rain, snow, ice-pellet-thinned rain and blowing dust around the flight camera, and plays
 * matching rain, wind and airflow sounds. Each LateUpdate samples the weather model at the camera
 * and moves a follower object, which holds the drops, flakes and dust particle systems, onto the
 * camera. Feed then sets each system's rate, lifetime, velocity and spawn box, and Lamps adds
 * extra lit drops around up to four nearby lights. LateUpdate also stores the rain amount and down
 * direction for Drawing, which runs before each camera render while enabled and hands them to
 * Shade to tint the materials.
 */
using System;
using System.Collections.Generic;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalWeather
{
    /// <summary>A shaft of rain falling past the camera, with snow and dust mixed in,
    /// drawn by particle systems that follow the camera and shaded just before the
    /// flight camera draws.</summary>
    public sealed class Rain : MonoBehaviour
    {
        /// <summary>
        /// Status sentence shown to other code: set by Start when no shader is found, then rebuilt
        /// every LateUpdate, and empty when neither rain above 0.01 nor dust above 0.05 is present.
        /// </summary>
        static public string Report = "";
        /// <summary>
        /// Flake colour from the last Shade, divided so its brightest channel is at most 1; white
        /// until the first shade runs.
        /// </summary>
        public static Color SnowLit = Color.white;
        /// <summary>
        /// Picks the shortest particle lifetime Feed allows: 0.25 s when true, 0.02 s when false.
        /// </summary>
        private static bool farTube = false;

        /// <summary>
        /// Side of the square spawn box in world units; Feed divides it by the flow speed so a
        /// particle lives about as long as it takes to cross the box.
        /// </summary>
        private const float Box = 24f;
        /// <summary>
        /// Streak stretch per unit of speed: a drop moving 8.5 units/s gets 8.5/48 ≈ 0.18 units of
        /// extra length, scaled further by the streak length setting.
        /// </summary>
        private const float Shutter = 1f / 48f;

        /// <summary>
        /// Parent of the drops, flakes and dust systems. It stays null until Start gets a shader,
        /// and LateUpdate and Drawing do nothing while it is null.
        /// </summary>
        GameObject follower;
        ParticleSystem drops, flakes, motes;
        ParticleSystemRenderer dropsDrawn, flakesDrawn, motesDrawn;
        Material dropMat, flakeMat, moteMat;
        Texture2D streak, dot;
        ParticleSystem splashes;

        /// <summary>
        /// Real time after which Lamps rescans the scene for lights.
        /// </summary>
        float lampsAt;
        /// <summary>
        /// Rain amount handed from LateUpdate to Drawing, so Shade uses the same value the emitters
        /// were fed with.
        /// </summary>
        float rainNow;
        /// <summary>
        /// Stays false until the first LateUpdate, so no tint is set before the weather has been
        /// sampled.
        /// </summary>
        bool shading;

        /// <summary>
        /// Generated-sound fallbacks, each created on first need and destroyed in OnDestroy along
        /// with its clip.
        /// </summary>
        AudioSource hiss, roar, rush;
        AudioClip hissClip, roarClip, rushClip;
        AudioLowPassFilter hissMuffle, rushMuffle;

        /// <summary>
        /// Builds the textures, the three materials and the three particle systems. Drops are made
        /// before Splashes, and flakeMat exists before Splashes because the splash droplets reuse
        /// it.
        /// </summary>
        void Start()
        {
            // The game's own plain particle shader: screen-aligned and alpha-blended.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            // Falls back to the shorter shader name when the first lookup fails.
            if (shader == null)
                shader = Shader.Find("Particles/Alpha Blended");
            if (shader == null)
            {
                Report = "Rain cannot be drawn: the game's particle shader was not found.";
                Weather.Log(Report);
                // Turning the component off stops LateUpdate and, through OnDisable, unhooks
                // Drawing, so nothing tries to use the missing materials.
                enabled = false;
                return;
            }

            streak = MakeStreak(true);
            dot = MakeDot();
            // A render queue of 3100 places these after the default transparent queue (3000).
            dropMat = new Material(shader) { mainTexture = streak, renderQueue = 3100 };
            dropMat.name = "NaturalWeather drops";
            flakeMat = new Material(shader) { mainTexture = dot, renderQueue = 3100 };
            flakeMat.name = "NaturalWeather flakes";
            // Dust: the same flat fuzzy dot that makes snow, carried by the same wind.
            moteMat = new Material(shader) { mainTexture = dot, renderQueue = 3100 };
            moteMat.name = "NaturalWeather dust";

            follower = new GameObject("NaturalWeather rain");

            drops = Make("drops", dropMat, true, out dropsDrawn);
            // Must run after drops exists, since it adds collision and a sub-emitter to that
            // system.
            Splashes(drops);
            flakes = Make("flakes", flakeMat, false, out flakesDrawn);
            motes = Make("dust", moteMat, false, out motesDrawn);
            // Dust overrides the flake defaults with smaller sizes (0.010 to 0.035) and stronger,
            // lower-frequency noise.
            var dustMain = motes.main;
            dustMain.startSize = new ParticleSystem.MinMaxCurve(0.010f, 0.035f);
            var dustNoise = motes.noise;
            dustNoise.strength = 1.6f;
            dustNoise.frequency = 0.25f;
        }

        /// <summary>One particle system under the follower: streaks for drops, soft
        /// drifting dots otherwise.</summary>
        private ParticleSystem Make(string name, Material mat, bool streaks, out ParticleSystemRenderer drawn)
        {
            // Creates one particle system under the follower. It is stopped and cleared before its
            // modules are set, then started with Play at the end. Feed later overrides the
            // lifetime, velocity, shape and rate each frame.
            var go = new GameObject(name);
            go.transform.SetParent(follower.transform, false);
            go.layer = 0;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // Local simulation makes live particles move with the follower, so the whole shaft
            // travels with the camera. Ship motion is put back in through the velocity that Feed
            // sets.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Start speed and gravity are zero so that all motion comes from velocityOverLifetime,
            // which Feed fills with the wind-and-fall flow.
            main.startSpeed = 0f;
            main.maxParticles = streaks ? 16000 : 9000;
            main.startSize = streaks
                ? new ParticleSystem.MinMaxCurve(0.018f, 0.06f)
                : new ParticleSystem.MinMaxCurve(0.035f, 0.07f);
            main.startLifetime = 3f;
            main.gravityModifier = 0f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Flakes start at a random angle from 0 to 2π, and streaks start unrotated.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, streaks ? 0f : 6.283f);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Placeholder box; Feed replaces its scale and position every frame the system emits.
            shape.scale = new Vector3(Box, 1f, Box);

            var emission = ps.emission;
            emission.enabled = true;
            // Zero until Feed sets a rate, so nothing falls before the weather is known.
            emission.rateOverTime = 0f;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            // World space, because Feed builds the flow vector from world-axis wind and down
            // directions.
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = 0f;
            velocity.y = 0f;
            velocity.z = 0f;

            if (!streaks)
            {
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.7f;
                noise.frequency = 0.35f;
                noise.scrollSpeed = 0.2f;
                noise.damping = true;
                noise.quality = ParticleSystemNoiseQuality.Medium;
            }

            drawn = go.GetComponent<ParticleSystemRenderer>();
            drawn.sharedMaterial = mat;
            // Both kinds stretch along their velocity. Flakes use a small velocityScale of 1/120,
            // so a flake moving 1.1 units/s barely lengthens, while drops use Shutter.
            drawn.renderMode = ParticleSystemRenderMode.Stretch;
            drawn.lengthScale = streaks ? 2f : 1.2f;
            drawn.velocityScale = streaks ? Shutter : 1f / 120f;
            // The camera's own motion must not stretch particles again, because ship velocity is
            // already part of the flow.
            drawn.cameraVelocityScale = 0f;
            drawn.shadowCastingMode = ShadowCastingMode.Off;
            drawn.receiveShadows = false;
            drawn.sortingFudge = 0f;
            drawn.minParticleSize = 0f;
            // Caps each particle's on-screen size as a fraction of the viewport, so near particles
            // do not fill the view.
            drawn.maxParticleSize = streaks ? 0.0028f : 0.01f;
            ps.Play();
            return ps;
        }

        /// <summary>Drops collide with the world and burst into a few tiny droplets
        /// where they land.</summary>
        private void Splashes(ParticleSystem ps)
        {
            // Drops hit world colliders in the given layer mask. With lifetimeLoss 1 a drop dies
            // on its first hit, and bounce 0 means it never rebounds.
            var collision = ps.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.mode = ParticleSystemCollisionMode.Collision3D;
            collision.quality = ParticleSystemCollisionQuality.Low;
            // The same mask is used in Lamps to filter lights.
            collision.collidesWith = 32769;
            collision.lifetimeLoss = 1f;
            collision.bounce = 0f;
            collision.dampen = 1f;
            collision.radiusScale = 0.2f;
            collision.sendCollisionMessages = false;
            collision.maxCollisionShapes = 64;

            var go = new GameObject("splashes");
            go.transform.SetParent(ps.transform, false);
            ParticleSystem splash = go.AddComponent<ParticleSystem>();
            splash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = splash.main;
            main.loop = false;
            main.playOnAwake = false;
            // Unlike the parent drops, droplets simulate in world space, so they stay where the
            // drop landed instead of following the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.016f);
            main.maxParticles = 4000;
            // Gravity is left at zero because LateUpdate pushes droplets along the body's local
            // down through forceOverLifetime instead.
            main.gravityModifier = 0f;

            var emission = splash.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            // Each collision fires this burst once, giving 2 or 3 droplets thrown from a
            // 0.02-radius hemisphere.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 2, 3) });

            var shape = splash.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.02f;

            var force = splash.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.World;
            force.x = 0f;
            force.y = 0f;
            force.z = 0f;

            var drawn = go.GetComponent<ParticleSystemRenderer>();
            // Reuses the flake material, so droplets get the flake tint that Shade sets.
            drawn.sharedMaterial = flakeMat;
            drawn.renderMode = ParticleSystemRenderMode.Billboard;
            drawn.maxParticleSize = 0.004f;
            drawn.shadowCastingMode = ShadowCastingMode.Off;
            drawn.receiveShadows = false;

            var sub = ps.subEmitters;
            sub.enabled = true;
            // The collision sub-emitter fires the burst at every drop impact.
            sub.AddSubEmitter(splash, ParticleSystemSubEmitterType.Collision, ParticleSystemSubEmitterProperties.InheritNothing);
            // LateUpdate keys its splash handling off this field being set.
            splashes = splash;
        }

        void OnEnable()
        {
            // Camera.onPreRender fires for every camera, so Drawing filters them. The subscription
            // is paired with OnDisable, so no handler outlives the component being enabled.
            Camera.onPreRender += Drawing;
        }

        void OnDisable()
        {
            Camera.onPreRender -= Drawing;
        }

        /// <summary>Shades the particles just before the flight camera draws them.</summary>
        private void Drawing(Camera cam)
        {
            // Skips cameras that fail the Keystone name check, cameras rendering into a texture,
            // and any frame before LateUpdate has set shading.
            if (!shading || cam == null || !Keystone.Names.Is(cam, "Camera 00")
                || cam.targetTexture != null || follower == null)
                return;
            // downNow is the body-relative down stored by LateUpdate, not world -Y.
            Shade(cam, rainNow, downNow);
        }

        /// <summary>
        /// Per-frame driver: works out the local precipitation, feeds the three emitters, then
        /// updates lamps, sounds and the Report text. It returns early when the follower was never
        /// created.
        /// </summary>
        private void LateUpdate()
        {
            if (follower == null)
                return;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            CelestialBody body = FlightGlobals.currentMainBody;
            // When any condition fails, all amounts stay zero, so Feed stops emission and the
            // sounds fade, but the follower still tracks the camera.
            bool shaft = cam != null && body != null && body.atmosphere
                && Weather.On && Weather.Rain && Model.Allowed(body)
                && !MapView.MapIsEnabled;
            float rain = 0, snow = 0, dust = 0, pellets = 0, freezing = 0;
            Vector3 wind = Vector3.zero, down = Vector3.down;
            Vector3 at = cam != null ? cam.transform.position : Vector3.zero;
            Vector3 shipVel = Vector3.zero;
            Vessel ship = FlightGlobals.ActiveVessel;
            // The active ship's surface velocity counts as the camera's velocity only within 2000
            // units of the camera; beyond that the shaft is treated as standing still.
            if (ship != null && cam != null && (ship.CoMD - at).sqrMagnitude < 2000f * 2000f)
                shipVel = (Vector3)ship.srf_velocity;
            if (shaft)
            {
                double lat = body.GetLatitude(at, false);
                double lon = body.GetLongitude(at, false);
                double alt = body.GetAltitude(at);
                World world = World.Of(body);
                double now = Planetarium.GetUniversalTime();
                WeatherHere here = Model.Here(world, lat, lon, now);
                // Only the part of the cloud's rain that falls at this altitude is seen.
                float falling = here.Low.Cover > 0.05f
                    ? Noise.Smooth(here.Low.Top, here.Low.Base, (float)alt)
                    : 1f;
                rain = here.Rain * falling;
                snow = here.Snow;
                pellets = here.Pellets;
                freezing = here.Freezing;
                if (Weather.Dust)
                {
                    // For a dust cloud, the dust fades between the cloud top and base. Otherwise
                    // the upper edge sits 1 unit above the current altitude.
                    float lifted = here.Low.Kind == CloudKind.Dust
                        ? here.Low.Top : (float)Math.Max(0d, alt) + 1f;
                    dust = here.Dust * Noise.Smooth(lifted, Math.Max(0f, here.Low.Base), (float)alt);
                }
                Vector3d east, north, up;
                Provider.Axes(body, at, out east, out north, out up);
                // Down is taken from the body's local up, not world -Y, so particles fall toward
                // the ground anywhere on the body.
                down = -(Vector3)up;
                Column column = Model.ColumnAt(world, lat, lon, now);
                double ground = body.TerrainAltitude(lat, lon, true);
                // Over sea, height above ground is measured from the water surface rather than the
                // sea floor.
                if (body.ocean && ground < 0d)
                    ground = 0d;
                // Height above ground is kept at 1 or more.
                float above = (float)Math.Max(1d, alt - ground);
                Vector3 windData = Provider.Local(world, lat, lon, alt, above, now, false);
                // Converts the east, north, up wind components from the provider into a world
                // vector.
                wind = (Vector3)(east * windData.x
                     + north * windData.y
                     + up * windData.z);
                Vector3 gust = Gusts.At(column, lat, lon, alt, above, now);
                // Packs the horizontal wind plus gust into x and y and the height above ground
                // into z. Roar reads it in that form.
                gustNow = new Vector3(windData.x + gust.x, windData.y + gust.y, above);
            }
            // Rotation is kept at identity so the box offsets Feed computes in world axes line up
            // with the system.
            follower.transform.position = at;
            follower.transform.rotation = Quaternion.identity;

            dropsDrawn.velocityScale = Shutter * Weather.Times(Weather.StreakLength);
            float flakeSize = Weather.Times(Weather.FlakeSize);
            // startSize is rewritten only when the setting changes. flakeSizeSet starts at 1,
            // which matches the size Make already gave.
            if (flakeSize != flakeSizeSet)
            {
                flakeSizeSet = flakeSize;
                var main = flakes.main;
                main.startSize = new ParticleSystem.MinMaxCurve(
                    0.035f * flakeSize, 0.07f * flakeSize);
            }
            // Drops get the share of rain that is not snow or pellets. Fall speed rises with rain:
            // at rain 0.5, clamp(0.7) gives 4.5 + 0.7 × 4 = 7.3 units/s.
            Feed(drops, rain * Mathf.Clamp01(1 - snow - pellets),
                Mathf.Lerp(4.5f, 8.5f, Mathf.Clamp01(rain * 1.4f)), wind, down, shipVel, true,
                Weather.Times(Weather.RainCount));

            // Splash droplets fall back down; drops only splash while the ship is slow.
            if (splashes != null)
            {
                var force = splashes.forceOverLifetime;
                // 9.8 along the local down, so droplets arc back to the surface.
                Vector3 pull = down * 9.8f;
                force.x = pull.x;
                force.y = pull.y;
                force.z = pull.z;
                var collide = drops.collision;
                // Splashes are off above 40 units/s of ship speed, or when the splash setting is
                // hidden.
                collide.enabled = shipVel.sqrMagnitude < 40f * 40f && Weather.Shown(Weather.Splashes);
            }
            // Flakes fall at a steady 1.1, and dust at 0.25 with no count multiplier, so wind
            // carries both more than gravity does.
            Feed(flakes, rain * snow, 1.1f, wind, down, shipVel, false,
                Weather.Times(Weather.SnowCount));
            Feed(motes, dust, 0.25f, wind, down, shipVel, false, 1f);

            // Stored for Drawing, which runs in the same frame's render.
            rainNow = rain;
            downNow = down;
            shading = true;
            Lamps(cam, rain, snow, wind, down);
            // Snow counts at 0.7 and pellets count fully against the patter, so heavy snow is
            // nearly silent.
            Sound(rain * Mathf.Clamp01(1 - snow * 0.7f - pellets), shipVel.magnitude);
            // Zero gusts when no shaft is shown, which lets the wind sound fade out.
            Roar(shaft ? gustNow : Vector3.zero);
            Airflow(ship, cam);
            // For example, rain 0.4 with snow 0.7 and two lit lamps gives "Snowing here, in the
            // light of 2 lamps."
            Report = rain > 0.01f
                ? (freezing > 0.5f ? "Freezing rain" : pellets > 0.5f ? "Ice pellets falling"
                    : snow > 0.5f ? "Snowing" : "Raining") + " here"
                  + (lit.Count > 0 ? ", in the light of " + lit.Count + (lit.Count == 1 ? " lamp" : " lamps") : "") + "."
                : dust > 0.05f ? "Dust blowing here." : "";
        }

        /// <summary>Sets one system's emission for this frame: particles start upstream of
        /// the camera and are carried past it by the fall, the wind and the ship's own
        /// motion.</summary>
        private void Feed(ParticleSystem ps, float amount, float fall, Vector3 wind, Vector3 down, Vector3 camVel, bool streaks, float more)
        {
            var emission = ps.emission;
            if (amount < 0.005f)
            {
                emission.rateOverTime = 0f;
                return;
            }
            // Flow is the particles' motion relative to the camera. With no wind, fall 7.3 and a
            // still ship, speed is 7.3 and life is 24 / 7.3 ≈ 3.3 s. At a ship speed of 200, life
            // is about 0.12 s.
            Vector3 flow = wind + down * fall - camVel;
            float speed = flow.magnitude;
            float life = Mathf.Clamp(Box / Mathf.Max(speed, 0.5f), farTube ? 0.25f : 0.02f, streaks ? 8f : 40f);
            // Dividing the rate by the lifetime keeps roughly `rate` particles alive whatever the
            // speed. For full rain with a multiplier of 1, about 9000 drops are alive, emitted at
            // 9000 / 3.3 ≈ 2740 per second.
            float spread = Mathf.Max(life, 0.25f);

            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life * 1.2f);

            var velocity = ps.velocityOverLifetime;
            velocity.x = flow.x;
            velocity.y = flow.y;
            velocity.z = flow.z;

            var shape = ps.shape;
            // Centres the box half a lifetime upstream, so particles born in the middle pass the
            // camera at mid-life. The inverse rotation turns the world offset into the system's
            // local frame.
            shape.position = Quaternion.Inverse(ps.transform.rotation) * (-flow * (life * 0.5f));
            shape.rotation = Vector3.zero;
            shape.scale = new Vector3(Box, Box * 0.6f, Box);

            // The 0.7 power makes light rain denser than linear: amount 0.25 gives 0.38 of the
            // full count.
            float rate = (streaks ? 9000f : 5000f) * Mathf.Pow(Mathf.Clamp01(amount), 0.7f) * more;
            // Only a raised count setting can need more room than Make's cap. The cap is then
            // lifted to 1.5 times the live target.
            if (more > 1f)
            {
                int needed = Mathf.CeilToInt(rate * 1.5f);
                if (main.maxParticles < needed)
                    main.maxParticles = needed;
            }
            emission.rateOverTime = rate / spread;
        }

        /// <summary>Extra rain or snow lit by the nearest few lamps, refreshed once a second;
        /// each lamp's drops move with the lamp and stop while it moves fast.</summary>
        private void Lamps(Camera cam, float rain, float snow, Vector3 wind, Vector3 down)
        {
            if (Time.realtimeSinceStartup > lampsAt && cam != null)
            {
                lampsAt = Time.realtimeSinceStartup + 1f;
                var near = new List<Light>();
                // While rain is 0.01 or less, near stays empty, so every existing lamp system is
                // removed below.
                if (rain > 0.01f)
                {
                    Vector3 at = cam.transform.position;
                    foreach (Light light in FindObjectsOfType<Light>())
                    {
                        // Skips dim, directional and short-range lights, and lights whose culling
                        // mask shares no bits with the collision mask.
                        if (light == null || !light.isActiveAndEnabled || light.intensity < 0.2f
                            || light.type == LightType.Directional || light.range < 4f
                            || (light.cullingMask & 32769) == 0)
                            continue;
                        // Lights farther than 90 units from the camera are skipped, as are lights
                        // under roots named with that prefix.
                        if ((light.transform.position - at).sqrMagnitude > 90f * 90f
                            || light.transform.root.name.StartsWith("VolumetricExplosions", StringComparison.OrdinalIgnoreCase))
                            continue;
                        near.Add(light);
                    }
                    // Ranks lights by squared distance over intensity, lowest first. A light 20
                    // units away at intensity 2 scores 200, the same as one 10 units away at 0.5.
                    // Only the first four are kept.
                    near.Sort((x, y) =>
                        ((x.transform.position - at).sqrMagnitude / Mathf.Max(0.1f, x.intensity))
                        .CompareTo((y.transform.position - at).sqrMagnitude / Mathf.Max(0.1f, y.intensity)));
                    if (near.Count > 4)
                        near.RemoveRange(4, near.Count - 4);
                }
                // Walks backward so RemoveAt does not skip entries. Each dropped lamp's system and
                // material are destroyed with it.
                for (int i = lit.Count - 1; i >= 0; i--)
                {
                    if (lit[i].Lamp == null || !near.Contains(lit[i].Lamp))
                    {
                        if (lit[i].Drops != null)
                            Destroy(lit[i].Drops.gameObject);
                        if (lit[i].Mat != null)
                            Destroy(lit[i].Mat);
                        lit.RemoveAt(i);
                    }
                }
                foreach (Light lamp in near)
                {
                    if (lit.Exists(x => x.Lamp == lamp))
                        continue;
                    // Uses additive blending when that shader exists, else the drops' shader.
                    Shader additive = Shader.Find("Legacy Shaders/Particles/Additive") ?? dropMat.shader;
                    var each = new Lit { Lamp = lamp };
                    var mat = new Material(additive) { mainTexture = streak, renderQueue = 3100 };
                    mat.name = "NaturalWeather lamp drops";
                    each.Mat = mat;
                    // Make parents the system under the follower. It is then detached, keeping its
                    // world position, so it can be placed at the lamp each frame.
                    each.Drops = Make("lamp drops", each.Mat, true, out _);
                    each.Drops.transform.SetParent(null, true);
                    var main = each.Drops.main;
                    // Local simulation makes the live drops move with the system, which follows
                    // the lamp.
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    lit.Add(each);
                }
            }

            // Lamp velocity is measured relative to the body's surface. The last recorded
            // latitude, longitude and altitude are turned back into a world point now, so anything
            // that moves the whole frame does not count as lamp motion.
            CelestialBody body = FlightGlobals.currentMainBody;
            float now = Time.time;
            foreach (Lit each in lit)
            {
                if (each.Lamp == null || each.Drops == null)
                    continue;
                Vector3 there = each.Lamp.transform.position;
                if (body != null)
                {
                    if (!each.Placed)
                    {
                        each.Placed = true;
                        each.At = now;
                    }
                    else
                    {
                        Vector3 moved = there - (Vector3)body.GetWorldSurfacePosition(each.Lat, each.Lon, each.Alt);
                        float dt = now - each.At;
                        // Measures only when time has passed and the lamp moved, or after 0.1 s
                        // regardless, so a parked lamp settles to zero speed.
                        if (dt > 0.0001f && (moved.sqrMagnitude > 1e-8f || dt > 0.1f))
                        {
                            Vector3 vel = moved / dt;
                            // Speeds above 3000 are clamped to that magnitude.
                            if (vel.sqrMagnitude > 3000f * 3000f)
                                vel = vel.normalized * 3000f;
                            // Smooths toward the new reading at dt × 6 per step, so a 0.05 s step
                            // moves 30% of the way. The first reading is taken whole.
                            each.Vel = each.Measured ? Vector3.Lerp(each.Vel, vel, Mathf.Clamp01(dt * 6f)) : vel;
                            each.Measured = true;
                            each.At = now;
                        }
                    }
                    // At equals now only on first placement or after a fresh measurement, so the
                    // stored surface point always matches the time in At.
                    if (each.At == now)
                    {
                        each.Lat = body.GetLatitude(there, false);
                        each.Lon = body.GetLongitude(there, false);
                        each.Alt = body.GetAltitude(there);
                    }
                }

                float speed = each.Vel.magnitude;
                // Full emission up to 10 units/s and none from 30, so a lamp moving at 20 gets
                // half. The same factor dims the glow.
                float still = Mathf.Clamp01((30f - speed) / 20f);
                if (still <= 0f || !each.Measured || !each.Lamp.isActiveAndEnabled || each.Lamp.intensity < 0.2f)
                {
                    var off = each.Drops.emission;
                    off.rateOverTime = 0f;
                    // Live drops are cleared only once per stop, not every frame the lamp stays
                    // stopped.
                    if (!each.Gone)
                    {
                        each.Drops.Clear();
                        each.Gone = true;
                    }
                    continue;
                }
                each.Gone = false;
                // A lamp of range 20 gets reach 7. The drops are centred reach × 0.3 above the
                // lamp, along the body's up.
                float reach = Mathf.Clamp(each.Lamp.range * 0.35f, 4f, 14f);
                each.Drops.transform.position = each.Lamp.transform.position - down * (reach * 0.3f);
                each.Drops.transform.rotation = Quaternion.identity;
                // Each lamp switches between streaks and flakes with the same sizes, stretch and
                // noise as the main systems.
                bool snowing = snow > 0.5f;

                var drawnNow = each.Drops.GetComponent<ParticleSystemRenderer>();
                drawnNow.renderMode = ParticleSystemRenderMode.Stretch;
                drawnNow.lengthScale = snowing ? 1.2f : 2f;
                drawnNow.velocityScale = snowing ? 1f / 120f : Shutter * Weather.Times(Weather.StreakLength);
                drawnNow.maxParticleSize = snowing ? 0.01f : 0.004f;
                each.Mat.mainTexture = snowing ? dot : streak;

                var noise = each.Drops.noise;
                noise.enabled = snowing;
                noise.strength = 0.7f;
                noise.frequency = 0.35f;

                float flakeSize = Weather.Times(Weather.FlakeSize);
                var lampMain = each.Drops.main;
                lampMain.startSize = snowing
                    ? new ParticleSystem.MinMaxCurve(0.035f * flakeSize, 0.07f * flakeSize)
                    : new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
                Vector3 flow = wind + down * (snowing ? 1.1f : Mathf.Lerp(4.5f, 8.5f, Mathf.Clamp01(rain * 1.4f))) - each.Vel;
                // The life lets particles cross twice the reach: reach 7 with flow 7.3 gives about
                // 1.9 s. It is capped at 4 s for rain and 20 s for snow.
                float life = Mathf.Clamp(2f * reach / Mathf.Max(flow.magnitude, 0.5f), 0.3f, snowing ? 20f : 4f);
                lampMain.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life * 1.2f);

                var velocity = each.Drops.velocityOverLifetime;
                velocity.x = flow.x;
                velocity.y = flow.y;
                velocity.z = flow.z;

                var shape = each.Drops.shape;
                // No inverse rotation is needed because the system's rotation was set to identity
                // above.
                shape.position = -flow * (life * 0.5f);
                shape.scale = new Vector3(reach * 2f, reach * 1.2f, reach * 2f);

                var emission = each.Drops.emission;
                // Dividing by life keeps about 3000 × rain^0.7 particles alive per lamp, times the
                // count setting.
                emission.rateOverTime = rain < 0.01f ? 0f
                    : 3000f * Mathf.Pow(Mathf.Clamp01(rain), 0.7f)
                      * Weather.Times(snowing ? Weather.SnowCount : Weather.RainCount) / life;

                float away = cam != null ? Vector3.Distance(each.Lamp.transform.position, cam.transform.position) : 0f;
                // Glow is full up to 25 units from the camera and gone at 55, so at 40 it is half.
                Color glow = each.Lamp.color * Mathf.Clamp(each.Lamp.intensity, 0.3f, 3f) * 0.45f
                    * Mathf.Clamp01((55f - away) / 30f) * still
                    * (snowing ? 1f : Weather.Times(Weather.RainBright));
                // The alpha is fixed at 0.5.
                each.Mat.SetColor("_TintColor", new Color(glow.r, glow.g, glow.b, 0.5f));
            }
        }

        /// <summary>Tints drops, flakes and dust by the ambient light seen around the
        /// camera, the sun and any lightning.</summary>
        private void Shade(Camera cam, float rain, Vector3 down)
        {
            if (cam == null)
                return;
            Vector3 forward = cam.transform.forward;
            Vector3 up = -down;
            // Uses the horizontal part of the view direction. When the camera looks nearly
            // straight along up or down, it falls back to the camera's up vector.
            Vector3 ahead = Vector3.ProjectOnPlane(forward, up);
            if (ahead.sqrMagnitude < 1e-4f)
                ahead = Vector3.ProjectOnPlane(cam.transform.up, up);
            ahead = ahead.normalized;
            Vector3 side = Vector3.Cross(up, ahead);
            // The six directions are passed to Evaluate, and seen is read back at the same
            // indices.
            looks[0] = forward;
            looks[1] = up; looks[2] = -forward; looks[3] = side; looks[4] = -side;
            looks[5] = ahead;
            Lightning.EvenNow(RenderSettings.ambientMode).Evaluate(looks, seen);
            Color below = Positive(seen[1]), behind = Positive(seen[2]);
            // Averages the five samples other than straight ahead.
            Color lowFlat = Positive((seen[1] + seen[3] + seen[4] + seen[5] + seen[2]) * 0.2f);
            Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
            Color li = Color.black;
            float hot = 0, dayness = 0;
            if (sun != null && sun.isActiveAndEnabled)
            {
                Vector3 toward = -sun.transform.forward;
                li = sun.color * sun.intensity;
                float above = Vector3.Dot(toward, up);
                // The sun counts 0.3 at the horizon, reaches full strength once its direction is
                // about 0.058 above it, and counts nothing below about -0.025.
                li *= Mathf.Clamp01(above * 12f + 0.3f);
                float glare = Vector3.Dot(forward, toward);
                float bearing = Mathf.Acos(Mathf.Clamp(glare, -1f, 1f));
                // A bell of the angle to the sun: 1 when looking at it, about 0.61 at 0.5 rad, and
                // under 0.01 at 90°.
                hot = Mathf.Exp(-bearing * bearing / 0.5f);
                // 0 when facing the sun and 1 when facing away.
                dayness = 0.5f - 0.5f * glare;
            }
            Color drop = (Shown(lowFlat * 0.5f + below * 0.7f) + li * (0.25f * hot)) * Weather.Times(Weather.RainBright);
            Color flash = new Color(0.84f, 0.88f, 1f) * (0.35f * Lightning.AtCamera);
            drop += flash;
            // Drops grow more opaque with rain, from 0.34 to 0.60. The colour and alpha are halved
            // like in SetLaid, and each channel is first capped at 1.
            float dropAlpha = 0.34f + 0.26f * Mathf.Clamp01(rain);
            dropMat.SetColor("_TintColor", new Color(Mathf.Min(drop.r, 1f) * 0.5f, Mathf.Min(drop.g, 1f) * 0.5f,
                Mathf.Min(drop.b, 1f) * 0.5f, dropAlpha * 0.5f));

            Color fromLight = (Shown((below * 0.6f + behind * 0.4f) * 1.5f)
                    + li * (0.22f + 0.38f * dayness + 0.3f * hot)) * 0.9f;
            Color own = Shown(lowFlat * 2f) * 1.2f;
            // Per-channel maximum, so flakes are never darker than their own ambient share.
            fromLight = new Color(Mathf.Max(fromLight.r, own.r), Mathf.Max(fromLight.g, own.g), Mathf.Max(fromLight.b, own.b));
            fromLight += flash;
            SetLaid(flakeMat, fromLight, 0.8f);
            // The divisor is at least 1, so SnowLit is never brightened, only scaled down when a
            // channel exceeds 1.
            float hottest = Mathf.Max(1, Mathf.Max(fromLight.r, Mathf.Max(fromLight.g, fromLight.b)));
            SnowLit = fromLight / hottest;
            Color dim = Shown(lowFlat * 1.4f) + li * (0.2f + 0.25f * dayness);
            // Dust is tinted warmer by lowering green to 92% and blue to 82%.
            SetLaid(moteMat, new Color(dim.r, dim.g * 0.92f, dim.b * 0.82f), 0.35f);
        }

        /// <summary>
        /// Drops negative channels that the light samples can contain, and leaves alpha at 1.
        /// </summary>
        private static Color Positive(Color c)
        {
            return new Color(Mathf.Max(0f, c.r), Mathf.Max(0f, c.g), Mathf.Max(0f, c.b));
        }

        /// <summary>Linear light to the gamma-space colour a shader tint expects.</summary>
        private static Color Shown(Color light)
        {
            return new Color(Mathf.LinearToGammaSpace(light.r), Mathf.LinearToGammaSpace(light.g),
                Mathf.LinearToGammaSpace(light.b));
        }

        /// <summary>Sets a particle tint, scaled down so its brightest channel is at most
        /// white, halved as the particle shader doubles it.</summary>
        private static void SetLaid(Material mat, Color shown, float alpha)
        {
            // Returns early when the material is missing.
            if (mat == null)
                return;
            float brightest = Mathf.Max(shown.r, Mathf.Max(shown.g, shown.b));
            // Scales all three channels by the same factor, so the hue is kept while the brightest
            // channel becomes 1.
            if (brightest > 1f)
                shown /= brightest;
            mat.SetColor("_TintColor", new Color(shown.r * 0.5f, shown.g * 0.5f, shown.b * 0.5f, alpha * 0.5f));
        }

        /// <summary>
        /// An 8 × 64 streak: alpha is a Gaussian across the width times a sine along the length.
        /// The centre columns reach about 0.94 and the outer columns about 0.05, fading to both
        /// ends.
        /// </summary>
        private static Texture2D MakeStreak(bool mips)
        {
            var tex = new Texture2D(8, 64, TextureFormat.RGBA32, mips);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
            tex.name = "NaturalWeather streak";
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    float across = (x + 0.5f) / 8f * 2f - 1f;
                    float along = (y + 0.5f) / 64f;
                    float alpha = Mathf.Exp(-across * across * 4f) * Mathf.Sin(along * Mathf.PI);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Mipmaps exist only when mips is set. The CPU copy is freed once uploaded.
            tex.Apply(mips, true);
            return tex;
        }

        /// <summary>
        /// A 16 × 16 soft dot with alpha (1 − r²)², about 0.98 at the centre and zero at and beyond
        /// the unit circle, so the corners are clear.
        /// </summary>
        private static Texture2D MakeDot()
        {
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "NaturalWeather flake";
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    float u = (x + 0.5f) / 16f * 2f - 1f;
                    float v = (y + 0.5f) / 16f * 2f - 1f;
                    float r2 = u * u + v * v;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - r2) * Mathf.Clamp01(1f - r2)));
                }
            }
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// True only while the camera manager exists and is in IVA mode; the sound methods use it
        /// to muffle or swap loops.
        /// </summary>
        private static bool Inside
        {
            get
            {
                return CameraManager.Instance != null
                    && CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.IVA;
            }
        }

        /// <summary>The patter of rain: recorded loops by intensity where available, else a
        /// generated hiss; muffled from inside the cockpit and silent under fast warp.</summary>
        private void Sound(float rain, float going)
        {
            // Leaves every volume untouched while Hush reports a pause.
            if (Hush.Paused)
                return;
            bool inside = Inside;
            // Ship speed makes the patter louder, up to double at 150 units/s, so 75 gives 1.5.
            float splashing = 1 + Mathf.Clamp01(going / 150f);
            float loud = (float)Weather.Patter * GameSettings.AMBIENCE_VOLUME
                * Mathf.Pow(Mathf.Clamp01(rain * splashing), 0.6f)
                * (inside ? 1.35f : 1f)
                * (TimeWarp.CurrentRate > 4.1f ? 0f : 1f);
            // When all three recorded levels exist, the generated hiss fades out at 0.5 per second
            // and the loops are blended by rain level instead.
            if (Loops.Can("rain-light") && Loops.Can("rain-medium") && Loops.Can("rain-hard"))
            {
                if (hiss != null && hiss.isPlaying)
                {
                    hiss.volume = Mathf.MoveTowards(hiss.volume, 0, Time.unscaledDeltaTime * 0.5f);
                    if (hiss.volume <= 0)
                        hiss.Stop();
                }
                float level = Mathf.Clamp01(rain * splashing);
                float poured = Noise.Smooth(0.55f, 0.85f, level);
                float light = 1 - Noise.Smooth(0.2f, 0.5f, level);
                // The middle loop takes whatever the light and hard weights leave, never below
                // zero.
                float middle = Mathf.Max(0, 1 - poured - light);
                bool cockpitLoop = inside && Loops.Can("rain-cockpit");
                if (loud >= 0.005f)
                {
                    if (cockpitLoop)
                        rainLoops.Want("rain-cockpit", loud);
                    else
                    {
                        // Equal-power curves, so the total stays even between the levels.
                        rainLoops.Want("rain-light", loud * Mathf.Sqrt(light));
                        rainLoops.Want("rain-medium", loud * Mathf.Sqrt(middle));
                        rainLoops.Want("rain-hard", loud * Mathf.Sqrt(poured));
                    }
                }
                rainLoops.Step(0.4f, inside && !cockpitLoop ? 1800f : 22000f, 1);
                return;
            }
            if (loud < 0.005f)
            {
                if (hiss != null && hiss.isPlaying)
                {
                    hiss.volume = Mathf.MoveTowards(hiss.volume, 0, Time.unscaledDeltaTime * 0.5f);
                    if (hiss.volume <= 0)
                        hiss.Stop();
                }
                return;
            }
            // The source, its clip and its low-pass filter are made on first use and registered
            // with Hush.
            if (hiss == null)
            {
                var go = new GameObject("NaturalWeather rain sound");
                hiss = go.AddComponent<AudioSource>();
                hiss.spatialBlend = 0;
                hiss.loop = true;
                hiss.playOnAwake = false;
                hiss.volume = 0;
                hissClip = MakeHiss();
                hiss.clip = hissClip;
                Hush.Add(hiss);
                hissMuffle = go.AddComponent<AudioLowPassFilter>();
            }
            if (hissMuffle != null)
            {
                hissMuffle.cutoffFrequency = inside ? 1800f : 22000f;
                hissMuffle.lowpassResonanceQ = inside ? 2f : 1f;
            }
            if (!hiss.isPlaying)
                hiss.Play();
            // Volume moves at most 0.3 per unscaled second, so a rise from 0 to 1 takes over 3 s.
            hiss.volume = Mathf.MoveTowards(hiss.volume, loud, Time.unscaledDeltaTime * 0.3f);
        }

        /// <summary>The rush of air past a flying ship.</summary>
        private static AudioClip MakeRush()
        {
            // Makes a 5 s mono clip at 22050 Hz from fixed-seed noise, so every run gets the same
            // sound. a and b are chained smoothing filters that give the low rush, and c adds a
            // lighter-filtered hiss.
            int rate = 22050, span = rate * 5;
            float[] buffer = new float[span];
            var random = new System.Random(9071);
            float a = 0, b = 0, c = 0;
            for (int i = 0; i < span; i++)
            {
                float n = (float)(random.NextDouble() * 2 - 1);
                a = 0.95f * a + 0.05f * n;
                b = 0.85f * b + 0.15f * a;
                c = 0.45f * c + 0.55f * n;
                // A slow swell between 0.6 and 1.0 from two sines of 1.7 s and 0.6 s periods.
                float swell = 0.8f + 0.2f * Mathf.Sin(i * 2 * Mathf.PI / (rate * 1.7f))
                            * Mathf.Sin(i * 2 * Mathf.PI / (rate * 0.6f) + 0.4f);
                buffer[i] = (b * 4 + c * 0.3f) * swell;
            }
            // Blends the last half second into the first and then drops it. The clip's last kept
            // sample is followed in the buffer by what now opens the clip, so the loop has no
            // seam.
            int cross = rate / 2;
            for (int i = 0; i < cross; i++)
            {
                float w = (float)i / cross;
                buffer[i] = buffer[i] * w + buffer[span - cross + i] * (1 - w);
            }
            // Starts above zero so the division cannot be by zero, and normalises the peak to 0.7.
            float peak = 1e-6f;
            for (int i = 0; i < span - cross; i++)
                peak = Mathf.Max(peak, Mathf.Abs(buffer[i]));
            var clip = AudioClip.Create("airflow", span - cross, 1, rate, false);
            var samples = new float[span - cross];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = buffer[i] / peak * 0.7f;
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>The wind's roar, a slowly swelling low rumble.</summary>
        private static AudioClip MakeRoar()
        {
            // The same scheme as MakeRush with slower filters and a 6 s buffer. The swell runs 0.3
            // to 1.0 over 3 s and 1.3 s periods, giving a deeper rumble.
            int rate = 22050, span = rate * 6;
            float[] buffer = new float[span];
            var random = new System.Random(4242);
            float a = 0, b = 0, c = 0;
            for (int i = 0; i < span; i++)
            {
                float n = (float)(random.NextDouble() * 2 - 1);
                a = 0.97f * a + 0.03f * n;
                b = 0.90f * b + 0.10f * a;
                c = 0.60f * c + 0.40f * n;
                float swell = 0.65f + 0.35f * Mathf.Sin(i * 2 * Mathf.PI / (rate * 3f))
                            * Mathf.Sin(i * 2 * Mathf.PI / (rate * 1.3f) + 1f);
                buffer[i] = (b * 6 + c * 0.08f) * swell;
            }
            int cross = rate / 2;
            for (int i = 0; i < cross; i++)
            {
                float w = (float)i / cross;
                buffer[i] = buffer[i] * w + buffer[span - cross + i] * (1 - w);
            }
            float peak = 1e-6f;
            for (int i = 0; i < span - cross; i++)
                peak = Mathf.Max(peak, Mathf.Abs(buffer[i]));
            var clip = AudioClip.Create("wind", span - cross, 1, rate, false);
            var samples = new float[span - cross];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = buffer[i] / peak * 0.7f;
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>The wind's sound from the gust strength here: recorded loops by
        /// strength where available, else a generated roar; faded out high above the
        /// ground and under fast warp.</summary>
        private void Roar(Vector3 gust)
        {
            if (Hush.Paused)
                return;
            // The horizontal wind is taken from x and y, and the height above ground from z.
            float windSpeed = new Vector2(gust.x, gust.y).magnitude;
            float height = gust.z;
            float loud = (float)Weather.Whoosh * GameSettings.AMBIENCE_VOLUME
                * Noise.Smooth(4f, 22f, windSpeed) * Noise.Smooth(400f, 80f, height)
                * (TimeWarp.CurrentRate > 4.1f ? 0f : 1f);
            if (Loops.Can("wind-gusty") && Loops.Can("wind-strong") && Loops.Can("wind-hurricane"))
            {
                if (roar != null && roar.isPlaying)
                {
                    roar.volume = Mathf.MoveTowards(roar.volume, 0, Time.unscaledDeltaTime * 0.5f);
                    if (roar.volume <= 0)
                        roar.Stop();
                }
                // Breeze, strong and hurricane weights are split the same way as the rain levels.
                float gale = Noise.Smooth(22f, 32f, windSpeed);
                float breeze = 1 - Noise.Smooth(9f, 17f, windSpeed);
                float mild = Mathf.Max(0, 1 - breeze - gale);
                bool slipstream = Inside && Loops.Can("wind-inside");
                if (loud >= 0.004f)
                {
                    if (slipstream)
                        windLoops.Want("wind-inside", loud);
                    else
                    {
                        // Equal-power curves again.
                        windLoops.Want("wind-gusty", loud * Mathf.Sqrt(breeze));
                        windLoops.Want("wind-strong", loud * Mathf.Sqrt(mild));
                        windLoops.Want("wind-hurricane", loud * Mathf.Sqrt(gale));
                    }
                }
                windLoops.Step(0.8f, 22000f, 1);
                return;
            }
            if (loud < 0.004f)
            {
                if (roar != null && roar.isPlaying)
                {
                    roar.volume = Mathf.MoveTowards(roar.volume, 0, Time.unscaledDeltaTime * 0.5f);
                    if (roar.volume <= 0)
                        roar.Stop();
                }
                return;
            }
            if (roar == null)
            {
                var go = new GameObject("NaturalWeather wind sound");
                roar = go.AddComponent<AudioSource>();
                roar.spatialBlend = 0;
                roar.loop = true;
                roar.playOnAwake = false;
                roar.volume = 0;
                roarClip = MakeRoar();
                roar.clip = roarClip;
                Hush.Add(roar);
            }
            if (!roar.isPlaying)
                roar.Play();
            roar.volume = Mathf.MoveTowards(roar.volume, loud, Time.unscaledDeltaTime * 0.8f);
            // Pitch rises from 0.85 to 1.15 with wind speed.
            roar.pitch = 0.85f + 0.3f * Noise.Smooth(4f, 25f, windSpeed);
        }

        // The rush of air past the active ship while it flies in atmosphere near the
        // camera, by dynamic pressure, whether or not it is raining.
        private void Airflow(Vessel ship, Camera cam)
        {
            if (Hush.Paused)
                return;
            float loud = 0, speed = 0;
            if (ship != null && cam != null && ship.mainBody != null && ship.mainBody.atmosphere
                && !ship.LandedOrSplashed && Weather.On && !MapView.MapIsEnabled
                && (ship.CoMD - (Vector3d)cam.transform.position).sqrMagnitude < 300.0 * 300.0)
            {
                float pressure = (float)ship.dynamicPressurekPa;
                speed = (float)ship.srfSpeed;
                loud = (float)Weather.Whoosh * GameSettings.AMBIENCE_VOLUME
                    * Mathf.Pow(Noise.Smooth(0.5f, 30f, pressure), 0.8f)
                    * (Inside ? 0.8f : 1f)
                    * (TimeWarp.CurrentRate > 4.1f ? 0f : 1f);
            }
            if (loud < 0.004f)
            {
                if (rush != null && rush.isPlaying)
                {
                    rush.volume = Mathf.MoveTowards(rush.volume, 0, Time.unscaledDeltaTime * 0.8f);
                    if (rush.volume <= 0)
                        rush.Stop();
                }
                return;
            }
            if (rush == null)
            {
                var go = new GameObject("NaturalWeather airflow sound");
                rush = go.AddComponent<AudioSource>();
                rush.spatialBlend = 0;
                rush.loop = true;
                rush.playOnAwake = false;
                rush.volume = 0;
                rushClip = MakeRush();
                rush.clip = rushClip;
                Hush.Add(rush);
                rushMuffle = go.AddComponent<AudioLowPassFilter>();
            }
            if (rushMuffle != null)
                rushMuffle.cutoffFrequency = Inside ? 700f : 22000f;
            if (!rush.isPlaying)
                rush.Play();
            rush.volume = Mathf.MoveTowards(rush.volume, loud, Time.unscaledDeltaTime * 1.2f);
            // Pitch goes from 0.75 at rest to 1.25 at 600 units/s and above, so 300 gives 1.0.
            rush.pitch = 0.75f + 0.5f * Mathf.Clamp01(speed / 600f);
        }

        /// <summary>
        /// Makes a 4 s patter from band-limited noise plus 3600 decaying clicks, each 60 samples
        /// long with alternating sign. A click near the end wraps to the start through the modulo.
        /// </summary>
        private static AudioClip MakeHiss()
        {
            int rate = 22050, span = rate * 4;
            float[] buffer = new float[span];
            var random = new System.Random(12345);
            float lowPassed = 0, highPassed = 0, previous = 0;
            for (int i = 0; i < span; i++)
            {
                float n = (float)(random.NextDouble() * 2 - 1);
                lowPassed = 0.55f * lowPassed + 0.45f * n;
                // A one-pole high-pass on the smoothed noise, which removes the rumble and leaves
                // a hiss.
                highPassed = 0.985f * (highPassed + lowPassed - previous);
                previous = lowPassed;
                buffer[i] = highPassed * 0.5f;
            }
            for (int drop = 0; drop < 3600; drop++)
            {
                int at = random.Next(span);
                // Click sizes run from 0.15 to 0.65 and lean toward the small end, because two
                // random numbers are multiplied.
                float size = (float)(0.15 + 0.5 * random.NextDouble() * random.NextDouble());
                for (int k = 0; k < 60; k++)
                {
                    int n = (at + k) % span;
                    buffer[n] += size * Mathf.Exp(-k / 9f) * (k % 2 == 0 ? 1f : -0.6f);
                }
            }
            // A quarter second cross-faded so the loop has no seam.
            int cross = rate / 4;
            for (int i = 0; i < cross; i++)
            {
                float w = (float)i / cross;
                buffer[i] = buffer[i] * w + buffer[span - cross + i] * (1 - w);
            }
            float peak = 1e-6f;
            for (int i = 0; i < span - cross; i++)
                peak = Mathf.Max(peak, Mathf.Abs(buffer[i]));
            // The clip is 3.75 s long, since the quarter second used for the cross-fade is dropped
            // from the end.
            var clip = AudioClip.Create("rain", span - cross, 1, rate, false);
            var samples = new float[span - cross];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = buffer[i] / peak * 0.7f;
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>Rain falling in the light of one lamp, and where the lamp was last seen
        /// on the body's surface, to measure how fast it moves.</summary>
        private sealed class Lit
        {
            /// <summary>
            /// The light this system follows; the entry is removed once the light is destroyed or
            /// no longer among the nearest four.
            /// </summary>
            public Light Lamp;
            public ParticleSystem Drops;
            public Material Mat;
            public double Lat, Lon, Alt;
            /// <summary>
            /// Placed marks that a surface position was recorded, Measured that Vel holds a real
            /// reading, and Gone that the drops were already cleared while stopped.
            /// </summary>
            public bool Placed, Measured, Gone;
            /// <summary>
            /// Game time of the last recorded surface position.
            /// </summary>
            public float At;
            public Vector3 Vel;
        }
        /// <summary>
        /// Owned by this component: each entry's system and material are destroyed when it leaves
        /// the list or in OnDestroy.
        /// </summary>
        private readonly List<Lit> lit = new List<Lit>();
        private readonly Loops rainLoops = new Loops("NaturalWeather rain (recorded)");
        private readonly Loops windLoops = new Loops("NaturalWeather wind (recorded)");

        /// <summary>
        /// World down until the first LateUpdate stores the body's local down.
        /// </summary>
        private Vector3 downNow = Vector3.down;
        private Vector3 gustNow;

        private float flakeSizeSet = 1;

        /// <summary>
        /// Scratch arrays that Shade reuses every frame instead of allocating.
        /// </summary>
        private readonly Vector3[] looks = new Vector3[6];
        private readonly Color[] seen = new Color[6];

        /// <summary>
        /// Releases every object, material, texture and clip this component created, including the
        /// recorded loops, and leaves nothing playing.
        /// </summary>
        void OnDestroy()
        {
            foreach (Lit each in lit)
            {
                if (each.Drops != null)
                    Destroy(each.Drops.gameObject);
                if (each.Mat != null)
                    Destroy(each.Mat);
            }
            lit.Clear();
            if (hiss != null)
                Destroy(hiss.gameObject);
            if (hissClip != null)
                Destroy(hissClip);
            if (roar != null)
                Destroy(roar.gameObject);
            if (roarClip != null)
                Destroy(roarClip);
            if (rush != null)
                Destroy(rush.gameObject);
            if (rushClip != null)
                Destroy(rushClip);
            rainLoops.Drop();
            windLoops.Drop();
            if (follower != null)
                Destroy(follower);
            if (dropMat != null) Destroy(dropMat);
            if (flakeMat != null) Destroy(flakeMat);
            if (moteMat != null) Destroy(moteMat);
            if (streak != null) Destroy(streak);
            if (dot != null) Destroy(dot);
        }
    }
}
