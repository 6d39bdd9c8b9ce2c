/*
 * Turns a typed place name into Open-Meteo's current weather for that place and hands it to
 * Overrides.City. Tick is meant to be called over and over; it starts the Fetch coroutine on
 * WeatherDriver.Instance when no fetch is running and nextFetch has passed. Fetch geocodes the
 * name only while found is false, then asks for the forecast. The name, the resolved place and the
 * last weather are kept through Weather.Page so Load can restore them, and Set clears all three
 * when the name changes. Words holds the status line shown to the player.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace NaturalWeather
{
    // The weather of a place the player names, from Open-Meteo. Where the place is is looked up once and kept; its
    // weather is fetched again every quarter hour, or five minutes after a failed try. If no such place is known, the
    // weather stays away rather than guessing.
    internal static class City
    {
        static string Folder => KSPUtil.ApplicationRootPath + "GameData/NaturalWeather/PluginData/";

        /// <summary>
        /// The name exactly as the player gave it, trimmed by Set; empty means no city is wanted.
        /// </summary>
        public static string Typed = "";
        public static string Words = "";
        /// <summary>
        /// The resolved place as "name, country", or the name alone when the country is empty.
        /// </summary>
        public static string Place = "";
        static double lat, lon;
        /// <summary>
        /// True once lat and lon hold coordinates for Typed, so Fetch can skip the geocoding
        /// request.
        /// </summary>
        static bool found;
        /// <summary>
        /// Set before the coroutine starts and cleared on every exit of Fetch, so at most one fetch
        /// runs at a time.
        /// </summary>
        static bool busy;
        static bool saved;
        /// <summary>
        /// Compared with Time.realtimeSinceStartup; zero means fetch on the next Tick,
        /// float.MaxValue means wait until Set is called.
        /// </summary>
        static float nextFetch;
        const float Every = 900, Retry = 300;

        public static void Load()
        {
            Keystone.Mod page = Weather.Page;
            if (page == null) return;
            Typed = page.Kept("city") ?? "";
            string place = page.Kept("cityplace");
            if (!string.IsNullOrEmpty(place))
            {
                string[] f = place.Split('|');
                // The kept value is "name|country|lat|lon", written by Fetch with
                // invariant-culture numbers. If it is malformed, found and Place are left
                // unchanged.
                if (f.Length >= 4 && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out lat) && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
                {
                    found = f[0].Length > 0;
                    Place = f[0] + (f[1].Length > 0 ? ", " + f[1] : "");
                }
            }
            CityWeather kept = Unpack(page.Kept("cityweather"));
            // Old weather is restored only when a city is still typed, so it serves until the
            // first fetch after loading replaces it.
            if (kept != null && Typed.Length > 0) { kept.Name = Place; Overrides.City = kept; Words = Say(kept); }
            nextFetch = 0;
        }

        public static void Set(string name)
        {
            // Null becomes empty, and the same name again is fetched again at once.
            name = (name ?? "").Trim();
            // Asking again for the same name clears the wait, even the float.MaxValue wait left
            // after an unknown place.
            if (name == Typed) { nextFetch = 0; return; }
            Typed = name;
            found = false;
            Place = "";
            saved = false;
            Weather.Page.Keep("city", name.Length > 0 ? name : null);
            Weather.Page.Keep("cityplace", null);
            Weather.Page.Keep("cityweather", null);
            Overrides.City = null;
            // Model.Forget is called wherever Overrides.City changes.
            Model.Forget();
            Words = name.Length > 0 ? "Looking for " + name + "..." : "";
            nextFetch = 0;
        }

        public static void Tick()
        {
            if (Typed.Length == 0)
            {
                if (Overrides.City != null && !saved) { Overrides.City = null; Model.Forget(); }
                return;
            }
            // busy is set before the coroutine starts, so a later Tick cannot start a second fetch
            // while this one waits on the network.
            if (busy || Time.realtimeSinceStartup < nextFetch || WeatherDriver.Instance == null) return;
            busy = true;
            WeatherDriver.Instance.StartCoroutine(Fetch());
        }

        static IEnumerator Fetch()
        {
            string asked = Typed;
            // nextFetch is pushed five minutes ahead first, so every early exit below waits for
            // Retry unless it sets another time.
            nextFetch = Time.realtimeSinceStartup + Retry;
            if (!found)
            {
                // count=1 asks for a single match, so the first latitude, longitude, name and
                // country in the reply all belong to it.
                string url = "https://geocoding-api.open-meteo.com/v1/search?count=1&language=en&format=json&name="
                           + Uri.EscapeDataString(asked);
                using (UnityWebRequest req = UnityWebRequest.Get(url))
                {
                    req.timeout = 15;
                    yield return req.SendWebRequest();
                    // The player changed the name while the request ran; this answer is dropped
                    // and nextFetch is zeroed so the new name is fetched on the next Tick.
                    if (asked != Typed) { busy = false; nextFetch = 0; yield break; }
                    if (req.isNetworkError || req.isHttpError)
                    {
                        Words = "Could not reach Open-Meteo to find " + asked + " (" + req.error + "); trying again in five minutes.";
                        busy = false; yield break;
                    }
                    string text = req.downloadHandler.text;
                    // An unknown place is not asked again until the name changes or Again is
                    // pressed, since only Set resets nextFetch.
                    if (!Number(text, "latitude", out lat) || !Number(text, "longitude", out lon))
                    {
                        Words = "Open-Meteo knows no city called \"" + asked + "\". Try its name in English, or a nearby larger town.";
                        nextFetch = float.MaxValue;
                        busy = false; yield break;
                    }
                    string name = Text(text, "name") ?? asked, country = Text(text, "country") ?? "";
                    found = true;
                    Place = name + (country.Length > 0 ? ", " + country : "");
                    // Clean keeps "|" out of the name and country, since Load splits the kept
                    // value on it.
                    Weather.Page.Keep("cityplace", Clean(name) + "|" + Clean(country) + "|"
                        + lat.ToString("F5", CultureInfo.InvariantCulture) + "|" + lon.ToString("F5", CultureInfo.InvariantCulture));
                }
            }
            // Coordinates are sent with four decimals, wind in metres per second and times in GMT;
            // Parse reads these fields by name.
            string forecastUrl = "https://api.open-meteo.com/v1/forecast?latitude=" + lat.ToString("F4", CultureInfo.InvariantCulture)
                        + "&longitude=" + lon.ToString("F4", CultureInfo.InvariantCulture)
                        + "&current=temperature_2m,precipitation,snowfall,weather_code,cloud_cover_low,cloud_cover_mid,cloud_cover_high,wind_speed_10m,wind_direction_10m,wind_gusts_10m&wind_speed_unit=ms&timezone=GMT";
            using (UnityWebRequest req = UnityWebRequest.Get(forecastUrl))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                // The same check as after geocoding: a name changed mid-request discards this
                // forecast.
                if (asked != Typed) { busy = false; nextFetch = 0; yield break; }
                if (req.isNetworkError || req.isHttpError)
                {
                    Words = "Could not fetch " + Place + "'s weather (" + req.error + "); trying again in five minutes."
                          + (Overrides.City != null ? " The last weather fetched is used meanwhile." : "");
                    busy = false; yield break;
                }
                string text = req.downloadHandler.text;
                CityWeather c = Parse(text);
                if (c == null)
                {
                    Words = "Open-Meteo's answer for " + Place + " could not be read; trying again in five minutes.";
                    busy = false; yield break;
                }
                c.Name = Place; c.Latitude = lat; c.Longitude = lon; c.Fetched = DateTime.UtcNow;
                Overrides.City = c;
                Model.Forget();
                Words = Say(c);
                Weather.Page.Keep("cityweather", Pack(c));
                try
                {
                    Directory.CreateDirectory(Folder);
                    // The raw reply is copied to a file when possible; a failure to write it is
                    // ignored and does not affect the weather already set.
                    File.WriteAllText(Folder + "city-last.json", text);
                }
                catch (Exception) { }
                // Only a fully successful fetch waits the full fifteen minutes.
                nextFetch = Time.realtimeSinceStartup + Every;
                Weather.Log("the weather of " + Place + " fetched: " + c.Words());
            }
            busy = false;
        }

        static string Say(CityWeather c)
        {
            double minutes = (DateTime.UtcNow - c.Fetched).TotalMinutes;
            // The age is rounded to the coarsest sensible unit: 125 minutes gives Math.Round(2.08)
            // = "2 hours ago", and anything from 2160 minutes (36 hours) up gives "days ago".
            string when = minutes < 1.5 ? "just now" : minutes < 90 ? Math.Round(minutes) + " minutes ago"
                        : minutes < 2160 ? Math.Round(minutes / 60) + " hours ago" : "days ago";
            return c.Name + ": " + c.Words() + " (fetched " + when + ").";
        }

        // The one weather of a place, from Open-Meteo's own names. No JSON library; the names are asked for one at a
        // time, and a missing one stays at nothing.
        public static CityWeather Parse(string json)
        {
            // Numbers are searched only from the "current" key onward. In the units block a key's
            // value is quoted text, which Number does not match.
            int at = json.IndexOf("\"current\":", StringComparison.Ordinal);
            if (at < 0) return null;
            string current = json.Substring(at);
            var weather = new CityWeather();
            double v;
            // Temperature is the one field a reply must have. Every other field missing stays at
            // zero.
            if (!Number(current, "temperature_2m", out v)) return null;
            weather.Temperature = (float)v;
            if (Number(current, "precipitation", out v)) weather.Precipitation = (float)v;
            if (Number(current, "snowfall", out v)) weather.Snowfall = (float)v;
            if (Number(current, "weather_code", out v)) weather.Code = (int)v;
            // Open-Meteo gives cloud cover in percent; 75 becomes 0.75.
            if (Number(current, "cloud_cover_low", out v)) weather.CloudLow = (float)(v / 100);
            if (Number(current, "cloud_cover_mid", out v)) weather.CloudMid = (float)(v / 100);
            if (Number(current, "cloud_cover_high", out v)) weather.CloudHigh = (float)(v / 100);
            if (Number(current, "wind_speed_10m", out v)) weather.WindSpeed = (float)v;
            if (Number(current, "wind_direction_10m", out v)) weather.WindFrom = (float)v;
            if (Number(current, "wind_gusts_10m", out v)) weather.WindGusts = (float)v;
            // Visibility is not fetched; it is 250 m when Foggy is true and 20 km otherwise.
            // Unpack does the same.
            weather.Visibility = weather.Foggy ? 250f : 20000f;
            return weather;
        }

        static bool Number(string text, string key, out double value)
        {
            value = 0;
            // The key is put into the pattern unescaped and only its first occurrence counts. The
            // number must begin with a digit or a minus sign, so "+5" or ".5" would not match.
            Match m = Regex.Match(text, "\"" + key + "\"\\s*:\\s*(-?[0-9]+(\\.[0-9]+)?([eE][-+]?[0-9]+)?)");
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // A quoted value by its name.
        static string Text(string text, string key)
        {
            // Takes the first occurrence only and stops at the next quote, so a value containing
            // an escaped quote is cut short.
            Match m = Regex.Match(text, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        static string Clean(string s) { return (s ?? "").Replace("|", " ").Replace("{", "").Replace("}", "").Replace("//", "/").Trim(); }

        static string Pack(CityWeather c)
        {
            // Written as key=value pairs joined by ";", read back by Unpack. Fetched uses the
            // round-trip "o" format so its UTC kind survives.
            return string.Join(";", new[]
            {
                "at=" + c.Fetched.ToString("o", CultureInfo.InvariantCulture),
                "code=" + c.Code,
                "t=" + F(c.Temperature), "p=" + F(c.Precipitation), "s=" + F(c.Snowfall),
                "cl=" + F(c.CloudLow), "cm=" + F(c.CloudMid), "ch=" + F(c.CloudHigh),
                "ws=" + F(c.WindSpeed), "wd=" + F(c.WindFrom), "wg=" + F(c.WindGusts),
                "lat=" + c.Latitude.ToString("F4", CultureInfo.InvariantCulture), "lon=" + c.Longitude.ToString("F4", CultureInfo.InvariantCulture),
            });
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 12.34567 gives "12.346" and 3 gives
        /// "3".
        /// </summary>
        static string F(float x) { return x.ToString("0.###", CultureInfo.InvariantCulture); }

        static CityWeather Unpack(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var c = new CityWeather();
            try
            {
                foreach (string field in text.Split(';'))
                {
                    int i = field.IndexOf('=');
                    if (i < 0) continue;
                    string key = field.Substring(0, i), value = field.Substring(i + 1);
                    float v = 0;
                    // A value that fails to parse leaves v at zero, so that field silently becomes
                    // zero rather than failing the whole record.
                    if (key != "at") float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                    switch (key)
                    {
                        // Only a bad date throws; the catch then discards the whole record. Pairs
                        // without "=" and unknown keys are skipped.
                        case "at": c.Fetched = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(); break;
                        case "code": c.Code = (int)v; break;
                        case "t": c.Temperature = v; break;
                        case "p": c.Precipitation = v; break;
                        case "s": c.Snowfall = v; break;
                        case "cl": c.CloudLow = v; break;
                        case "cm": c.CloudMid = v; break;
                        case "ch": c.CloudHigh = v; break;
                        case "ws": c.WindSpeed = v; break;
                        case "wd": c.WindFrom = v; break;
                        case "wg": c.WindGusts = v; break;
                        // Latitude and longitude come back through a float, which loses precision
                        // past about seven significant digits.
                        case "lat": c.Latitude = v; break;
                        case "lon": c.Longitude = v; break;
                    }
                }
            }
            catch (Exception) { return null; }
            c.Visibility = c.Foggy ? 250f : 20000f;
            return c;
        }
    }
}
