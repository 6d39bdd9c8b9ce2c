/*
 * Adjusts the model's per-spot weather after it is worked out. Apply first blends in the override
 * the model chose, scaled by its weight. It then blends the live city observation near the space
 * centre, whose weight is 1 within 500 km and fades to 0 by 800 km. Shape and Wind do the same for
 * cloud layers, rain, snow, visibility and surface wind. All three read the shared City
 * observation and the UseCity switch through CityWeight, and each copies City into a local once so
 * it works on a single observation.
 */
using System;
using UnityEngine;

namespace NaturalWeather
{
    // Draws applied after the weather model: the chosen override from the model, then the live
    // city observation, which takes over around the space centre and fades out with distance.
    internal static class Overrides
    {
        // The latest observation; null until one has arrived.
        public static volatile CityWeather City;

        // Where the observation applies.
        private const double CentreLat = -0.0972;
        private const double CentreLon = -74.5577;

        // 1 within 500 km of the centre, ramping to 0 out at 800 km; 0 when there is no
        // observation, the option is off, or the world is not Kerbin.
        private static float CityWeight(World w, double lat, double lon)
        {
            if (City == null || !UseCity || w.Name != "Kerbin") return 0f;
            double d = Model.Distance(w, lat, lon, CentreLat, CentreLon);
            // Distance is compared against 500e3..800e3, the 500 km and 800 km of the comment.
            // Example: at 650e3, Smooth gives 0.5, so the weight is 0.5.
            return 1f - Noise.Smooth(500e3f, 800e3f, (float)d);
        }

        public static void Apply(World w, double lat, double lon, ref Base b)
        {
            // 1. The override the model chose, weighted.
            int ov = Model.Chosen;
            float wt = Model.ChosenWeight;
            // Weights of 0.001 or less count as no override.
            if (ov > 0 && wt > 0.001f)
            {
                b.Overridden = true;
                switch (ov)
                {
                    case 1:
                        // Most cases pull M toward a target and scale Fog and Dust by 1 - wt, so
                        // at full weight those two are zeroed. HeldBreeze uses Max and is only
                        // ever raised; StormBias and HailBias are only added to.
                        Toward(ref b.M, 0.15f, wt);
                        Toward(ref b.Usual, 0f, wt);
                        // At full weight Inst keeps 15% of its value; at half weight 57.5%.
                        b.Inst *= 1f - 0.85f * wt;
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 2:
                        Toward(ref b.M, 0.42f, wt);
                        Toward(ref b.Stab, 0.2f, wt);
                        Toward(ref b.Aloft, 0.25f, wt);
                        b.Inst = Math.Max(b.Inst, 0.55f * wt * Noise.Smooth(-0.05f, 0.2f, b.SunUp));
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 3:
                        Toward(ref b.M, 0.63f, wt);
                        Toward(ref b.Stab, 0.66f, wt);
                        b.Inst *= 1f - 0.85f * wt;
                        b.HeldBreeze = Math.Max(b.HeldBreeze, 4f * wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 4:
                        Toward(ref b.M, 0.77f, wt);
                        Toward(ref b.Stab, 0.92f, wt);
                        b.Inst *= 1f - 0.85f * wt;
                        b.HeldBreeze = Math.Max(b.HeldBreeze, 5.5f * wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 5:
                        Toward(ref b.M, 0.93f, wt);
                        b.Inst *= 1f - 0.85f * wt;
                        b.HeldBreeze = Math.Max(b.HeldBreeze, 8f * wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 6:
                        Toward(ref b.M, 0.68f, wt);
                        Toward(ref b.Stab, 0.1f, wt);
                        Toward(ref b.Inst, 1f, wt);
                        b.StormBias += 0.6f * wt;
                        b.HeldBreeze = Math.Max(b.HeldBreeze, 9f * wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 7:
                        Toward(ref b.M, 0.62f, wt);
                        b.Inst *= 1f - 0.85f * wt;
                        Toward(ref b.Fog, 0.95f, wt);
                        b.Calm *= 1f - 0.8f * wt;
                        b.Dust *= 1f - wt;
                        // The fog kind and depth are replaced only past half weight, and only when
                        // no fog or SkyFloor fog is set. Land above 0.5 picks Ground fog 110 deep,
                        // otherwise Sea fog 350 deep.
                        if (wt > 0.5f && (b.FogOf == Keystone.FogKind.None || b.FogOf == Keystone.FogKind.SkyFloor))
                        {
                            b.FogOf = b.Land > 0.5f ? Keystone.FogKind.Ground : Keystone.FogKind.Sea;
                            b.FogDeep = b.Land > 0.5f ? 110f : 350f;
                        }
                        break;
                    case 8:
                        Toward(ref b.M, 0.9f, wt);
                        b.Inst *= 1f - 0.85f * wt;
                        Toward(ref b.T0, 268f, wt);
                        b.HeldBreeze = Math.Max(b.HeldBreeze, 6f * wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 9:
                        // This case leaves M, Fog and Dust alone and only strengthens wind: full
                        // weight multiplies WindScale by 2.6.
                        b.WindScale *= 1f + 1.6f * wt;
                        b.Windy = Math.Max(b.Windy, wt);
                        break;
                    case 10:
                        Toward(ref b.M, 0.2f, wt);
                        Toward(ref b.Usual, 0f, wt);
                        Toward(ref b.Dust, 0.9f, wt);
                        b.Fog *= 1f - wt;
                        break;
                    case 11:
                        Toward(ref b.M, 0.93f, wt);
                        b.Inst *= 1f - 0.85f * wt;
                        Toward(ref b.T0, 271.2f, wt);
                        Toward(ref b.Nose, 1f, wt);
                        b.HeldBreeze = Math.Max(b.HeldBreeze, 6f * wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 12:
                        Toward(ref b.M, 0.93f, wt);
                        b.Inst *= 1f - 0.85f * wt;
                        Toward(ref b.T0, 265f, wt);
                        Toward(ref b.Nose, 1f, wt);
                        b.HeldBreeze = Math.Max(b.HeldBreeze, 7f * wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 13:
                        Toward(ref b.M, 0.68f, wt);
                        Toward(ref b.Inst, 1f, wt);
                        b.StormBias += 0.6f * wt;
                        b.HailBias += wt;
                        b.HeldBreeze = Math.Max(b.HeldBreeze, 9f * wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 14:
                    case 15:
                        Toward(ref b.M, 0.68f, wt);
                        Toward(ref b.Inst, 0.9f, wt);
                        b.StormBias += 0.4f * wt;
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 16:
                        Toward(ref b.M, 0.6f, wt);
                        Toward(ref b.Inst, 0.85f, wt);
                        b.Fog *= 1f - wt;
                        b.Dust *= 1f - wt;
                        break;
                    case 17:
                    case 18:
                        Toward(ref b.M, 0.5f, wt);
                        b.Fog *= 1f - wt; b.Dust *= 1f - wt;
                        break;
                }
            }

            // 2. The live observation around the centre.
            float cw = CityWeight(w, lat, lon);
            // This runs after step 1, so near the centre the observation pulls the already
            // overridden values toward its own.
            if (cw > 0.001f)
            {
                CityWeather c = City;
                b.Overridden = true;
                // Cloud comes from the larger of low cover and 85% of mid cover. Example: low 0.6,
                // mid 0.4, precipitation 2 gives 0.2 + 0.33 + 0.2 + 0.05 = 0.78, under the 0.97
                // cap.
                float clouds = Math.Max(c.CloudLow, c.CloudMid * 0.85f);
                float target = 0.2f + 0.55f * clouds + (c.Precipitation > 0.1f || c.Snowfall > 0.05f ? 0.2f + 0.1f * Math.Min(1f, c.Precipitation / 4f) : 0f);
                Toward(ref b.M, Math.Min(0.97f, target), cw);
                if (c.Showers || c.Thunder)
                {
                    Toward(ref b.Inst, c.Thunder ? 1f : 0.75f, cw);
                    if (c.Thunder) b.StormBias += 0.6f * cw;
                }
                else b.Inst *= 1f - 0.7f * cw;
                Toward(ref b.Fog, c.Foggy ? 0.9f : 0f, cw);
                // The observed temperature is in degrees Celsius; adding 273.15 gives kelvin.
                Toward(ref b.T0, 273.15f + c.Temperature, cw);
            }
        }

        // The live observation's clouds, precipitation and visibility, blended into the
        // weather at a spot by its weight there.
        public static void Shape(World w, double lat, double lon, ref Keystone.WeatherHere here)
        {
            float cw = CityWeight(w, lat, lon);
            if (cw <= 0.001f) return;
            CityWeather c = City;
            Layer(ref here.Low, c.CloudLow, cw);
            Layer(ref here.Middle, c.CloudMid, cw);
            Layer(ref here.High, c.CloudHigh, cw);
            // The rate saturates toward 1, and snowfall counts double. Example: precipitation 4
            // and no snow gives 1 - e^-0.5 ≈ 0.39.
            float rate = 1f - (float)Math.Exp(-(c.Precipitation + c.Snowfall * 2f) / 8f);
            here.Rain = here.Rain + (rate - here.Rain) * cw;
            // Reported snowfall forces an all-snow share. Otherwise the share rises from 0 at 2 °C
            // to 1 at 0 °C.
            float snow = c.Snowfall > 0.05f ? 1f : Noise.Smooth(2f, 0f, c.Temperature);
            here.Snow = here.Snow + (snow - here.Snow) * cw;
            // Visibility is clamped to 50..60000 before blending, so a bad reading cannot drive
            // Seeing to an extreme.
            here.Seeing = here.Seeing + (Mathf.Clamp(c.Visibility, 50f, 60000f) - here.Seeing) * cw;
        }

        // Cloud cover blended in. An empty layer becomes cumulus when the observation
        // reports cloud for it.
        private static void Layer(ref Keystone.CloudLayer layer, float cover, float weight)
        {
            // Kind is set before the cover blend. Cover of 0.02 or less leaves an empty layer
            // empty, though its cover value is still blended.
            if (layer.Kind == Keystone.CloudKind.None && cover > 0.02f) layer.Kind = Keystone.CloudKind.Cumulus;
            layer.Cover = layer.Cover + (cover - layer.Cover) * weight;
        }

        /// <summary>The observed surface wind at a spot, when the observation reaches it: east
        /// and north components (the reported direction is where the wind comes from), the gust
        /// sigma and the observation's weight there. False when it doesn't reach.</summary>
        public static bool Wind(World w, double lat, double lon, out float east, out float north, out float sigma, out float weight)
        {
            // The out values stay zero when the method returns false.
            east = north = sigma = 0f;
            weight = CityWeight(w, lat, lon);
            if (weight <= 0.001f) return false;
            CityWeather c = City;
            // The direction is where the wind comes from, so the components are negated to point
            // where it blows. Example: from 0° (north) gives north = -speed, east = 0, blowing
            // south; from 90° gives east = -speed.
            double r = c.WindFrom * Math.PI / 180.0;
            east = (float)(-c.WindSpeed * Math.Sin(r));
            north = (float)(-c.WindSpeed * Math.Cos(r));
            // Sigma is the gust excess over 2.4, with a floor of 0.3. Example: gusts 10 and speed
            // 4 give 2.5; gusts at or below speed give 0.3.
            sigma = Math.Max(0.3f, (c.WindGusts - c.WindSpeed) / 2.4f);
            return true;
        }

        private static void Toward(ref float value, float target, float weight)
        {
            // Linear blend: weight 0 leaves the value, 1 sets the target. Example: 0.4 toward 0.9
            // at 0.5 gives 0.65.
            value = value + (target - value) * weight;
        }

        // Whether the live observation may override the model. Default on.
        public static volatile bool UseCity = true;
    }
}
