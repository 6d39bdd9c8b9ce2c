using System;
using System.Collections.Generic;
using System.Reflection;
using Keystone;
using UnityEngine;

namespace NaturalWeather
{
    // Airframe icing. Every loaded craft inside an atmosphere is checked a couple of times a second
    // for the liquid water it is flying through: the low and middle cloud layers, the storm cells it
    // is inside, freezing fog near the ground and freezing rain below the cloud base. Where the air
    // holds supercooled water and the skin is below freezing, ice builds at a rate set by the water
    // and the speed; above freezing it melts, and out of wet air it slowly goes.
    //
    // The ice weighs on every part, and, unless Ferram Aerospace Research is loaded and computes the
    // aerodynamics itself, it also adds drag and takes lift from the wings.
    public sealed class Icing : MonoBehaviour
    {
        // Ferram Aerospace Research is loaded: only the weight of the ice is added.
        private static bool far;

        // The ice on the active craft, in millimetres.
        public static float Now;

        // Whether the ice on the active craft is growing.
        public static bool Building;

        // The readout line for the active craft.
        public static string Report = "";

        /// <summary>
        /// One entry per loaded craft, keyed by vessel id, made the first time the craft is seen
        /// and pruned every 300 frames once the vessel is gone or unloaded.
        /// </summary>
        private readonly Dictionary<Guid, Iced> craft = new Dictionary<Guid, Iced>();
        /// <summary>
        /// Reused each prune so the dictionary is never changed while it is being enumerated.
        /// </summary>
        private readonly List<Guid> gone = new List<Guid>();

        private sealed class Iced
        {
            public float Mm;          // millimetres of ice on the aircraft
            public float Rate;        // millimetres a second, signed: on or melting away
            public float Skin;        // the skin temperature the decision was made for
            public float Air;         // the air temperature it was made for
            public string Kind = "";
            /// <summary>
            /// Below zero means never looked at, so a new entry gets a look on its first tick.
            /// </summary>
            public float LookedAt = -1f;
            public int Said;          // 0 none, 1 light, 2 moderate, 3 severe
        }

        /// <summary>
        /// The check runs once, and far stays set for the rest of the session once any assembly
        /// matches.
        /// </summary>
        private void Start()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == "FerramAerospaceResearch")
                    far = true;
            }
        }

        private void FixedUpdate()
        {
            // Until the flight is ready, and whenever the settings turn the weather or icing off.
            if (!HighLogic.LoadedSceneIsFlight || !Weather.FlightReady || Weather.On == null
                || !(bool)Weather.On || Weather.Icing == null || !(bool)Weather.Icing)
            {
                // Forgetting every craft means a later flight starts with bare airframes.
                craft.Clear();
                Now = 0f;
                Building = false;
                Report = "";
                return;
            }
            float dt = TimeWarp.fixedDeltaTime;
            double ut = Planetarium.GetUniversalTime();
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int k = 0; k < vessels.Count; k++)
            {
                Vessel v = vessels[k];
                if (v == null || v.mainBody == null)
                    continue;
                if (!craft.TryGetValue(v.id, out Iced m))
                {
                    m = new Iced();
                    craft[v.id] = m;
                }
                // Out of the air: the ice comes off slowly.
                if (!v.mainBody.atmosphere || !Model.Allowed(v.mainBody) || v.altitude >= v.mainBody.atmosphereDepth)
                {
                    // 0.05 mm a second: 10 mm takes 200 s to go.
                    m.Mm = Mathf.Max(0f, m.Mm - 0.05f * dt);
                    m.Rate = 0f;
                    continue;
                }
                // Look at the weather twice a second and integrate the buildup between looks.
                if (Time.time - m.LookedAt > 0.5f || m.LookedAt < 0f)
                {
                    m.LookedAt = Time.time;
                    Look(v, m, ut);
                }
                // Rate only changes at a look, so between looks the ice grows or shrinks in a
                // straight line. It never goes below zero, and at 40 mm it stops growing.
                m.Mm = Mathf.Clamp(m.Mm + m.Rate * dt, 0f, 40f);
                // Packed craft take no forces, and under 0.2 mm the ice is not felt.
                if (!v.packed && m.Mm > 0.2f)
                    Feel(v, m.Mm);
            }
            if (Time.frameCount % 300 == 0)
            {
                gone.Clear();
                foreach (KeyValuePair<Guid, Iced> p in craft)
                {
                    if (FlightGlobals.FindVessel(p.Key) == null || !FlightGlobals.FindVessel(p.Key).loaded)
                        gone.Add(p.Key);
                }
                for (int k = 0; k < gone.Count; k++)
                    craft.Remove(gone[k]);
            }
            // Runs even when no craft is tracked, so the readout is cleared.
            Tell();
        }

        // What the sky here does to the craft's skin, and how fast ice builds or melts.
        private void Look(Vessel v, Iced ice, double ut)
        {
            CelestialBody body = v.mainBody;
            World world = World.Of(body);
            WeatherHere here = Model.Here(world, v.latitude, v.longitude, ut);
            double alt = v.altitude;
            // Over an ocean the sea surface is the floor, even where the terrain altitude is below
            // it. On other bodies MinValue lets the terrain altitude stand.
            double ground = Math.Max(body.ocean ? 0.0 : double.MinValue, v.terrainAltitude);
            float above = (float)Math.Max(0.0, alt - ground);

            // The air at the craft's height.
            float air = here.Temperature > 1f
                ? here.Temperature - 0.0065f * above
                : (float)v.atmosphericTemperature;

            // Liquid water the craft is flying through; the wettest source counts.
            float liquid = 0f;
            string sort = "";
            // A source must be strictly wetter to take over, so on a tie the earlier source keeps
            // its name.
            float w = CloudWater(here.Low, alt);
            if (w > liquid)
            {
                liquid = w;
                sort = here.Low.Kind == CloudKind.Cumulus || here.Low.Kind == CloudKind.Cumulonimbus
                    ? "heaped cloud" : "layer cloud";
            }
            w = CloudWater(here.Middle, alt);
            if (w > liquid)
            {
                liquid = w;
                sort = "middle cloud";
            }
            List<WeatherCell> cells = Model.RegionCells(world, v.latitude, v.longitude, ut);
            // While HisSky.On is set the loop runs no times and storm cells add no water.
            for (int i = 0; i < (HisSky.On ? 0 : cells.Count); i++)
            {
                WeatherCell c = cells[i];
                if (alt < c.Base || alt > c.Top)
                    continue;
                float d = (float)Model.Distance(world, v.latitude, v.longitude, c.Latitude, c.Longitude);
                // 1 at the centre and 0 at the edge. The 100 m floor keeps a tiny radius from
                // dividing by near zero. For example, 2 km from the centre of a 4 km cell gives
                // 0.5.
                float near = Mathf.Clamp01(1f - d / Mathf.Max(c.Radius, 100f));
                // The square root keeps the water high far out: at near 0.5 the water is 1.6 ×
                // 0.71 ≈ 1.13 times the strength.
                float water = 1.6f * c.Strength * Mathf.Sqrt(near);
                if (water > liquid)
                {
                    liquid = water;
                    sort = c.Thunder ? "a thunderstorm" : "a shower cloud";
                }
            }
            // Freezing fog close to the ground.
            if (here.FogFreezes && here.Fog > 0.05f && above < Mathf.Max(here.FogDeep, 30f))
            {
                // Even full fog gives only 0.2, less than most cloud.
                float fog = 0.2f * here.Fog;
                if (fog > liquid)
                {
                    liquid = fog;
                    sort = "freezing fog";
                }
            }

            // How much of the water is supercooled: none above freezing, all of it down to 258 K,
            // none left by 233 K.
            float cold = air > 273.15f ? 0f : air >= 258f ? 1f : Mathf.Clamp01((air - 233f) / 25f);

            // And the skin: the air warmed by the craft's speed or by the heat its parts hold,
            // whichever is more.
            float speed = (float)Math.Max(v.srfSpeed, 0.0);
            // The ram rise v²/(2·1005), with air's heat capacity of about 1005 J/kg K, taken at
            // 0.85. At 100 m/s that is about 4.2 K; at 200 m/s about 16.9 K.
            float heating = 0.85f * speed * speed / 2010f;
            float warmer = SkinWarmer(v);
            // The larger warming counts, not the sum of the two.
            float skin = air + Mathf.Max(heating, warmer);
            // 1 at 271.15 K and colder, 0 at 273.15 K and warmer; a skin at 272.15 K gives 0.5.
            float frozen = Mathf.Clamp01((273.15f - skin) / 2f);

            // Freezing rain below the low cloud base.
            float rain = 50f * here.Rain * here.Freezing;
            float rainRate = 0f;
            // Only below 200 m over the low cloud base.
            if (rain > 0.05f && alt < here.Low.Base + 200f)
            {
                float drops = 0.072f * Mathf.Pow(rain, 0.88f);
                // For example, rain 2 at 100 m/s: drops ≈ 0.072 × 1.84 ≈ 0.13, and the rate ≈
                // 0.0003 + 0.013 ≈ 0.013 mm a second, about 0.8 mm a minute.
                rainRate = 1.09f * rain / 3600f * 0.5f + 0.000981f * drops * speed;
                // The rain's rate is added either way; it only takes the name when rain × 0.02
                // outweighs the other water.
                if (rainRate > 0f && rain * 0.02f > liquid)
                    sort = "freezing rain";
            }

            // The air past the skin: the craft's speed or the wind, whichever is more, and never
            // below 1 m/s, so a craft at rest in freezing fog still ices.
            float airflow = Mathf.Max(speed, new Vector2((float)here.Wind.x, (float)here.Wind.y).magnitude, 1f);
            // For example, water 0.5 at 100 m/s, fully supercooled and frozen: 0.00029975 × 0.5 ×
            // 100 ≈ 0.015 mm a second, 0.9 mm a minute. If either cold or frozen is zero, nothing
            // grows.
            float grows = (0.00029975f * liquid * airflow + rainRate) * cold * frozen;

            // Melting: above freezing the skin sheds it, faster the warmer and faster it goes; out
            // of cloud and rain it slowly goes.
            float melt = skin > 273.15f
                ? 0.05f * Mathf.Clamp01((skin - 273.15f) / 4f) + 0.002f * speed / 100f
                : liquid < 0.01f && rainRate <= 0f ? 0.0003f : 0f;
            ice.Rate = grows - melt;
            ice.Skin = skin;
            ice.Air = air;
            // The source is named only while ice is growing.
            ice.Kind = grows > 0.00001f ? sort : "";
        }

        // A layer's liquid water, only while the craft is inside it.
        private static float CloudWater(CloudLayer l, double alt)
        {
            // Cover under 0.02 counts as clear, and outside base to top the layer gives nothing.
            if (l.Kind == CloudKind.Clear || l.Cover < 0.02f || alt < l.Base || alt > l.Top)
                return 0f;
            switch (l.Kind)
            {
                // For example, cover 0.6 and water 0.5 give 0.9 × 0.6 × 0.75 = 0.405.
                case CloudKind.Cumulus: return 0.9f * l.Cover * (0.5f + 0.5f * l.Water);
                case CloudKind.Cumulonimbus: return 1.4f * l.Cover;
                case CloudKind.Stratus:
                case CloudKind.Stratocumulus:
                case CloudKind.Nimbostratus: return 0.45f * l.Cover * (0.6f + 0.4f * l.Water);
                case CloudKind.Altocumulus: return 0.35f * l.Cover;
                case CloudKind.Altostratus: return 0.25f * l.Cover;
                // Any other kind, cirrus among them, is taken as dry.
                default: return 0f;
            }
        }

        // How much warmer the skin is than the air around it: the median part, so one hot or cold
        // part does not stand for the whole airframe.
        private static float SkinWarmer(Vessel v)
        {
            if (v.parts == null || v.parts.Count == 0)
                return 0f;
            // At most 64 parts, spread evenly by index: with 200 parts, k × 200 / 64 picks 0, 3,
            // 6, 9 and so on.
            int sample = Mathf.Min(v.parts.Count, 64);
            float[] deltas = new float[sample];
            for (int k = 0; k < sample; k++)
            {
                Part p = v.parts[k * v.parts.Count / sample];
                deltas[k] = p != null ? (float)(p.skinTemperature - v.atmosphericTemperature) : 0f;
            }
            Array.Sort(deltas);
            // The middle sample after sorting. A skin colder than the air counts as no warming.
            return Mathf.Max(0f, deltas[sample / 2]);
        }

        // What the ice does to the craft. In flight and without Ferram Aerospace Research: extra
        // drag on every part and on the wings, and lift taken from the wings, ramped up to fifteen
        // millimetres. Always: the weight of the ice on each part's exposed skin.
        private static void Feel(Vessel v, float mm)
        {
            // 0 to 1, full at 15 mm. The 0.75 power front-loads the effect: 5 mm already gives
            // about 0.44.
            float drag = Mathf.Pow(Mathf.Clamp01(mm / 15f), 0.75f);
            List<Part> parts = v.parts;
            for (int k = 0; k < parts.Count; k++)
            {
                Part p = parts[k];
                // A part without a rigidbody cannot take a force.
                if (p == null || p.rb == null)
                    continue;
                if (!far && !v.LandedOrSplashed)
                {
                    // At full effect this adds 60% of the part's own drag.
                    if (p.dragScalar > 0f)
                        p.AddForceAtPosition(-p.dragVectorDir * (p.dragScalar * 0.6f * drag),
                            p.partTransform.TransformPoint(p.CoPOffset));
                    for (int m = 0; m < p.Modules.Count; m++)
                    {
                        ModuleLiftingSurface wing = p.Modules[m] as ModuleLiftingSurface;
                        if (wing == null)
                            continue;
                        // Takes up to 40% of the wing's lift; the next force adds up to its whole
                        // drag again.
                        p.AddForceAtPosition(-wing.liftForce * (0.4f * drag),
                            p.partTransform.TransformPoint(p.CoLOffset));
                        p.AddForceAtPosition(wing.dragForce * drag,
                            p.partTransform.TransformPoint(p.CoPOffset));
                    }
                }
                // Ice depth in metres × a quarter of the exposed area × 0.917, ice's density in
                // tonnes per cubic metre, gives tonnes. For example, 10 mm on 4 m² gives about
                // 0.009 t, pulled by the local gravity.
                float tonnes = (float)(mm * 0.001 * 0.25 * p.skinExposedArea * 0.917);
                if (tonnes > 0f)
                    p.AddForce(FlightGlobals.getGeeForceAtPosition(p.transform.position) * tonnes);
            }
        }

        // The readout for the active craft, and a message when the icing grows worse or is gone.
        private void Tell()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || !craft.TryGetValue(v.id, out Iced ice))
            {
                Now = 0f;
                Building = false;
                Report = "";
                return;
            }
            Now = ice.Mm;
            Building = ice.Rate > 0.00001f;
            // Bands start at 0.5, 5 and 15 mm.
            int band = ice.Mm >= 15f ? 3 : ice.Mm >= 5f ? 2 : ice.Mm >= 0.5f ? 1 : 0;
            string[] words = { "", "light", "moderate", "severe" };
            // The readout: quiet until the ice is worth a glance, and exact about how fast it gets.
            if (ice.Mm < 0.2f && !Building)
                Report = "";
            else
            {
                float fast = ice.Rate * 60f;
                Report = "Ice on the craft: " + (ice.Mm < 1f ? ice.Mm.ToString("F1") : ice.Mm.ToString("F0")) + " mm"
                    + (band > 0 ? " (" + words[band] + ")" : "")
                    + (Building ? ", building " + fast.ToString(ice.Rate * 60f < 1f ? "F2" : "F1") + " mm a minute"
                        + (ice.Kind.Length > 0 ? " in " + ice.Kind : "") : ice.Rate < -0.00001f ? ", melting" : "") + ".";
            }
            // Said only steps down once the band is two below it, and then to one above the band.
            // A dip from severe to moderate and back does not repeat the warning; a drop to light
            // and back does.
            if (band > ice.Said)
            {
                string said = band == 1 ? "Ice is forming on the craft" + (ice.Kind.Length > 0 ? " (" + ice.Kind + ")" : "") + "."
                    : band == 2 ? "Moderate icing: the craft is heavier and its wings lift less."
                    : "Severe icing: lift is falling and drag rising. Get out of the cloud, or down into warmer air.";
                ScreenMessages.PostScreenMessage(said, 6f, ScreenMessageStyle.UPPER_CENTER);
                ice.Said = band;
            }
            else if (ice.Said > 0 && ice.Mm < 0.2f)
            {
                // Said only a message was given and the ice has fallen under 0.2 mm.
                ScreenMessages.PostScreenMessage("The ice is gone.", 4f, ScreenMessageStyle.UPPER_CENTER);
                ice.Said = 0;
            }
            else if (band < ice.Said - 1)
                ice.Said = band + 1;
        }
    }
}
