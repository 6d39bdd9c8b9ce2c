/*
 * Builds the weather panel in Unity's immediate-mode GUI, so Draw lays out the whole panel again
 * on each call. It shows a toggle for the weather centre, and then one of two things. If the place
 * is known and the body's atmosphere is modelled, it shows a summary of the weather there, the
 * wind, the cloud layers, temperature, visibility and any warnings. Otherwise it shows a status
 * line. Below that come the launch verdict with its rules and forecast, and a city box. The
 * helpers turn the model's numbers into words, and the only state kept between calls is the city
 * box's text.
 */
using System;
using UnityEngine;

namespace NaturalWeather
{
    /// <summary>
    /// The weather as found — in the locator's own words and numbers: what
    /// the place has over it, what the cloud at a height says, where the
    /// three cloud levels are. Read on the main thread.
    /// </summary>
    internal static class Panel
    {
        /// <summary>
        /// Null means the box shows City.Typed. After the first draw it holds whatever the box
        /// shows, until a use or a forget sets it back to null so the box reloads the stored name.
        /// </summary>
        private static string typing;

        public static void Draw()
        {
            using (new GUILayout.HorizontalScope())
            {
                if (GUILayout.Button(Centre.Open ? "Shut the weather centre" : "Open the weather centre",
                    GUILayout.Width(190)))
                    Centre.Toggle();
                GUILayout.Label("<color=#aaaaaa>maps, radar, fronts, storms' paths, the forecast" +
                    (Weather.CentreKey != null && Weather.CentreKey.Code != KeyCode.None
                        ? "  ·  " + Weather.CentreKey.Shown : "") + "</color>",
                    Keystone.Host.Small);
            }

            GUILayout.Space(4);
            // Place reports whether a position is known at all; the model readouts appear only
            // when it is, the body has an atmosphere, weather is on and the model allows the body.
            if (WeatherDriver.Place(out var body, out var latitude, out var longitude, out var alt, out var above)
                && body.atmosphere && Weather.On && Model.Allowed(body))
            {
                World w = World.Of(body);
                double ut = Planetarium.GetUniversalTime();
                Keystone.WeatherHere h = Model.Here(w, latitude, longitude, ut);
                // alt - above is the ground's height, so this samples 10 m over the ground: alt
                // 1500 and above 300 put the ground at 1200 and the sample at 1210. Gusts are off,
                // so the result is the mean wind plus the small violent part.
                Vector3 low = Provider.Local(w, latitude, longitude, alt - above + 10, 10, ut, false);
                // The same sampling, at the craft's own altitude and height above ground.
                Vector3 high = Provider.Local(w, latitude, longitude, alt, above, ut, false);
                bool flying = HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null;
                GUILayout.Label("<b>" + (flying ? "Where the craft is" : "At the space centre") + "</b>: " +
                    Words(h) + ".", Keystone.Host.Rich);
                // The craft-height wind is added only in flight more than 30 m up. Heights below
                // 1000 m get two decimals, so 250 m reads "0.25 km" and 2500 m reads "2.5 km".
                GUILayout.Label("Wind at 10 m " + Wind(low) + ", gusts of " + h.Gusts.ToString("F1") + " m/s" +
                    (flying && above > 30
                        ? "; at the craft's height (" + (above / 1000f).ToString(above > 1000 ? "F1" : "F2") +
                          " km above the ground) " + Wind(high) : "") + ".", Keystone.Host.Small);
                // Kelvin to Celsius, rounded, so 288.15 reads "15 °C".
                GUILayout.Label(Clouds(h) + "  " + (h.Temperature - 273.15f).ToString("F0") +
                    " °C at the ground; can see " + Far(h.Seeing) + ".", Keystone.Host.Small);
                if (flying && Weather.Push)
                {
                    Vector3 gust = Aero.OnCraft(FlightGlobals.ActiveVessel);
                    // The vertical share is the gust's dot product with the craft's up axis. It is
                    // shown with a sign only when it exceeds 1.5 m/s either way.
                    GUILayout.Label("The wind on the craft now, gusts and all: " + gust.magnitude.ToString("F1") +
                        " m/s" + (Mathf.Abs(Vector3.Dot(gust, FlightGlobals.ActiveVessel.upAxis)) > 1.5f
                            ? " (" + Vector3.Dot(gust, FlightGlobals.ActiveVessel.upAxis).ToString("+0.0;-0.0") +
                              " m/s of it up)" : "") + ".", Keystone.Host.Small);
                }
                // An empty string means no warning, and nothing is drawn.
                string v = Violent.Says(w, latitude, longitude, ut);
                if (v.Length > 0)
                    GUILayout.Label("<color=#ff8a7a>" + v + "</color>", Keystone.Host.Rich);
                if (flying && Icing.Report.Length > 0)
                    GUILayout.Label("<color=#a8d8ff>" + Icing.Report + "</color>", Keystone.Host.Rich);
            }
            else
                GUILayout.Label(Weather.Status, Keystone.Host.Small);
            if (Aero.Report.Length > 0)
                GUILayout.Label(Aero.Report, Keystone.Host.Small);
            if (Feed.Report.Length > 0)
                GUILayout.Label(Feed.Report, Keystone.Host.Small);
            string twilight = CloudsEve.Report;
            if (twilight.Length > 0)
                GUILayout.Label(twilight, Keystone.Host.Small);

            Launch.Verdict lv = Launch.Now;
            // The launch block needs a named site, a verdict, and at least one rule to list.
            if (Launch.Where.Length > 0 && lv != null && lv.Rules.Count > 0)
            {
                GUILayout.Space(6);
                // On no go, the reason shown is the verdict's First text, in lower case.
                GUILayout.Label("<b>Launch weather</b> at " + Launch.Where + ": " +
                    (lv.Go ? "<color=#8fd18f>GO</color>" : "<color=#ff8a7a>NO GO</color> (" +
                        lv.First.ToLowerInvariant() + ")"), Keystone.Host.Rich);
                foreach (Launch.Rule rl in lv.Rules)
                    using (new GUILayout.HorizontalScope())
                    {
                        GUILayout.Label(rl.Go ? "<color=#8fd18f>go</color>" : "<color=#ff8a7a>no go</color>",
                            Keystone.Host.Small, GUILayout.Width(44));
                        GUILayout.Label("<b>" + rl.Name + "</b>: " + rl.Value +
                            (rl.Limit.Length > 0 ? "  <color=#aaaaaa>(" + rl.Limit + ")</color>" : ""),
                            Keystone.Host.Small);
                    }
                Launch.Slot[] f = Launch.Forecast;
                if (f.Length > 0)
                {
                    double now = Planetarium.GetUniversalTime();
                    var line = new System.Text.StringBuilder("Forecast, chance of no go:  ");
                    // Only every second forecast slot is shown, which keeps the line short.
                    for (int i = 0; i < f.Length; i += 2)
                    {
                        double at = f[i].Ut - now;
                        // Slots more than five minutes in the past are dropped. Slots less than a
                        // minute away or already past read "now" through Mins.
                        if (at < -300) continue;
                        // Chances of 50% or more are red, 20–49% yellow, and lower ones green.
                        line.Append(Mins(at)).Append(" ").Append(f[i].Chance >= 50 ? "<color=#ff8a7a>" :
                            f[i].Chance >= 20 ? "<color=#e8d17a>" : "<color=#8fd18f>")
                            .Append(f[i].Chance).Append("%</color>   ");
                    }
                    GUILayout.Label(line.ToString(), Keystone.Host.Small);
                    // A negative result means no go is expected; the line is shown only while the
                    // current verdict is no go.
                    double next = Launch.NextGo();
                    if (!lv.Go)
                        GUILayout.Label(next >= 0 ? "Next likely go: in " + Mins(next) + "." :
                            "No go is forecast within three hours.", Keystone.Host.Small);
                }
            }

            GUILayout.Space(6);
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label("City", GUILayout.Width(40));
                // Enter in the box is "use that place, and wait for the weather
                // there" — the button beside it is for when it is already typed.
                const string HereName = "keystone:Natural Weather:city";
                Event ke = Event.current;
                // Focus is checked by the name given to the box below. This reads the focus before
                // the text field is drawn this call.
                bool focused = GUI.GetNameOfFocusedControl() == HereName;
                bool enter = focused && ke.type == EventType.KeyDown &&
                             (ke.keyCode == KeyCode.Return || ke.keyCode == KeyCode.KeypadEnter);
                // Using the key event here stops the text field from also acting on Enter.
                if (enter) ke.Use();
                GUI.SetNextControlName(HereName);
                // The field allows at most 60 characters.
                typing = GUILayout.TextField(typing ?? City.Typed, 60, GUILayout.Width(200));
                // A click anywhere outside the place box puts it down.
                if (focused && ke.type == EventType.MouseDown &&
                    !GUILayoutUtility.GetLastRect().Contains(ke.mousePosition)) enter = true;
                // The button reads "Use" when the trimmed text differs from the stored name, and
                // "Again" when it matches.
                bool again = GUILayout.Button((typing != null && typing.Trim() != City.Typed) ? "Use" : "Again", GUILayout.Width(56));
                // A click outside the focused box counts as Enter, so leaving the box applies an
                // edited name.
                if (again || enter)
                {
                    // Dropping keyboard focus takes the cursor out of the box once the name is
                    // applied.
                    GUIUtility.keyboardControl = 0;
                    // An unchanged name is not set again on Enter or on a click away; only the
                    // Again button does that.
                    if (typing != null && typing.Trim() != City.Typed) City.Set(typing);
                    // Again, with the name unchanged, fetches its weather once more.
                    else if (again) City.Set(City.Typed);
                    // Reset so the next draw fills the box from City.Typed.
                    typing = null;
                }
                if (City.Typed.Length > 0 && GUILayout.Button("Forget", GUILayout.Width(60)))
                {
                    // An empty name clears the city.
                    City.Set("");
                    typing = null;
                }
            }
            if (City.Words.Length > 0)
                GUILayout.Label(City.Words, Keystone.Host.Small);
            GUILayout.Label("<color=#aaaaaa>A city typed here is sent to Open-Meteo (open-meteo.com) to find it " +
                "and fetch its weather, every quarter of an hour while the game runs; nothing else is sent. " +
                "Empty: nothing at all. Weather data by Open-Meteo.com, CC BY 4.0.</color>", Keystone.Host.Small);
        }

        /// <summary>A place's weather in a few words, worst first.</summary>
        public static string Words(Keystone.WeatherHere h)
        {
            string o;
            float c = h.Cover;
            // Fog over 0.4 outranks everything else. Thin ground fog, dust and thunderstorms come
            // before cover does. Cover is then banded: 0.5 reads "partly cloudy" and 0.95
            // "overcast".
            if (h.Fog > 0.4f) o = (h.FogFreezes ? "freezing " : "") +
                (h.FogOf == Keystone.FogKind.Ground ? "ground fog" : h.FogOf == Keystone.FogKind.Sea ? "sea fog" :
                 h.FogOf == Keystone.FogKind.Hill ? "hill fog" : h.FogOf == Keystone.FogKind.Steam ? "steam fog on the water" :
                 h.FogOf == Keystone.FogKind.Rain ? "rain and fog" : "fog");
            else if (h.Fog > 0.12f && h.FogOf == Keystone.FogKind.Ground) o = "mist in the low ground";
            else if (h.Dust > 0.4f) o = h.Dust > 0.75f ? "a dust storm" : "dust in the air";
            else if (h.Low.Kind == Keystone.CloudKind.Storm) o = "thunderstorms";
            else if (c < 0.08f) o = "clear";
            else if (c < 0.3f) o = h.Low.Kind == Keystone.CloudKind.Cumulus ? "fair, with cumulus" : "mostly clear";
            else if (c < 0.65f) o = "partly cloudy";
            else if (c < 0.9f) o = "mostly cloudy";
            else o = "overcast";
            // Any precipitation, hail and nearby storms are appended after the sky's wording, so
            // the worst condition leads.
            if (h.Rain > 0.03f) o += ", " + Falling(h);
            if (h.Hail > 0.05f) o += ", hail" + (h.HailSize >= 15 ? " (stones of " +
                Mathf.RoundToInt(h.HailSize) + " mm)" : "");
            // Nearby storms are left out when the low cloud is itself a storm, as the summary
            // already says thunderstorms.
            if (h.Storm > 0.2f && h.Low.Kind != Keystone.CloudKind.Storm) o += ", storms nearby";
            // Every branch above yields a non-empty text, so the first letter always exists to
            // capitalise.
            return char.ToUpperInvariant(o[0]) + o.Substring(1);
        }

        public static string Falling(Keystone.WeatherHere h)
        {
            // Freezing rain outranks ice pellets, which outrank snow and mixed falls. Light rain
            // under 0.1 becomes drizzle: Rain 0.08 with Freezing 0.3 reads "freezing drizzle".
            string f = h.Freezing > 0.5f ? "freezing rain" : h.Pellets > 0.5f ? "sleet (ice pellets)" :
                       h.Snow > 0.6f ? "snow" : h.Snow > 0.25f ? "rain and snow" :
                       h.Rain < 0.1f ? (h.Freezing > 0.25f ? "freezing drizzle" : "drizzle") : "rain";
            // Drizzle never gets "light" added, since it is light already. Rain 0.7 reads "heavy
            // rain", and Rain 0.12 reads "light rain".
            return (h.Rain > 0.6f ? "heavy " : (h.Rain < 0.15f && !f.EndsWith("drizzle")) ? "light " : "") + f;
        }

        // The wind here: from which way, how fast.
        private static string Wind(Vector3 enu)
        {
            // Only the horizontal part counts: x is east and y is north.
            float h = new Vector2(enu.x, enu.y).magnitude;
            // Below 0.5 m/s no direction is given.
            if (h < 0.5f) return "calm";
            // The way the wind comes from.
            return h.ToString("F1") + " m/s from the " +
                CityWeather.Compass(Mathf.Atan2(-enu.x, -enu.y) * Mathf.Rad2Deg);
        }

        private static string Clouds(Keystone.WeatherHere h)
        {
            var b = new System.Text.StringBuilder();
            foreach (Keystone.CloudLayer l in new[] { h.Low, h.Middle, h.High })
            {
                // Layers with no kind or under 5% cover are left out.
                if (l.Kind == Keystone.CloudKind.None || l.Cover < 0.05f) continue;
                if (b.Length > 0) b.Append("; ");
                // A cumulus layer at 0.42 cover from 800 m to 2300 m reads "cumulus 42% from 0.8
                // to 2.3 km".
                b.Append(l.Kind.ToString().ToLowerInvariant()).Append(" ")
                 .Append(Mathf.RoundToInt(l.Cover * 100)).Append("% from ")
                 .Append((l.Base / 1000f).ToString("F1")).Append(" to ")
                 .Append((l.Top / 1000f).ToString("F1")).Append(" km");
            }
            return b.Length > 0 ? "Cloud: " + b + "." : "No cloud.";
        }

        private static string Far(float m)
        {
            // 15000 m reads "15 km", and 2500 m reads "2.5 km".
            if (m >= 10000) return (m / 1000f).ToString("F0") + " km";
            if (m >= 1000) return (m / 1000f).ToString("F1") + " km";
            // Below a kilometre, distances round to tens of metres, so 734 m reads "730 m".
            return (Mathf.RoundToInt(m / 10f) * 10) + " m";
        }

        private static string Mins(double s)
        {
            // This also covers negative times, which read "now".
            if (s < 60) return "now";
            int m = (int)Math.Round(s / 60);
            // 3900 s is 65 minutes and reads "1h05"; 3600 s reads "1h"; 600 s reads "10m".
            return m >= 60 ? (m / 60) + "h" + (m % 60 > 0 ? (m % 60).ToString("00") : "") : m + "m";
        }
    }
}
