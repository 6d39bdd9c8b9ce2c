namespace NaturalWeather
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;

    /// <summary>Read the other sky mod's clouds where they float over our weather.</summary>
    /// <remarks>
    /// While the other mod's cloud volumes are drawn around the current world, each volume is
    /// sampled by reflection (SampleCoverage and its cloud types) along seven rays round the
    /// vertical. The result is a measured low, middle and high deck plus rain and storm strength,
    /// which Over() lays onto the weather near the place it was measured.
    /// </remarks>
    internal static class HisSky
    {
        /// <summary>The reach of the seen deck, from its sample point.</summary>
        private const double Reach = 12000;

        /// <summary>Probe altitudes across a volume's shell; the maximum over the levels is what
        /// was seen along a ray.</summary>
        private const int Levels = 10;

        /// <summary>The last look's result; null where nothing was seen.</summary>
        private static volatile Seen seen;

        /// <summary>The type the bindings below were made for; reflection once per type.</summary>
        private static Type madeFor;

        /// <summary>Whether this type reads: the methods exist with the expected signatures.</summary>
        private static bool usable;

        /// <summary>The sampler: (at, out kind, aboveSea) -> coverage 0..1.</summary>
        private static MethodInfo sample;

        /// <summary>Rain from a kind: the particle field density of that kind.</summary>
        private static MethodInfo rainOf;

        /// <summary>Lightning from a kind: the lightning frequency of that kind.</summary>
        private static MethodInfo lightningOf;

        /// <summary>The two radii sampled across, and the sea level.</summary>
        private static MethodInfo inner, outer, sea;

        /// <summary>The two volume fields that tell whether a volume rains or lightens.</summary>
        private static FieldInfo rainField, boltsField;

        /// <summary>The body the volumes were last listed for.</summary>
        private static CelestialBody lookedFor;

        /// <summary>The particle field's config, its threshold range and the kinds' ambient volume.</summary>
        private static FieldInfo fieldConfig;
        private static FieldInfo configMin, configMax, kindVolume;
        /// <summary>
        /// The volume's CloudTypes list, read as an IList when its ambient volumes are muted.
        /// </summary>
        private static PropertyInfo kinds;
        /// <summary>
        /// Bound layer per volume object, including null for volumes that failed to bind.
        /// </summary>
        private static readonly Dictionary<object, Layer> layers = new Dictionary<object, Layer>();
        private static readonly List<object> volumes = new List<object>();
        /// <summary>
        /// Starting at -100 makes the first Look pass both the half-second and the ten-second
        /// checks.
        /// </summary>
        private static float lookedAt = -100, listedAt = -100;
        private static int listedShown = -1;

        /// <summary>The live volumes this sample will be taken from, each bound once.</summary>
        private static readonly List<Layer> drawn = new List<Layer>();

        /// <summary>Seven rays: straight up plus six tilted round the vertical.</summary>
        private static readonly Vector3d[] ways = new Vector3d[7];
        /// <summary>
        /// Originals keyed by object and saved only once, so a repeated quiet never overwrites a
        /// kept value with the muted one.
        /// </summary>
        private static readonly Dictionary<object, Vector2> keptThresholds = new Dictionary<object, Vector2>();
        private static readonly Dictionary<object, float> keptVolumes = new Dictionary<object, float>();
        private static bool sceneWatched;

        /// <summary>True where the last look saw the other mod's clouds.</summary>
        public static bool On
        {
            get { return seen != null; }
        }

        /// <summary>
        /// Binds once per volume type; a new type clears the cached layers, whose delegates belong
        /// to the old one. A null type is remembered as unusable. Only the six sampler members
        /// decide usability; the rain, lightning and config fields are optional.
        /// </summary>
        private static bool Usable(Type t)
        {
            if (t == madeFor) return usable;
            madeFor = t;
            usable = false;
            layers.Clear();
            if (t == null) return false;
            try
            {
                sample = t.GetMethod("SampleCoverage", BindingFlags.Instance | BindingFlags.Public, null,
                    new[] { typeof(Vector3), typeof(float).MakeByRefType(), typeof(bool) }, null);
                rainOf = t.GetMethod("GetInterpolatedCloudTypeParticleFieldDensity",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(float) }, null);
                lightningOf = t.GetMethod("GetInterpolatedCloudTypeLightningFrequency",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(float) }, null);
                inner = t.GetProperty("InnerSphereRadius", BindingFlags.Instance | BindingFlags.Public)?.GetGetMethod();
                outer = t.GetProperty("OuterSphereRadius", BindingFlags.Instance | BindingFlags.Public)?.GetGetMethod();
                sea = t.GetProperty("PlanetRadius", BindingFlags.Instance | BindingFlags.Public)?.GetGetMethod();
                rainField = t.GetField("particleField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                boltsField = t.GetField("lightning", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                usable = sample != null && rainOf != null && lightningOf != null &&
                    inner != null && outer != null && sea != null;
                fieldConfig = rainField != null
                    ? rainField.FieldType.GetField("particleFieldConfigObject", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    : null;
                configMin = fieldConfig != null
                    ? Single(fieldConfig.FieldType.GetField("minCoverageThreshold", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    : null;
                configMax = fieldConfig != null
                    ? Single(fieldConfig.FieldType.GetField("maxCoverageThreshold", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    : null;
                kinds = t.GetProperty("CloudTypes", BindingFlags.Instance | BindingFlags.Public);
                Type kindType = kinds != null && kinds.PropertyType.IsGenericType
                    ? kinds.PropertyType.GetGenericArguments()[0] : null;
                kindVolume = kindType != null
                    ? Single(kindType.GetField("ambientVolume", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) : null;
            }
            catch (Exception) { usable = false; }
            return usable;
        }

        /// <summary>
        /// Keeps a field only if it is a float, since QuietRain casts its value to float and writes
        /// float values into it.
        /// </summary>
        private static FieldInfo Single(FieldInfo f)
        {
            return f != null && f.FieldType == typeof(float) ? f : null;
        }

        /// <summary>
        /// Delegates are built with throwOnBindFailure false, so a mismatch gives null and the
        /// volume is cached as null. It is then never bound again.
        /// </summary>
        private static Layer LayerOf(object v)
        {
            Layer layer;
            if (layers.TryGetValue(v, out layer)) return layer;
            layer = null;
            try
            {
                Layer made = new Layer
                {
                    Sample = (Sampler)Delegate.CreateDelegate(typeof(Sampler), v, sample, false),
                    RainOf = (Func<float, float>)Delegate.CreateDelegate(typeof(Func<float, float>), v, rainOf, false),
                    LightningOf = (Func<float, float>)Delegate.CreateDelegate(typeof(Func<float, float>), v, lightningOf, false),
                    Inner = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), v, inner, false),
                    Outer = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), v, outer, false),
                    Sea = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), v, sea, false),
                    Rains = rainField != null && rainField.GetValue(v) != null,
                    Lightens = boltsField != null && boltsField.GetValue(v) != null,
                };
                if (made.Sample != null && made.RainOf != null && made.LightningOf != null &&
                    made.Inner != null && made.Outer != null && made.Sea != null)
                    layer = made;
            }
            catch (Exception) { }
            layers[v] = layer;
            return layer;
        }

        /// <summary>Whether our own weather and its rain are switched on.</summary>
        private static bool OursRain
        {
            get { return Weather.On != null && (bool)Weather.On && Weather.Rain != null && (bool)Weather.Rain; }
        }

        /// <summary>Switches the other mod's rain off: each particle field config's threshold range
        /// and the kinds' ambient volume, kept per object and put back once our rain is off.</summary>
        private static void QuietRain(bool water)
        {
            // Without our rain, or on a dry world, the other mod's rain is restored instead.
            if (!OursRain || !water)
            {
                PutBack();
                return;
            }
            foreach (object v in volumes)
            {
                Layer layer;
                if (!layers.TryGetValue(v, out layer) || layer == null || !layer.Rains) continue;
                try
                {
                    object field = rainField.GetValue(v);
                    object cfg = field != null && fieldConfig != null ? fieldConfig.GetValue(field) : null;
                    if (cfg != null && configMin != null && configMax != null &&
                        !keptThresholds.ContainsKey(cfg))
                    {
                        keptThresholds[cfg] = new Vector2((float)configMin.GetValue(cfg), (float)configMax.GetValue(cfg));
                        // A threshold range of 2..3 lies above any coverage the sampler returns,
                        // so the particle field never shows.
                        configMin.SetValue(cfg, 2f);
                        configMax.SetValue(cfg, 3f);
                    }
                    if (kindVolume != null && kinds != null)
                    {
                        var list = kinds.GetValue(v, null) as System.Collections.IList;
                        if (list != null) foreach (object kind in list)
                        {
                            if (kind != null && !keptVolumes.ContainsKey(kind))
                            {
                                keptVolumes[kind] = (float)kindVolume.GetValue(kind);
                                kindVolume.SetValue(kind, 0f);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>The other mod's rain, back where it was kept; also at every scene change.</summary>
        public static void PutBack()
        {
            if (keptThresholds.Count == 0 && keptVolumes.Count == 0) return;
            foreach (var kept in keptThresholds)
            {
                try { configMin.SetValue(kept.Key, kept.Value.x); configMax.SetValue(kept.Key, kept.Value.y); }
                catch (Exception) { }
            }
            foreach (var kept in keptVolumes)
            {
                try { kindVolume.SetValue(kept.Key, kept.Value); }
                catch (Exception) { }
            }
            // Cleared so the next quiet saves the current values afresh.
            keptThresholds.Clear();
            keptVolumes.Clear();
        }

        /// <summary>The frame's look, at most twice a second over the same body; the volume list
        /// is re-read when the body changes, every ten seconds, or when the shown count changes.</summary>
        public static void Look()
        {
            // Subscribed once, so every scene change restores the other mod's rain.
            if (!sceneWatched) { sceneWatched = true;
                GameEvents.onGameSceneLoadRequested.Add((GameScenes s) => PutBack()); }
            CelestialBody body = HighLogic.LoadedSceneIsFlight && !MapView.MapIsEnabled
                ? FlightGlobals.currentMainBody : null;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (body == null || cam == null || !body.atmosphere || CloudsEve.HidingHis ||
                Clouds.Drawing || !Usable(CloudsEve.HisVolumeType))
            {
                seen = null;
                PutBack();
                return;
            }
            float now = Time.realtimeSinceStartup;
            // Throttled on real time, but a change of body always looks at once.
            if (now - lookedAt < 0.5f && body == lookedFor) return;
            lookedAt = now;
            if (body != lookedFor || now - listedAt > 10f || CloudsEve.HisShown != listedShown)
            {
                CloudsEve.HisVolumes(body, volumes);
                drawn.Clear();
                foreach (object v in volumes)
                {
                    Layer l = LayerOf(v);
                    if (l != null) drawn.Add(l);
                }
                lookedFor = body;
                listedAt = now;
                listedShown = CloudsEve.HisShown;
            }
            if (drawn.Count == 0)
            {
                seen = null;
                PutBack();
                return;
            }
            World w = World.Of(body);
            bool water = w != null && w.Climate.Water > 0f;
            QuietRain(water);
            CloudsEve.QuietHisWet();
            Vector3d centre = body.position;
            Vector3d cameraAt = cam.transform.position;
            double lat = body.GetLatitude(cameraAt), lon = body.GetLongitude(cameraAt);
            double ground = body.TerrainAltitude(lat, lon, true);
            // An ocean floor reads below zero; clamping puts the rain taps above the sea surface.
            if (body.ocean && ground < 0) ground = 0;
            Provider.Axes(body, cameraAt, out Vector3d east, out Vector3d north, out Vector3d up);
            ways[0] = up;
            for (int i = 1; i < 7; i++)
            {
                double turn = i * Math.PI / 3;
                // The tilt is 4000 / Radius on a unit up vector. On a 600 km world that is about
                // 0.0067, so near the surface each ray sits about 4 km out, 60 degrees apart.
                ways[i] = (up + (Math.Cos(turn) * east + Math.Sin(turn) * north) * (4000 / body.Radius)).normalized;
            }
            float best = 0, stormy = 0;

            foreach (Layer l in drawn) if (l.Rains) { if (!water) continue;
                // Rain is sampled just above the ground under the camera.
                try
                {
                    float inner = l.Inner(), outer = l.Outer(), sealvl = l.Sea();
                    for (int i = 0; i < 3; i++)
                    {
                        // Radii from the centre: 60, 310 and 560 m above the ground. Taps outside
                        // the volume's shell are skipped.
                        double alt = sealvl + ground + 60 + 250 * i;
                        if (alt < inner || alt > outer) continue;
                        float s = l.Sample(centre + up * alt, out float kind, false);
                        // Coverage up to 0.15 gives no rain. For example, s = 0.575 gives 0.5
                        // times the kind's density.
                        best = Math.Max(best, Mathf.Clamp01((s - 0.15f) / 0.85f) * l.RainOf(kind));
                    }
                    // Thunder: the deepest tap along each ray, times that kind's lightning frequency.
                    if (!l.Lightens) continue;
                    for (int ring = 0; ring < 7; ring++)
                    {
                        float deep = 0, kind = 0;
                        for (int i = 0; i < Levels; i++)
                        {
                            // Level midpoints sit at 5%, 15% … 95% through the shell.
                            float s = l.Sample(centre + ways[ring] * (inner + (i + 0.5f) / Levels * (outer - inner)), out float k, false);
                            if (s > deep) { deep = s; kind = k; }
                        }
                        // Shallow cloud below 0.1 makes no storm. Deep 0.3 at frequency 1 gives
                        // 0.6.
                        if (deep > 0.1f)
                            stormy = Math.Max(stormy, Mathf.Clamp01(2 * deep * l.LightningOf(kind)));
                    }
                }
                catch (Exception) { }
            }

            // Each non-raining volume adds to the deck of the band its base falls in above the ground.
            Keystone.CloudLayer[] measured = new Keystone.CloudLayer[3];
            // Base starts at MaxValue so Math.Min takes the first real base. Bands that stay
            // unmeasured are reset after the loop.
            for (int i = 0; i < 3; i++) measured[i].Base = float.MaxValue;
            foreach (Layer l in drawn) if (!l.Rains)
            {
                try
                {
                    float inner = l.Inner(), outer = l.Outer(), sealvl = l.Sea();
                    if (outer <= inner) continue;
                    float cover = 0, wet = 0, bottom = float.MaxValue, top = float.MinValue;
                    for (int ring = 0; ring < 7; ring++)
                    {
                        float deep = 0;
                        for (int i = 0; i < Levels; i++)
                        {
                            float alt = inner + (i + 0.5f) / Levels * (outer - inner);
                            float s = l.Sample(centre + ways[ring] * alt, out _, false);
                            deep = Math.Max(deep, s);
                            if (ring == 0 && s > 0.02f)
                            {
                                // the cloud's bounds come from the vertical ray only.
                                bottom = Math.Min(bottom, alt);
                                top = Math.Max(top, alt);
                            }
                        }
                        // Doubled, so a ray reading 0.5 or more counts as fully covered.
                        cover += Mathf.Clamp01(deep * 2f);
                        if (ring == 0) wet = deep;
                    }
                    float c = cover / 7;
                    if (c < 0.02f) continue;
                    // If the vertical ray saw nothing, the shell's bounds stand in. Subtracting
                    // the sea radius turns radii into altitudes above sea level.
                    float cloudBase = (bottom < float.MaxValue ? bottom : inner) - sealvl;
                    float cloudTop = (top > float.MinValue ? top : outer) - sealvl;
                    float aboveGround = cloudBase - (float)ground;
                    // Below 2500 m above the ground is low, up to 6500 m is middle, and higher is
                    // high. A base below the ground falls into low.
                    int band = aboveGround < 2500f ? 0 : aboveGround < 6500f ? 1 : 2;
                    Keystone.CloudKind kind;
                    if (band == 2) kind = Keystone.CloudKind.Cirrus;
                    else if (band == 1) kind = c > 0.75f ? Keystone.CloudKind.Altostratus : Keystone.CloudKind.Altocumulus;
                    else kind = cloudTop - cloudBase > 2500f && stormy >= 0.5f ? Keystone.CloudKind.Cumulonimbus
                        : c > 0.75f ? Keystone.CloudKind.Stratocumulus : Keystone.CloudKind.Cumulus;

                    // The layer is a value copy and is written back below.
                    var slot = measured[band];
                    // The first volume sets the kind, and a greater cover replaces it. A
                    // cumulonimbus always wins and is never displaced.
                    if (slot.Kind == Keystone.CloudKind.None ||
                        (c > slot.Cover && slot.Kind != Keystone.CloudKind.Cumulonimbus) ||
                        kind == Keystone.CloudKind.Cumulonimbus)
                        slot.Kind = kind;
                    // Covers combine as overlapping fractions: 0.5 and 0.4 give 1 - 0.5 × 0.6 =
                    // 0.7, which never exceeds 1.
                    slot.Cover = 1 - (1 - slot.Cover) * (1 - c);
                    slot.Base = Math.Min(slot.Base, cloudBase);
                    slot.Top = Math.Max(slot.Top, cloudTop);
                    slot.Water = Math.Max(slot.Water, Mathf.Clamp01(wet));
                    measured[band] = slot;
                }
                catch (Exception) { }
            }
            // no phantom bands from unmeasured layers.
            for (int band = 0; band < 3; band++) if (measured[band].Kind == Keystone.CloudKind.None) measured[band] = default(Keystone.CloudLayer);
            var sawIt = new Seen();
            sawIt.World = body.bodyName;
            sawIt.Lat = lat;
            sawIt.Lon = lon;
            sawIt.Low = measured[0];
            sawIt.Middle = measured[1];
            sawIt.High = measured[2];
            sawIt.Rain = 0.75f * best;
            sawIt.Storm = stormy;
            // The whole result is published by one volatile write and never changed afterwards, so
            // readers see either the old or the new look.
            seen = sawIt;
        }

        /// <summary>The measured decks over one column, merged into the world's own.</summary>
        public static void Over(World w, double lat, double lon, ref Keystone.WeatherHere h)
        {
            // Read once so a Look running alongside cannot mix two results.
            Seen sk = seen;
            if (sk == null || w == null || w.Name != sk.World ||
                Model.Distance(w, lat, lon, sk.Lat, sk.Lon) > Reach) return;
            h.Low = sk.Low; h.Middle = sk.Middle; h.High = sk.High;
            h.Rain = sk.Rain; h.Storm = sk.Storm;
            if (sk.Storm < 0.5f)
            {
                // Not a thunderhead: no hail.
                h.Hail = 0; h.HailSize = 0;
            }
        }

        /// <summary>The cover at one point read straight from the non-raining volumes.</summary>
        public static float CoverAt(World w, double lat, double lon, double alt)
        {
            Seen sk = seen;
            CelestialBody body = lookedFor;
            // Samples the volumes last listed for lookedFor, and only when the world matches the
            // last look.
            if (sk == null || body == null || w == null || w.Name != sk.World) return 0;
            Vector3 sample = (Vector3)body.GetWorldSurfacePosition(lat, lon, alt);
            float cover = 0;
            foreach (Layer l in drawn) if (!l.Rains)
            try { cover = Math.Max(cover, l.Sample(sample, out _, false)); }
            catch (Exception) { }
            // The same doubling as the deck cover.
            return Mathf.Clamp01(cover * 2f);
        }

        /// <summary>
        /// Delegates bound to one volume instance, plus whether it carries a rain or a lightning
        /// field.
        /// </summary>
        private sealed class Layer
        {
            public Sampler Sample;
            public Func<float, float> RainOf;
            public Func<float, float> LightningOf;
            public Func<float> Inner;
            public Func<float> Outer;
            public Func<float> Sea;
            public bool Rains;
            public bool Lightens;
        }

        private sealed class Seen
        {
            public string World;
            public double Lat;
            public double Lon;
            public Keystone.CloudLayer Low;
            public Keystone.CloudLayer Middle;
            public Keystone.CloudLayer High;
            public float Rain;
            public float Storm;
        }

        /// <summary>
        /// Matches SampleCoverage(Vector3, out float, bool); kind receives the cloud type, which
        /// feeds RainOf and LightningOf.
        /// </summary>
        private delegate float Sampler(Vector3 at, out float kind, bool aboveSea);
    }
}
