using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather
{
    /// <summary>
    /// Where the clouds' weather comes from. Keystone's answers are used where Keystone is there and
    /// nothing is held to the stand-in. The mod's own stand-in weather is used otherwise.
    /// </summary>
    internal static class CloudSource
    {
        /// <summary>Whether the current answers are Keystone's; no Keystone, or a stand-in held, not.</summary>
        public static bool Keystones { get { return Keystone.Weather.There && CloudStandIn.Held == null; } }

        public static string Name
        {
            get
            {
                if (!Keystones) return "the clouds' own stand-in weather" + (CloudStandIn.Held != null ? " (held: " + CloudStandIn.Held + ")" : "");
                return Keystone.Weather.Provider.Name;
            }
        }

        /// <summary>The weather at a place: Keystone's where its answers are used, the stand-in's otherwise.</summary>
        public static Keystone.WeatherHere At(CelestialBody body, double latitude, double longitude, double ut)
        {
            if (!Keystones) return CloudStandIn.At(body, latitude, longitude, ut);
            return Keystone.Weather.At(body, latitude, longitude, ut);
        }

        /// <summary>An asking for many places at once; the provider's own where it has one, one place at a time otherwise.</summary>
        public static Func<double, double, Keystone.WeatherHere> Many(CelestialBody body, double ut)
        {
            if (!Keystones) return (latitude, longitude) => CloudStandIn.At(body, latitude, longitude, ut);
            // Where the provider gives nothing for many places, each place is asked on its own.
            var q = Provider.Many(body, ut);
            return q ?? ((latitude, longitude) => Keystone.Weather.At(body, latitude, longitude, ut));
        }

        /// <summary>
        /// Whether what Keystone answers about a body is settled. A body only ever heard of in writing
        /// has no pack at all, so what it says of no clouds there is the absence of a pack, not the
        /// body's nature.
        /// </summary>
        public static bool Settled(CelestialBody body) { return !Keystones || !(Keystone.Weather.Provider is Provider) || Provider.Knows(body); }

        /// <summary>How many weather cells a ring touches, filled into the list; Keystone's or the stand-in's.</summary>
        public static int Cells(CelestialBody body, double latitude, double longitude, double radius, double ut, List<Keystone.WeatherCell> into)
        {
            if (!Keystones) return CloudStandIn.Cells(body, latitude, longitude, radius, ut, into);
            return Keystone.Weather.Cells(body, latitude, longitude, radius, ut, into);
        }

        /// <summary>Whether a body's clouds are worth the looking at; Keystone's say so anywhere, the stand-in only where there is weather to shape.</summary>
        public static bool Worth(CelestialBody body)
        {
            return body != null && body.atmosphere && Grounded(body) && (Keystones || CloudStandIn.HasClouds(body));
        }

        /// <summary>Whether a body has solid ground and terrain under its air; what is left keeps the game's own clouds.</summary>
        public static bool Grounded(CelestialBody body) { return body != null && body.hasSolidSurface && body.pqsController != null; }

        /// <summary>Why a body keeps the game's own clouds, said, or nothing where it is not one the game and the mod share to begin with.</summary>
        public static string WhyNot(CelestialBody body)
        {
            // Bodies without air, and grounded bodies, get nothing said.
            if (!(body != null && body.atmosphere) || Grounded(body)) return "";
            return "No clouds of the mod's own on " + body.bodyName + ": it has no ground under its air, and keeps the clouds the game draws it with.";
        }

        /// <summary>
        /// What a layer's kind means for its cover, from 0 clear to 1 full. A negative number is
        /// returned where the kind says nothing. Fair-weather tufts grow with their depth.
        /// </summary>
        public static float Kind(Keystone.CloudLayer layer)
        {
            switch (layer.Kind)
            {
                // Depth up to 2000 m gives 0.5, rising to at most 0.68 once the layer is 2720 m
                // deep.
                case Keystone.CloudKind.Fair: return 0.5f + Mathf.Clamp((layer.Top - layer.Base - 2000f) / 4000f, 0f, 0.18f);
                case Keystone.CloudKind.Cumulus: return 0.62f;
                case Keystone.CloudKind.Stratocumulus: return 0.27f;
                case Keystone.CloudKind.Stratus: return 0.08f;
                case Keystone.CloudKind.Fog: return 0.04f;
                case Keystone.CloudKind.Shafts: return 0.30f;
                case Keystone.CloudKind.Lenticular: return 0.10f;
                case Keystone.CloudKind.Noctilucent: return 0.01f;
                // Callers must read a negative value as the kind saying nothing, not as a cover.
                default: return -1f;
            }
        }
    }

    /// <summary>
    /// The lightning the clouds are lit with. Keystone's flashes are kept, up to sixteen of them.
    /// Each is lit by the lamps where those are live, and by its own fading strokes otherwise. At
    /// most as many are lit at once as there are slots, and the dimmest gives way to a brighter one.
    /// </summary>
    internal static class CloudFlashes
    {
        private static readonly List<Keystone.WeatherFlash> flashes = new List<Keystone.WeatherFlash>();

        /// <summary>A flash Keystone reported, kept so it is there the moment the clouds are seen.</summary>
        public static void Add(Keystone.WeatherFlash f)
        {
            flashes.Add(f);
            // At most sixteen are kept; the earliest added is dropped first.
            if (flashes.Count > 16) flashes.RemoveAt(0);
        }

        public static int Now(CelestialBody body, double ut, Vector3d[] at, float[] brightness, float[] down)
        {
            // Every output slot is zeroed first, so slots that stay unfilled read as dark.
            for (int i = 0; i < brightness.Length; i++) { brightness[i] = 0f; down[i] = 0f; }
            // A flash on another body, more than 2 s past, or more than 60 s ahead is dropped. One
            // ahead by less is kept and skipped until its time.
            flashes.RemoveAll(f => f.Body != body || ut - f.Time > 2d || f.Time - ut > 60d);
            int n = 0;
            foreach (Keystone.WeatherFlash f in flashes)
            {
                double since = ut - f.Time;
                if (since < 0d) continue;
                float b, tornado;
                // Where the lamps give nothing, the flash is built from its own strokes, and
                // whatever Live set is overwritten.
                if (!(Lightning.Lamps && Lightning.Live(f, out b, out tornado)))
                {
                    b = 0f; tornado = 0f;
                    for (int s = 0; s < Math.Max(1, f.Strokes); s++)
                    {
                        // Stroke s starts 0.07 s after the one before, and from the second on it
                        // is late by a further 0, 0.02, 0.04 or 0.06 s, taken from two seed bits.
                        double from = since - s * 0.07 - (s > 0 ? 0.02 * ((f.Seed >> s) & 3) : 0d);
                        if (from < 0d) continue;
                        // Each stroke fades with a 0.04 s time constant: the first is 1 as it
                        // starts and about 0.37 after 0.04 s. Later strokes start at 0.7.
                        b += (float)Math.Exp(-from / 0.04) * (s == 0 ? 1f : 0.7f);
                    }
                    // A flash is never weighted below 0.2, however dim Keystone reports it.
                    b *= Mathf.Max(0.2f, f.Brightness);
                }
                if (b < 0.01f) continue;
                // The light sits at the tornado's height above the base where there is one. A
                // ground stroke sits 1500 m under the top but not below the base, and any other
                // flash sits mid-cloud.
                double deck = tornado > 0f ? f.Bottom + tornado : f.Ground ? Math.Max(f.Bottom, f.Top - 1500d) : (f.Bottom + f.Top) * 0.5;
                Vector3d place = body.GetWorldSurfacePosition(f.Latitude, f.Longitude, deck) - body.position;
                int slot = -1;
                // Slots fill in order until every slot of the array is used; n never passes its
                // length.
                if (n < at.Length) slot = n++;
                else
                {
                    // all slots lit: take over the dimmest if this one is brighter
                    int worst = 0;
                    for (int i = 1; i < n; i++) if (brightness[i] < brightness[worst]) worst = i;
                    // A flash no brighter than the dimmest lit one is not shown.
                    if (b > brightness[worst]) slot = worst;
                }
                if (slot >= 0) { at[slot] = place; brightness[slot] = b; down[slot] = tornado; }
            }
            // Only the first n slots hold flashes.
            return n;
        }
    }

    /// <summary>
    /// Dust devils on Duna and Kerbin. They are small whirls of dust, raised on dry ground in the
    /// afternoon sun under a calm, clear sky. Each is chosen from seeded slots around the camera, and
    /// only the nearest two are kept. They drift with the wind and are handed to Volumetric
    /// Explosions as streamers where it is installed at level 5 or over.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Devils : MonoBehaviour
    {
        private static bool tried, there, hooked;

        internal static readonly List<Devil> Now = new List<Devil>();
        internal static CelestialBody Body;
        public static string Report = "";

        internal struct Devil
        {
            public long key;
            public double lat, lon;
            public float radius, height, running, distance;
            public Vector2 move;
        }

        private const int Most = 2;
        private const double Reach = 4000d;
        private const double Slot = 240d;          // seconds a slot of devils spans

        private static float lookAt;
        private static readonly List<Devil> chosen = new List<Devil>();

        /// <summary>Feeds the devils to Volumetric Explosions as streamers, none over sea.</summary>
        private static class Whirls
        {
            public static void Hooked(bool want, ref bool hooked)
            {
                // Does nothing when already in the wanted state, so Feed is never added twice.
                if (want == hooked) return;
                if (want) VolumetricExplosions.Sources.Asked += Feed; else VolumetricExplosions.Sources.Asked -= Feed;
                hooked = want;
            }

            private static void Feed()
            {
                CelestialBody b = Body;
                if (b == null) return;
                foreach (Devil d in Now)
                {
                    double alt = b.TerrainAltitude(d.lat, d.lon, true);
                    // Where the ground is below sea level on a body with an ocean, the devil is
                    // skipped.
                    if (b.ocean && alt < 0d) continue;     // no devil over sea
                    Vector3d rim = b.GetWorldSurfacePosition(d.lat, d.lon, alt + 0.5);
                    Vector3d along = (rim - b.position).normalized, east, north;
                    Provider.Axes(b, rim, out east, out north, out _);
                    // The id keeps the key's low 28 bits over a fixed high part, so a devil keeps
                    // one id between calls.
                    VolumetricExplosions.Exhaust x = new VolumetricExplosions.Exhaust
                    {
                        id = unchecked((int)(0x50000000u + (uint)(d.key & 0x0FFFFFFFu))), rim = rim, along = along,
                        going = east * d.move.x + north * d.move.y, nozzle = d.radius, flame = d.height, running = d.running,
                        amount = .14f, shade = .62f, warm = 1f, lasts = 18f, tint = 0, fire = 0f, rides = null, kind = VolumetricExplosions.Source.Streamer, reach = 600f
                    };
                    VolumetricExplosions.Sources.Burning(ref x);
                }
            }
        }

        private void Update()
        {
            // Looked up once per run, since the loaded assemblies are read through reflection.
            if (!tried) { tried = true; there = Installed(); }
            CelestialBody body = FlightGlobals.currentMainBody;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // Only an explicit false turns dust or devils off.
            bool wanted = Weather.On && Weather.Dust != false && Weather.Devils != false && there && body != null && cam != null && body.atmosphere && !MapView.MapIsEnabled;
            Body = body;
            if (!wanted) Now.Clear();
            else if (Time.realtimeSinceStartup > lookAt) { lookAt = Time.realtimeSinceStartup + 0.5f; Choose(body, cam.transform.position); }
            // Any failure in hooking turns the devils off for the rest of the run.
            if (there) try { Whirls.Hooked(Now.Count > 0, ref hooked); }
            catch (Exception e) { there = false; Weather.Log("the dust devils are off: " + e.Message); }
            Report = !there || Now.Count == 0 ? "" : Now.Count + " dust devil" + (Now.Count == 1 ? "" : "s") + " near you";
        }

        private void OnDestroy()
        {
            Now.Clear();
            if (there && hooked) try { Whirls.Hooked(false, ref hooked); } catch (Exception) { }
        }

        /// <summary>Whether Volumetric Explosions at level 5 or over is loaded, looked up by name so the mod runs without it.</summary>
        private static bool Installed()
        {
            int level = 0;
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Assemblies whose types cannot be read are passed over.
                Type t; try { t = a.GetType("VolumetricExplosions.Sources", false); } catch (Exception) { continue; }
                System.Reflection.PropertyInfo p = t != null ? t.GetProperty("Level", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static) : null;
                if (p != null) try { level = Math.Max(level, (int)p.GetValue(null, null)); } catch (Exception) { }
            }
            return level >= 5;
        }

        /// <summary>
        /// The same cell, time slot and salt always give the same number, so the devils stay the
        /// same from one choosing to the next. Different salts give unrelated numbers.
        /// </summary>
        private static uint Mixed(long i, long j, long k, uint salt)
        {
            unchecked
            {
                uint h = (((2166136261u ^ salt ^ (uint)(i & 0xFFFFFFFFu)) * 16777619u ^ (uint)(j & 0xFFFFFFFFu)) * 16777619u ^ (uint)(k & 0xFFFFFFFFu)) * 16777619u;
                h = (h ^ (h >> 15)) * 2246822519u; h = (h ^ (h >> 13)) * 3266489917u; return h ^ (h >> 16);
            }
        }

        /// <summary>How readily a place throws one up, 0..1, by its biome.</summary>
        private static float Ground(CelestialBody body, double lat, double lon)
        {
            // A failed biome lookup leaves the name empty, and on Duna that still counts as open
            // ground.
            string biome = ""; try { biome = (ScienceUtil.GetExperimentBiome(body, lat, lon) ?? "").ToLowerInvariant(); } catch (Exception) { }
            // Duna: anywhere but its poles and ice
            if (body.bodyName == "Duna") { return !biome.Contains("pol") && !biome.Contains("ice") ? 1f : 0f; }
            // Kerbin: its deserts, and its badlands less so
            if (body.bodyName == "Kerbin") { if (biome.Contains("desert")) return .45f; if (biome.Contains("badlands")) return .30f; return 0f; }
            return 0f;
        }

        private static void Choose(CelestialBody body, Vector3d camera)
        {
            Now.Clear();
            double lat = body.GetLatitude(camera), lon = body.GetLongitude(camera);
            double camAlt = body.GetAltitude(camera);
            bool duna = body.bodyName == "Duna";
            if (!duna && body.bodyName != "Kerbin") return;  // only Duna and Kerbin raise them
            if (!Model.Allowed(body)) return;
            double groundAlt = body.TerrainAltitude(lat, lon, true);
            // With the camera more than 9 km above the ground, none are raised.
            if (camAlt - groundAlt > 9000d) return;
            double t = Planetarium.GetUniversalTime();
            Column column = Model.ColumnAt(World.Of(body), lat, lon, t);
            Base B = column.B;
            // the afternoon, with the sun well up
            float hour = (float)B.Hour;
            // Peaks at hour 22 and falls to about 0.37 at hours -8 and 52. It ramps up between -22
            // and -7 and down to 0 between 58 and 68.
            float lateSun = Mathf.Exp(-((hour - 22f) / 30f) * ((hour - 22f) / 30f)) * Mathf.Clamp01((hour + 22f) / 15f) * Mathf.Clamp01((68f - hour) / 10f);
            // This is 0 at a SunUp of 0.5 and below, and 1 at 0.75 and above.
            float sunUp = Mathf.Clamp01((B.SunUp - 0.5f) / 0.25f);
            // a calm wind
            float stir = Mathf.Sqrt(column.UE * column.UE + column.UN * column.UN);
            // Full up to 3 m/s of wind, or 4 on Duna, fading to none 4 m/s later.
            float calm = 1f - Mathf.SmoothStep(0f, 1f, (stir - (duna ? 4f : 3f)) / 4f);
            // a clear, dry sky: little low cloud, no rain, dust or fog
            float sky = Mathf.Clamp01(1f - 2f * column.Here.Low.Cover) * (column.Here.Rain > .02f ? 0f : 1f)
                * (1f - Mathf.Clamp01(B.Dust * 2f)) * (1f - Mathf.Clamp01(B.Fog * 3f));
            float hotness = body.bodyName == "Duna" ? .2f : .1f;
            // This is the chance of a devil per cell and time slot; Duna's is double Kerbin's
            // before the other factors.
            float chance = hotness * lateSun * sunUp * calm * sky * Mathf.Clamp01(.35f + .9f * B.Inst) * Mathf.Clamp01(1.3f - B.M);
            if (chance < .002f) return;
            // patches a few hundred metres across, each seeded per slot of time
            double slot = duna ? 700d : 900d, padLat = slot / body.Radius * 57.29577951308232,
                padLon = padLat / Math.Max(0.2, Math.Cos(lat * Math.PI / 180d));
            long i0 = (long)Math.Floor(lat / padLat), j0 = (long)Math.Floor(lon / padLon), k0 = (long)Math.Floor(t / Slot);
            Vector2 move = new Vector2(column.UE, column.UN) * 0.8f;
            chosen.Clear();
            // The previous time slot is searched too, because a devil can start late in one slot
            // and live into the next.
            for (long i = i0 - 5; i <= i0 + 5; i++) for (long j = j0 - 5; j <= j0 + 5; j++) for (long k = k0 - 1; k <= k0; k++)
            {
                uint got = Mixed(i, j, k, 1301u);
                // The low 16 bits, read as a fraction, decide whether the cell raises one in this
                // slot.
                if ((got & 65535u) / 65535f > chance) continue;
                uint h = Mixed(i, j, k, 7919u);
                // A devil starts within the first 60% of its slot and lasts 120 to 210 s.
                double slotT = k * Slot + Slot * 0.6 * ((h & 255u) / 255d);
                double lifespan = 120d + 90d * ((h >> 8 & 255u) / 255d);
                double elapsed = t - slotT;
                if (elapsed < 0d || elapsed > lifespan) continue;
                // The place lies within the middle 70% of its cell, so neighbouring devils never
                // sit on one cell edge.
                double lt = (i + 0.15 + 0.7 * (got >> 16 & 255u) / 255d) * padLat, lo = (j + 0.15 + 0.7 * (got >> 24 & 255u) / 255d) * padLon;
                float place = Ground(body, lt, lo);
                if (place <= 0f) continue;   // no ground to raise one

                float bearing = (float)(elapsed / 70d * 6.2832) + (h >> 16 & 255u) / 40f;
                // It drifts at 0.8 of the wind with a 25 m wobble, and the northward part is put
                // in degrees here.
                double mE = move.x * elapsed + 25d * Math.Sin(bearing), mN = (move.y * elapsed + 25d * Math.Cos(bearing * 0.8d)) / body.Radius * 57.29577951308232;
                double latNow = lt + mN, lonNow = lo + mE / (body.Radius * Math.Max(0.2, Math.Cos(lt * Math.PI / 180d))) * 57.29577951308232;
                Devil dv = new Devil { key = (i * 1000003L + j) * 31L + (k & 0xFFFFL), lat = latNow, lon = lonNow, move = move };
                // Distance in metres, from the cell size, along the ground only.
                double dx = (dv.lon - lon) / padLon * slot, dz = (dv.lat - lat) / padLat * slot;
                dv.distance = (float)Math.Sqrt(dx * dx + dz * dz);
                if (dv.distance > Reach) continue;
                float size = (h >> 24 & 255u) / 255f;
                // The size is squared, so small devils are more common than large ones.
                dv.radius = duna ? Mathf.Lerp(6f, 22f, size * size) : Mathf.Lerp(2.5f, 6f, size * size);
                dv.height = (duna ? Mathf.Lerp(250f, 700f, size) : Mathf.Lerp(80f, 220f, size)) * (0.7f + 0.3f * place);
                // Example: a 150 s devil 10 s old runs at a third of its strength. It rises over
                // its first 30 s and fades over its last 30 s.
                dv.running = Mathf.Clamp01((float)elapsed / 30f) * Mathf.Clamp01((float)(lifespan - elapsed) / 30f) * (0.55f + 0.45f * place);
                chosen.Add(dv);
            }
            // Only the nearest two are kept, whatever the order they were found in.
            chosen.Sort((a, c) => a.distance.CompareTo(c.distance));
            for (int n = 0; n < chosen.Count && n < Most; n++) Now.Add(chosen[n]);
        }
    }
}
