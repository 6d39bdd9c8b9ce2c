/*
 * Turns the thunder cells near the camera into lightning flashes, builds each flash's branching
 * channel, and lends the flash's light to the scene. Each frame Update asks Schedule for new
 * flashes, one draw per cell for every two-second slot, made by Flash and Make. It queues them in
 * pending and hands each due one to Begin. Begin counts the flash, gives it stroke times and a
 * channel from Channel and Walk, picks the lamp's point on the trunk, and for ground and craft
 * strikes makes the mesh and materials. Lit adds the flash to the ambient probe before each camera
 * renders and Unlit puts it back after. Start subscribes these handlers and OnDestroy removes them
 * and frees what was made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Keystone;

namespace NaturalWeather
{
    public sealed partial class Lightning : MonoBehaviour
    {
        /// <summary>
        /// Flashes that are drawn but not yet due, keyed by universal time. Update walks it from
        /// the end, so RemoveAt does not skip an entry.
        /// </summary>
        readonly List<Keystone.WeatherFlash> pending = new List<Keystone.WeatherFlash>();
        /// <summary>
        /// Bolts still being animated. Each owns its game object, mesh and material copies until
        /// Drop frees them.
        /// </summary>
        readonly List<Bolt> bolts = new List<Bolt>();
        /// <summary>
        /// Real times at which flashes began. Update trims any older than 60 seconds, and the count
        /// that is left makes Report.
        /// </summary>
        readonly List<float> lately = new List<float>();
        /// <summary>
        /// The last two-second slot already drawn. long.MinValue means none, so the next Schedule
        /// call only records the slot and draws nothing.
        /// </summary>
        long lastSlot = long.MinValue;
        /// <summary>
        /// Rebuilt on every Update. It is empty when no flash began in the last minute.
        /// </summary>
        public static string Report = "";

        /// <summary>
        /// core and glow are shared templates with the soft texture. Begin gives each drawn bolt
        /// its own copies to tint.
        /// </summary>
        Material core, glow;
        Texture2D soft;
        /// <summary>
        /// Only lamp is made in Start. Animate and OnDestroy check flashLight and nearLight for
        /// null before each use.
        /// </summary>
        Light flashLight, nearLight, lamp;
        internal static float AtCamera;   // the lamp's strength where the camera is
        /// <summary>
        /// lampHigh caps the lamp's height above the foot in Begin. Lamped uses lampRange and
        /// lampGain for the lamp's range and intensity; lampGain times the brightness is capped at
        /// 8.
        /// </summary>
        static float lampHigh = 400f, lampRange = 4000f, lampGain = 1f;
        /// <summary>
        /// Weights for a ground stroke and for a cloud flash when Animate picks the flash that sets
        /// the ambient in mode 4. A cloud flash counts twelve times more than a ground stroke of
        /// the same light.
        /// </summary>
        static float evenStroke = 0.010f, evenCloud = 0.12f;
        static bool lampShadows = false;
        // The bolts lit this frame.
        static readonly List<Bolt> live = new List<Bolt>();
        /// <summary>
        /// Chooses how the flash lights the scene. At 4 the ambient comes from the weighted best
        /// flash and the lamp is used. At 3 only the ambient is kept. Below 3 the ambient is zeroed
        /// and flashLight and nearLight are used: 0 auto, 2 per-pixel, 1 per-vertex.
        /// </summary>
        static int lightAs = 4;
        /// <summary>
        /// When set, Animate zeroes the ambient light, the lamp and flashLight's intensity.
        /// </summary>
        static bool lightDark = false;
        static float lightGain = 1f;
        /// <summary>
        /// Makes ByDay return 1, so daylight never dims the flash.
        /// </summary>
        static bool lightAllDay = false;
        /// <summary>
        /// The share of the light that comes from all round when lightAs is not 4. Mode 4 uses 0.5.
        /// </summary>
        static float lightRound = 0.125f;
        static readonly Color flashColour = new Color(0.84f, 0.88f, 1.0f);
        /// <summary>
        /// coreWide and glowWide are half-widths in screen pixels, turned into metres by the size
        /// of a pixel at each end's distance. coreBright and glowBright scale the tints.
        /// </summary>
        static float coreWide = 9f, glowWide = 18f, coreBright = 1f, glowBright = 0.77f;
        /// <summary>
        /// ByDay writes it every frame. It runs from 1 in darkness down to 0.06.
        /// </summary>
        internal static float dayShare = 1f;                 // how much of the flash's light shows against the daylight
        /// <summary>
        /// The pixel light count before the lamp raised it by one. -1 means it has not been raised.
        /// </summary>
        int pixelWere = -1;
        float litRound = 0.125f;             // how much of the light comes from all round
        Vector3 litFrom = Vector3.up;        // which way the light comes from
        /// <summary>
        /// Every layer except 5, 9, 10, 16 and 20. It is used only when there is no sun light whose
        /// mask can be copied.
        /// </summary>
        const int litLayers = ~((1 << 5) | (1 << 9) | (1 << 10) | (1 << 16) | (1 << 20));
        int litMask = litLayers;             // what it may light: the sun's layers, or these
        /// <summary>
        /// Pool of thunder sources. Voice reuses any source that is not playing.
        /// </summary>
        readonly List<AudioSource> voices = new List<AudioSource>();
        /// <summary>
        /// Time.time at which SAS is put back after a strike. -1 when nothing is pending.
        /// </summary>
        float sasBackAt = -1f;
        /// <summary>
        /// Distance in km of the nearest recent flash for Report. -1 until the first flash.
        /// </summary>
        float nearestKm = -1f;
        float nearestAt;                  // when the nearest was seen, real time
        /// <summary>
        /// Time.time before which Strikes does nothing; it rolls at most twice a second.
        /// </summary>
        float strikeCheck;
        /// <summary>
        /// sasWas and sasOf hold the SAS state and the vessel to put it back on.
        /// </summary>
        bool sasWas;
        Vessel sasOf;
        /// <summary>
        /// Set once a call to Keystone has thrown. After that SayLight never tries again.
        /// </summary>
        static bool lightUnsaid;

        float litNow;                     // the light it puts out this frame, for the camera
        bool litSet;                      // whether the ambient is altered, to be put back after
        SphericalHarmonicsL2 litWas;      // the ambient it stands in for
        AmbientMode litMode;              // and the ambient mode it stands in for

        /// <summary>
        /// Scratch lists that Draw and Strip clear and refill for each bolt, so drawing does not
        /// allocate every frame.
        /// </summary>
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<Color> cols = new List<Color>();
        readonly List<int> tris0 = new List<int>();
        readonly List<int> tris1 = new List<int>();
        readonly List<Vector3> placed = new List<Vector3>();
        readonly List<Vector3> sideIn = new List<Vector3>();
        readonly List<int> hung = new List<int>();
        readonly List<int> onward = new List<int>();
        readonly List<int> kept = new List<int>();
        readonly List<int> hangs = new List<int>();

        private void Start()
        {
            // If neither additive shader is found, core stays null. No bolt is then drawn and
            // InFront does nothing, though the flashes still light the scene.
            Shader additive = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
            if (additive != null)
            {
                soft = Soft();
                // Queue 3150 is past the default transparent queue (3000), so the bolts draw after
                // most transparent geometry.
                core = new Material(additive) { mainTexture = soft, renderQueue = 3150 };
                glow = new Material(additive) { mainTexture = soft, renderQueue = 3150 };
            }
            // The lamp lights the same layers as the sun.
            litMask = Sun.Instance != null && Sun.Instance.sunLight != null ? Sun.Instance.sunLight.cullingMask : litLayers;
            lamp = MakeLight("NaturalWeather stroke", LightType.Point, litMask);
            // The lamp must be a per-pixel light, which is why Lamped raises the pixel light count
            // by one while it is on.
            lamp.renderMode = LightRenderMode.ForcePixel;

            // OnDestroy removes these same three handlers. Without that, events would keep calling
            // into a destroyed component.
            Clouds.InFront += InFront;
            Camera.onPreRender += Lit;
            Camera.onPostRender += Unlit;
        }

        // A light in the flash's colour, switched off until it is needed.
        private static Light MakeLight(string name, LightType type, int mask)
        {
            Light l = new GameObject(name).AddComponent<Light>();
            l.type = type;
            l.intensity = 0;
            l.enabled = false;
            l.shadows = LightShadows.None;
            l.color = flashColour;
            l.cullingMask = mask;
            return l;
        }

        // The flash is lent to the ambient light before each camera renders, and put back after.
        private void Lit(Camera cam)
        {
            if (litNow <= 0 || litSet || cam == null || (cam.cullingMask & litMask) == 0) return;
            litWas = RenderSettings.ambientProbe; litMode = RenderSettings.ambientMode; litSet = true;
            // EvenNow turns trilight and flat ambient into an equivalent probe. Setting the mode
            // to Custom then makes Unity use the probe as written.
            SphericalHarmonicsL2 probe = EvenNow(litMode);
            // For example litNow 2 with litRound 0.5 adds a directional part of 2 from litFrom and
            // an even part of 1.
            probe.AddDirectionalLight(litFrom, flashColour, litNow);
            probe.AddAmbientLight(flashColour * (litNow * litRound));
            if (litMode != AmbientMode.Custom) RenderSettings.ambientMode = AmbientMode.Custom;
            RenderSettings.ambientProbe = probe;
        }

        // What makes the ambient it writes to: the probe, unless the sky is put together from colours.
        internal static SphericalHarmonicsL2 EvenNow(AmbientMode mode)
        {
            if (mode == AmbientMode.Custom || mode == AmbientMode.Skybox) return RenderSettings.ambientProbe;
            // Built afresh each time, for the gradient and flat colours may change.
            SphericalHarmonicsL2 probe = new SphericalHarmonicsL2();
            if (mode == AmbientMode.Trilight)
            {
                Color sky = RenderSettings.ambientSkyColor.linear, hill = RenderSettings.ambientEquatorColor.linear, under = RenderSettings.ambientGroundColor.linear;
                // The equator colour is the base. Sky minus equator is added from above and ground
                // minus equator from below, so up leans to the sky colour and down to the ground
                // colour.
                probe.AddAmbientLight(hill);
                probe.AddDirectionalLight(Vector3.up, sky - hill, 1f); probe.AddDirectionalLight(Vector3.down, under - hill, 1f);
            }
            else probe.AddAmbientLight(RenderSettings.ambientLight.linear);
            return probe;
        }

        /// <summary>
        /// Undoes Lit only if Lit changed something, and writes the mode only if it differs, so
        /// cameras Lit skipped are left alone.
        /// </summary>
        private void Unlit(Camera cam)
        {
            if (!litSet) return;
            litSet = false;
            RenderSettings.ambientProbe = litWas;
            if (RenderSettings.ambientMode != litMode) RenderSettings.ambientMode = litMode;
        }

        private void OnDestroy()
        {
            Clouds.InFront -= InFront;
            // Unlit(null) restores the ambient in case the component dies between a camera's
            // pre-render and post-render.
            Camera.onPreRender -= Lit; Camera.onPostRender -= Unlit; Unlit(null);
            foreach (Bolt b in bolts) Drop(b);
            bolts.Clear();
            // Lamped(null) switches the lamp off and restores the pixel light count it raised.
            Lamped(null, 0, null);
            live.Clear();
            if (lamp != null) Destroy(lamp.gameObject);
            if (flashLight != null) Destroy(flashLight.gameObject);
            if (nearLight != null) Destroy(nearLight.gameObject);
            // Only clips named "thunder", the ones PlayWhenMade makes, are destroyed. Recorded
            // clips are left alone.
            foreach (AudioSource a in voices) if (a != null) { if (a.clip != null && a.clip.name == "thunder") Destroy(a.clip); Destroy(a.gameObject); }
            if (core != null) Destroy(core);
            if (glow != null) Destroy(glow);
            if (soft != null) Destroy(soft);
            // A strike's SAS knock-out still pending is undone here, since Update will not run
            // again.
            if (sasBackAt > 0 && sasOf != null) sasOf.ActionGroups.SetGroup(KSPActionGroup.SAS, sasWas);
        }

        // ---------------- scheduling ----------------

        private void Update()
        {
            // Falls back to Camera.main outside the flight camera.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            CelestialBody body = WeatherDriver.Here();
            double now = Planetarium.GetUniversalTime();
            bool on = Weather.On && cam != null && body != null && body.atmosphere && Model.Allowed(body);

            // While HisSky is on, or weather is off, lastSlot is reset. When scheduling resumes it
            // starts from the current slot and does not fill in the slots missed.
            if (on && !HisSky.On)
            {
                Schedule(body, cam.transform.position, now);
            }
            else lastSlot = long.MinValue;

            // Start the flashes that are due.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (pending[i].Time > now) continue;
                Keystone.WeatherFlash fl = pending[i]; pending.RemoveAt(i);
                if (now - fl.Time > 3.0) continue;     // stale after a time warp
                Begin(fl, cam, Vector3.zero, false);
            }
            // Animate runs even when weather is off, so bolts already begun fade out and free
            // their objects.
            Animate(cam);

            if (HighLogic.LoadedSceneIsFlight && on) Strikes(body, now);

            if (sasBackAt > 0 && Time.time > sasBackAt) { if (sasOf != null) sasOf.ActionGroups.SetGroup(KSPActionGroup.SAS, sasWas); sasBackAt = -1; sasOf = null; }
            // The last minute is measured in real time, so time warp does not change it.
            lately.RemoveAll(delegate(float t) { return Time.realtimeSinceStartup - t > 60f; });
            Report = lately.Count > 0 ? lately.Count + (lately.Count == 1 ? " flash" : " flashes") + " in the last minute"
                + (nearestKm >= 0 ? ", the nearest " + nearestKm.ToString("F0") + " km off" : "") + "." : "";
        }

        // Flashes are drawn per two-second slot from the thunder cells about the camera.
        private void Schedule(CelestialBody body, Vector3 camPos, double ut)
        {
            // For example ut 206.5 gives slot 103.
            long slot = (long)Math.Floor(ut / 2.0);
            // First call, a gap of over 15 slots (30 s), or warp above 4x: the slot is recorded
            // with no flashes, so a burst of missed flashes is not produced at once.
            if (lastSlot == long.MinValue || slot - lastSlot > 15 || TimeWarp.CurrentRate > 4f) { lastSlot = slot; return; }
            if (slot == lastSlot) return;
            World w = World.Of(body);
            double lat = body.GetLatitude((Vector3d)camPos, false);
            double lon = body.GetLongitude((Vector3d)camPos, false);
            // The cells are fetched once, at the current time and camera position, and reused for
            // every slot being caught up.
            List<Keystone.WeatherCell> cells = Model.RegionCells(w, lat, lon, ut);
            // For example lastSlot 100 and slot 103 give each cell a draw for slots 101, 102 and
            // 103.
            for (long s = lastSlot + 1; s <= slot; s++)
            {
                foreach (Keystone.WeatherCell c in cells)
                    if (Flash(body, w, c, s, out Keystone.WeatherFlash f)) pending.Add(f);
            }
            lastSlot = slot;
        }

        // Whether a thunder cell flashes in two-second slot s, and the flash it makes.
        internal static bool Flash(CelestialBody body, World w, Keystone.WeatherCell c, long s, out Keystone.WeatherFlash f)
        {
            f = default(Keystone.WeatherFlash);
            // Only thunder cells of strength 0.25 or more flash.
            if (!c.Thunder || c.Strength < 0.25f) return false;
            // For example strength 0.5 with a climate factor of 1 gives 2 flashes a minute. The
            // chance per two-second slot is then 2 × 2 / 60, about 0.067.
            float perMinute = 8f * c.Strength * c.Strength * w.Climate.Lightning;
            // The draw comes from a hash of the cell's id and the slot, not from a random
            // generator, so each cell and slot pair has its own fixed outcome.
            uint h = Noise.Hash((uint)c.Id ^ Noise.Hash((uint)s * 2654435761u));
            if (Noise.Unit(h) > perMinute * 2f / 60f) return false;
            // The flash time is the slot's start plus up to two seconds, so flashes spread within
            // the slot.
            f = Make(body, w, c, s * 2.0 + 2.0 * Noise.Unit(Noise.Hash(h ^ 81u)), h);
            return true;
        }

        // A flash somewhere in the cell, its place and shape all from the hash.
        internal static Keystone.WeatherFlash Make(CelestialBody body, World w, Keystone.WeatherCell c, double time, uint h)
        {
            float angle = 2f * Mathf.PI * Noise.Unit(Noise.Hash(h ^ 17u));
            // The offset reaches 0.7 of the cell radius. The square root spreads points evenly
            // over the disc's area rather than crowding the middle.
            float off = c.Radius * 0.7f * Noise.Sqrt(Noise.Unit(Noise.Hash(h ^ 18u)));
            double north = off * Math.Cos(angle);
            double east = off * Math.Sin(angle);
            // Metres north are turned to degrees through the world radius. For example 10 km on a
            // 600 km radius is about 0.95 degrees.
            double lat = c.Latitude + north / w.Radius * 180.0 / Math.PI;
            // Metres east are divided by the cosine of the latitude, floored at 0.05, so near the
            // poles the change in longitude stays bounded.
            double lon = c.Longitude + east / (w.Radius * Math.Max(0.05, Math.Cos(c.Latitude * Math.PI / 180.0))) * 180.0 / Math.PI;
            // Only grounded worlds get ground strokes, with chance 0.3 × strength + 0.05, for
            // example 35 % at strength 1.
            bool ground = w.Grounded && Noise.Unit(Noise.Hash(h ^ 19u)) < 0.3f * c.Strength + 0.05f;
            // Terrain below zero is floored to 0, so ground strokes end at sea level over water.
            float floor = Math.Max(0f, w.Ground(lat, lon));
            return new Keystone.WeatherFlash
            {
                Id = (int)h & int.MaxValue,
                Body = body, Latitude = lat, Longitude = lon,
                Bottom = ground ? floor : c.Base + 1500f,
                Top = c.Base + (c.Top - c.Base) * (0.45f + 0.25f * Noise.Unit(Noise.Hash(h ^ 20u))),
                Ground = ground, Time = time,
                Brightness = 0.6f + 0.8f * Noise.Unit(Noise.Hash(h ^ 21u)),
                Strokes = ground ? 1 + (int)(Noise.Unit(Noise.Hash(h ^ 22u)) * 4.99f) : 1 + (int)(Noise.Unit(Noise.Hash(h ^ 23u)) * 2.5f),
                Seed = (int)h
            };
        }

        /// <summary>
        /// Starts a flash: it reports and counts the flash first, so flashes with no camera or
        /// beyond 80 km still reach Keystone and Report. Only those within 80 km become bolts.
        /// </summary>
        private void Begin(Keystone.WeatherFlash f, Camera cam, Vector3 strikeAt, bool onCraft, bool onward = false)
        {
            Keystone.Weather.Flash(f);
            lately.Add(Time.realtimeSinceStartup);
            if (cam == null || f.Body == null) return;
            Vector3d foot = f.Body.GetWorldSurfacePosition(f.Latitude, f.Longitude, f.Bottom);
            float dist = (float)((Vector3d)cam.transform.position - foot).magnitude;
            // The new distance replaces the nearest if it is nearer or if the nearest was seen over
            // a minute ago, so a stale near value does not outlive its minute.
            if (nearestKm < 0 || dist / 1000f < nearestKm || Time.realtimeSinceStartup - nearestAt > 60f)
            { nearestKm = dist / 1000f; nearestAt = Time.realtimeSinceStartup; }
            if (dist > 80000f) return;

            Bolt b = new Bolt { F = f, Body = f.Body, Born = Time.realtimeSinceStartup, BornFrame = Time.frameCount, Distance = dist };
            b.Strokes = new float[Math.Max(1, f.Strokes)];
            // Seeded from the flash, so its stroke times and channel shape are set by the flash
            // alone.
            System.Random rng = new System.Random(f.Seed);
            float at = 0;
            for (int i = 0; i < b.Strokes.Length; i++)
            {
                b.Strokes[i] = at;
                // Strokes follow each other 35 to 95 ms apart.
                at += 0.035f + 0.06f * (float)rng.NextDouble();
            }
            b.OnCraft = onCraft;
            b.Through = onCraft ? strikeAt : Vector3.zero;
            Channel(b, rng, f.Top - f.Bottom, f.Ground, onCraft, strikeAt, onward);
            if (!onCraft) b.Under = CloudUnder(f);

            // The lamp sits on the trunk, near the height wanted.
            float lampZ = onCraft ? strikeAt.z + 60f : Mathf.Min(lampHigh, Mathf.Max(150f, Mathf.Min(b.Under, f.Top - f.Bottom)));
            float best = float.MaxValue;
            for (int i = 0; i < b.Points.Count; i++)
            {
                // Weight 0.99 or more picks the trunk (weight 1) over branches (0.35 and less).
                if (b.Weight[i] >= 0.99f && Mathf.Abs(b.Points[i].z - lampZ) < best)
                {
                    best = Mathf.Abs(b.Points[i].z - lampZ);
                    b.Lamp = b.Points[i];
                }
            }

            // Only ground and craft strikes get a mesh; cloud flashes only light the scene.
            if (Weather.Flashes && core != null && (f.Ground || onCraft))
            {
                b.Go = new GameObject("NaturalWeather bolt");
                b.Go.layer = 0;
                b.Mesh = new Mesh { name = "bolt" };
                b.Mesh.MarkDynamic();
                b.Go.AddComponent<MeshFilter>().sharedMesh = b.Mesh;
                MeshRenderer r = b.Go.AddComponent<MeshRenderer>();
                b.Glow = new Material(glow); b.Core = new Material(core);
                r.sharedMaterials = new Material[] { b.Glow, b.Core };
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                b.Renderer = r;
                b.Drawn = true;
            }
            bolts.Add(b);
            // Thunder is made only at 1x time (rate up to 1.01) and when its volume setting is
            // above 0.01.
            if (Weather.Thunder > 0.01f && TimeWarp.CurrentRate <= 1.01f) Thunder(b, cam.transform.position, foot);
        }

        // The channel from the cloud down to the ground, the craft, or across the cloud.
        private static void Channel(Bolt b, System.Random rng, float height, bool ground, bool onCraft, Vector3 strikeAt, bool onward)
        {
            // Heights under 300 m are raised to 300. Points are metres east, north and up from the
            // foot, and point 0 is the top, with parent -1 and weight 1.
            height = Mathf.Max(300f, height);
            b.Points.Add(new Vector3(0, 0, height));
            b.From.Add(-1);
            b.Weight.Add(1f);
            // About 55 steps span the height.
            float step = height / 55f;
            if (onCraft)
            {
                Walk(b, rng, 0, strikeAt, step, 1f, 2, true, strikeAt);
                // When the craft is in flight (onward) and the struck point is over 4 m up, the
                // walk carries on from the last point to the ground.
                if (onward && strikeAt.z > 4f) Walk(b, rng, b.Points.Count - 1, Vector3.zero, step, 1f, 1, true, strikeAt);
                return;
            }
            // A cloud flash ends at a random point within one height either way across, at 0.7 of
            // the height.
            Vector3 end = ground ? Vector3.zero : new Vector3((float)(rng.NextDouble() - 0.5) * height * 2f, (float)(rng.NextDouble() - 0.5) * height * 2f, height * 0.7f);
            Walk(b, rng, 0, end, step, 1f, 2, ground, end);
        }

        // A jagged walk towards the target, branching now and then.
        private static void Walk(Bolt b, System.Random rng, int from, Vector3 target, float step, float weight, int depth, bool fine = false, Vector3 about = default(Vector3))
        {
            // Adds points with their parent index and weight, and ends with the exact target. The
            // 400-step cap bounds each walk when the jitter keeps it from closing in.
            Vector3 at = b.Points[from];
            int last = from;
            int count = 0;
            float full = step;
            while (count++ < 400)
            {
                // In fine mode the step shrinks to a fifth of the distance from about, but not
                // below 2 m, so the channel meets the struck point closely.
                if (fine) step = Mathf.Min(full, Mathf.Max(2f, (about - at).magnitude * 0.2f));
                if ((target - at).magnitude <= step) break;
                Vector3 towards = (target - at).normalized;
                // Vertical jitter is halved, so the walk wanders more across than up and down.
                Vector3 jitter = new Vector3((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1) * 0.5f);
                Vector3 dir = (towards + jitter * 0.75f).normalized;
                float length = step * (0.5f + (float)rng.NextDouble());
                at += dir * length;
                b.Points.Add(at);
                b.From.Add(last);
                b.Weight.Add(weight);
                last = b.Points.Count - 1;
                // The branch chance is scaled by step / full, so the shorter fine steps do not add
                // more branches per metre.
                if (depth > 0 && rng.NextDouble() < 0.07 * step / full)
                {
                    // Branches head downward, with z between -0.6 and -1.6 before normalising.
                    // They reach 15 % to 50 % of the current height, with 0.35 of the parent's
                    // weight and one less level of depth.
                    Vector3 side = new Vector3((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1), -0.6f - (float)rng.NextDouble()).normalized;
                    float reach = at.z * (0.15f + 0.35f * (float)rng.NextDouble());
                    Walk(b, rng, last, at + side * reach, full * 0.8f, weight * 0.35f, depth - 1, fine, about);
                }
            }
            b.Points.Add(target);
            b.From.Add(last);
            b.Weight.Add(weight);
        }

        /// <summary>
        /// One bolt being animated. Points, From and Weight are parallel lists, and From[i] is
        /// point i's parent, -1 for the root.
        /// </summary>
        private sealed class Bolt
        {
            public Keystone.WeatherFlash F;
            public CelestialBody Body;
            public float Born;
            public int BornFrame;
            /// <summary>
            /// Stroke start times in seconds after Born.
            /// </summary>
            public float[] Strokes;
            public bool OnCraft;
            /// <summary>
            /// The struck point in east, north and up metres from the foot. Zero unless OnCraft.
            /// </summary>
            public Vector3 Through;
            public GameObject Go;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            // Its own copies of the glow and core, tinted to its own brightness.
            public Material Glow, Core;
            /// <summary>
            /// True only when a mesh and materials were made for it.
            /// </summary>
            public bool Drawn;
            public float Distance;
            /// <summary>
            /// True when InFront draws it with the clouds and its own renderer is off.
            /// </summary>
            public bool Front;
            /// <summary>
            /// The world position of its mesh, set by Draw each frame.
            /// </summary>
            public Vector3 Origin;
            /// <summary>
            /// The trunk point the lamp is placed at, in east, north and up metres from the foot.
            /// </summary>
            public Vector3 Lamp;
            /// <summary>
            /// Now is this frame's Envelope and Seen the larger of that and Lingers.
            /// </summary>
            public float Now;
            public float Seen;
            public readonly List<Vector3> Points = new List<Vector3>();
            public readonly List<int> From = new List<int>();
            public readonly List<float> Weight = new List<float>();
            /// <summary>
            /// Metres from its bottom up to the lowest cloud base. float.MaxValue when there is no
            /// cloud layer or no body, and for craft strikes.
            /// </summary>
            public float Under = float.MaxValue;
        }
    }
}
