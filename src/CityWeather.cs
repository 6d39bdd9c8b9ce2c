/*
 * Holds one city weather observation: cloud cover, precipitation, visibility, temperature and
 * surface wind, plus a WMO weather code, and turns it into a short English phrase. The Thunder,
 * Showers and Foggy flags and Describe all read only the code. Words joins Describe, the rounded
 * temperature, Compass for the wind direction and a gust figure when gusts are strong.
 */
using System;

namespace NaturalWeather
{
    // One weather observation for a city, with the weather as a WMO code.
    internal sealed class CityWeather
    {
        public string Name = "";
        public string Country = "";
        public double Latitude, Longitude;

        // 0..1 cloud cover, low / mid / high.
        public float CloudLow, CloudMid, CloudHigh;
        public float Precipitation, Snowfall;
        /// <summary>
        /// Starts at 20000 when a source does not set it; Overrides.Shape clamps it to 50..60000
        /// before blending it in.
        /// </summary>
        public float Visibility = 20000f;

        // WMO weather code.
        public int Code;

        public float Temperature;
        public float WindSpeed;                    // m/s at the surface
        public float WindFrom;                     // degrees clockwise from north, i.e. direction it comes from
        public float WindGusts;
        public DateTime Fetched;

        /// <summary>
        /// Codes 95 and up, which Describe names as thunderstorms (95, 96, 99).
        /// </summary>
        public bool Thunder => Code >= 95;
        /// <summary>
        /// The range 80..86 takes in the snow-shower codes 85 and 86 as well as the rain showers
        /// 80..82.
        /// </summary>
        public bool Showers => Code >= 80 && Code <= 86;
        public bool Foggy => Code == 45 || Code == 48;

        public string Words()
        {
            // Every number is rounded with F0. The gust part is added only when gusts beat the
            // mean wind by more than 2: wind 5 with gusts 9 adds ", gusts 9", but gusts 7 add
            // nothing.
            return Describe(Code) + ", " + Temperature.ToString("F0") + " °C, wind " + WindSpeed.ToString("F0")
                 + " m/s from the " + Compass(WindFrom) + (WindGusts > WindSpeed + 2f ? ", gusts " + WindGusts.ToString("F0") : "");
        }

        public static string Compass(float degrees)
        {
            string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Adding 22.5 centres each 45-degree sector on its name, and the +360 then %360 folds
            // negative remainders back into range. Example: 350 gives 12.5 / 45, so index 0,
            // north; -90 keeps its sign under %, so -90 + 382.5 = 292.5, / 45 = 6.5, giving index
            // 6, west.
            int i = (int)Math.Floor((((degrees % 360f) + 360f + 22.5f) % 360f) / 45f);
            return names[Math.Max(0, Math.Min(7, i))];
        }

        public static string Describe(int code)
        {
            switch (code)
            {
                case 0: return "clear";
                case 1: return "mainly clear";
                case 2: return "partly cloudy";
                case 3: return "overcast";
                case 45: case 48: return "fog";
                case 51: case 53: case 55: return "drizzle";
                case 56: case 57: return "freezing drizzle";
                case 61: return "light rain";
                case 63: return "rain";
                case 65: return "heavy rain";
                case 66: case 67: return "freezing rain";
                case 71: return "light snow";
                case 73: return "snow";
                case 75: return "heavy snow";
                case 77: return "snow grains";
                case 80: return "light showers";
                case 81: return "showers";
                case 82: return "violent showers";
                case 85: case 86: return "snow showers";
                case 95: return "thunderstorm";
                case 96: case 99: return "thunderstorm with hail";
                // Codes not listed fall through to a generic phrase that carries the number.
                default: return "weather code " + code;
            }
        }
    }
}
