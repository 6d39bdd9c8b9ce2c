/*
 * Runs the weather window. Toggle builds the Sheet once and then opens or closes it. Tick checks
 * the toggle key and, while the window is open, runs the active tab's background work. Draw paints
 * the tab bar and the active tab. The Now and Map tabs compute on Task.Run workers: Tick polls
 * each task, moves a finished result into a static field (now, or shown plus mapTexture), and Draw
 * only reads those fields. The other three tabs pass the same place and time on to Meteogram,
 * Sounding and StormList. Shut frees the map texture and drops every cached result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using KSP.UI.Screens;
using Keystone;
using UnityEngine;

namespace NaturalWeather
{
    // The weather centre: one window, five tabs: the observation, the map, the forecast, the sounding, the storms.
    internal static class Centre
    {
        /// <summary>
        /// The index of the chosen entry is kept in tab. The switch cases 0 to 4 in Tick and Draw
        /// follow this order, so reordering the names alone would pair labels with the wrong pages.
        /// </summary>
        static readonly string[] Tabs = { "Now", "Map", "Forecast", "Sounding", "Storms" };
        /// <summary>
        /// Ranges and Halves are parallel, both indexed by range. Halves is half the frame's width
        /// in metres: "400 km" gives 200000. The World entry is 0 because Wanted treats range 3 as
        /// the whole world.
        /// </summary>
        static readonly string[] Ranges = { "100 km", "400 km", "1600 km", "World" };
        static readonly double[] Halves = { 50000, 200000, 800000, 0 };
        static int range = 1;              // the map: "400 km" by default
        static int satellite = 1;          // "Infrared" by default; 2 "Visible"; 0 "Off"
        static bool radar = true;
        static bool pressure = true;
        static bool wind = false;
        static bool lightning = false;
        static bool paths = true;
        static bool temperature = false;
        /// <summary>
        /// NaN means no centre has been set yet, so the first call to Wanted takes the place
        /// itself.
        /// </summary>
        static double mapLat = double.NaN; // the map's own centre: it moves only
        static double mapLon;              //   once the place is a twentieth of a frame from it
        static float side = 300;           // the width of the panel beside the map
        static string pointedSaid = "";    // the point read off the map
        /// <summary>
        /// Starting at (-1, -1) lets even a mouse at the map's corner (0, 0) count as a move in
        /// Pointed, since the squared distance 2 exceeds 1.
        /// </summary>
        static Vector2 pointedAt = new Vector2(-1, -1);

        /// <summary>
        /// Created on the first Toggle. Until then Open is false and Tick does nothing beyond
        /// checking the key.
        /// </summary>
        static Sheet sheet;
        static int tab;
        static GUIStyle tag;
        static GUIStyle tagBig;
        /// <summary>
        /// now is the last finished observation. nowWork is the one in progress, and nowAt is the
        /// real time after which the next one may start.
        /// </summary>
        static NowSaid now;
        static Task<NowSaid> nowWork;
        static float nowAt;
        /// <summary>
        /// The map's time offset in hours, from -3 to 24 in quarter-hour steps.
        /// </summary>
        static float ahead;
        static bool playing;
        static float playAt;
        /// <summary>
        /// The last finished map, kept without its pixels, which were copied into mapTexture.
        /// </summary>
        static WeatherMap shown;
        static Task<WeatherMap> mapWork;
        static Texture2D mapTexture;

        public static bool Open { get { return sheet != null && sheet.Open; } }

        // The weather centre: one window, the tabs.
        public static void Toggle()
        {
            if (sheet == null)
            {
                // The sheet is built once and reused across openings, so the Closed handler is
                // subscribed only once.
                sheet = new Sheet("Weather centre", 930, 690, Draw) { Shade = 0.88f };
                sheet.Closed += Shut;
            }
            sheet.Open = !sheet.Open;
        }

        static void Shut()
        {
            // The texture is marked HideAndDontSave, so Unity will not unload it on its own. It
            // must be destroyed here.
            if (mapTexture != null) { UnityEngine.Object.Destroy(mapTexture); mapTexture = null; }
            // A task that is still running may finish, but nothing reads its result once the field
            // is null. Clearing now makes a reopened window show "Reading the weather..." until a
            // fresh report arrives.
            shown = null; mapWork = null; nowWork = null; now = null;
            Meteogram.Shut(); Sounding.Shut(); StormList.Shut();
        }

        public static void Tick()
        {
            // The key is checked before the Open test, so it can also open a closed window.
            if (Weather.CentreKey != null && Weather.CentreKey.Pressed) Toggle();   // the centre's toggle
            if (!Open) return;
            CelestialBody body; double lat, lon, height; float perimeter;
            // No work starts when the place is unknown, the body has no air, or the model is not
            // allowed there.
            if (!WeatherDriver.Place(out body, out lat, out lon, out height, out perimeter) || !body.atmosphere || !Model.Allowed(body)) return;
            World w = World.Of(body);
            double ut = Planetarium.GetUniversalTime();
            // Only the visible tab computes. The other tabs keep whatever they last held.
            switch (tab)
            {
                case 0: TickNow(w, lat, lon, ut); break;
                case 1: TickMap(w, lat, lon, ut); break;
                case 2: Meteogram.Tick(w, lat, lon, ut); break;
                case 3: Sounding.Tick(w, lat, lon, height, ut); break;
                case 4: StormList.Tick(w, lat, lon, ut); break;
            }
        }

        // The tabs share a small label style, smaller than the body's.
        static GUIStyle Tag
        {
            get
            {
                // Built on first use from the skin's label. Padding is zeroed so the text sits
                // exactly where the map asks.
                if (tag == null) { tag = new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = false, richText = false, padding = new RectOffset(0, 0, 0, 0) }; }
                return tag;
            }
        }

        // Bigger, bolder, centred: a storm's letter beside its arrow.
        static GUIStyle TagBig
        {
            get
            {
                if (tagBig == null) { tagBig = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) }; }
                return tagBig;
            }
        }

        /// <summary>
        /// room is the sheet's content area. The tabs use it to size their drawings.
        /// </summary>
        static void Draw(Rect room)
        {
            GUILayout.BeginHorizontal();
            // Five tabs, 96 wide apiece.
            for (int i = 0; i < Tabs.Length; i++)
                if (GUILayout.Toggle(tab == i, Tabs[i], GUI.skin.button, GUILayout.Width(96)) && tab != i)
                    tab = i;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            CelestialBody body; double lat, lon, height; float perimeter;
            // When Place fails, body may be null, so the message below tests it before reading
            // atmosphere.
            if (!WeatherDriver.Place(out body, out lat, out lon, out height, out perimeter) || !body.atmosphere || !(bool)Weather.On || !Model.Allowed(body))
            {
                // The no-air message appears only for a known body. Every other refusal shows the
                // mod's status text.
                GUILayout.Label(body != null && !body.atmosphere ? "No air here, so no weather: " + body.bodyName + "." : Weather.Status,
                    Host.Rich);
                return;
            }
            World w = World.Of(body);
            double ut = Planetarium.GetUniversalTime();
            GUILayout.Label(Where(w, lat, lon, ut), Host.Small);

            switch (tab)
            {
                case 0: DrawNow(w, lat, lon, ut); break;
                case 1: DrawMap(w, lat, lon, ut, room); break;
                case 2: Meteogram.Draw(w, lat, lon, ut, room); break;
                case 3: Sounding.Draw(w, lat, lon, ut, room); break;
                case 4: StormList.Draw(w, lat, lon, ut, room); break;
            }
        }

        // Where the reports are for: a named station, the craft, or the space centre.
        static string Where(World w, double lat, double lon, double ut)
        {
            bool flying = HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null;
            string near = Synoptic.Station(w, lat, lon);
            // The two named station codes take precedence over the craft's name. Otherwise the
            // craft's name is used in flight, and "the space centre" elsewhere.
            string where = near == "KKSC" ? "the Kerbal Space Center (KKSC)"
                         : near == "KISL" ? "the Island Airfield (KISL)"
                         : flying ? FlightGlobals.ActiveVessel.GetDisplayName() : "the space centre";
            return "<b>" + where + "</b>, " + w.Body.bodyName + ", " + Deg(lat, "N", "S") + " " +
                Deg(lon, "E", "W") + "  ·  " + KSPUtil.PrintDate(ut, true, false) + "  ·  " + Synoptic.DayTime(ut) + "Z";
        }

        public static string Deg(double v, string pos, string neg)
        {
            // Prints the magnitude with two decimals and the hemisphere letter: Deg(-0.1, "N",
            // "S") gives "0.10° S". Zero takes the positive letter.
            return Math.Abs(v).ToString("F2") + "° " + (v >= 0 ? pos : neg);
        }

        // A label with a dark offset shadow: on a cloud-grey map the words are otherwise unreadable.
        public static void Shadowed(Rect r, string text, GUIStyle style, Color colour)
        {
            // GUI.color is saved and restored, so the caller's tint is untouched. The shadow is
            // drawn twice, offset down-right and left, before the text in its colour.
            Color keep = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, style);
            GUI.Label(new Rect(r.x - 1, r.y, r.width, r.height), text, style);
            GUI.color = colour;
            GUI.Label(r, text, style);
            GUI.color = keep;
        }

        // --- Now -------------------------------------------------------------------------------------------
        // The station's report is read off the atmosphere model on the worker every two seconds, not in a draw call.

        static void TickNow(World w, double lat, double lon, double ut)
        {
            // Harvests a finished job. A failure is logged and the previous report stays shown.
            // Clearing nowWork lets the next job be scheduled.
            if (nowWork != null && nowWork.IsCompleted) { if (!nowWork.IsFaulted) now = nowWork.Result; else Weather.Log("the observation failed: " + nowWork.Exception?.GetBaseException().Message); nowWork = null; }
            if (nowWork == null && Time.realtimeSinceStartup > nowAt)
            {
                // The two seconds count from the job's start, and only one job runs at a time, so
                // a slow job stretches the interval.
                nowAt = Time.realtimeSinceStartup + 2;
                // The worker captures this tick's world, place and time. Words comes back through
                // an out parameter straight into the report's field.
                nowWork = Task.Run(delegate { var said = new NowSaid { Ut = ut }; said.Metar = Synoptic.Metar(w, lat, lon, ut, out said.Words); said.Warnings = Violent.Says(w, lat, lon, ut); return said; });
            }
        }

        static void DrawNow(World w, double lat, double lon, double ut)
        {
            GUILayout.Space(4);
            GUILayout.Label("<b>The observation</b> (as an automatic weather station reports it: a METAR)", Host.Rich);
            // Read once, so this whole draw uses a single report even if the field is replaced.
            var r = now;
            if (r == null) { GUILayout.Label("Reading the weather...", Host.Small); return; }
            GUILayout.Label("<size=15><color=#bdf2bd>" + r.Metar + "</color></size>", Host.Rich);
            GUILayout.Label(r.Words, Host.Rich);

            // The icing and lightning reports are read live here, not from the worker's snapshot,
            // so they can be newer than the METAR above them.
            if (r.Warnings.Length > 0 || Icing.Report.Length > 0 || Lightning.Report.Length > 0)
            {
                GUILayout.Space(6);
                GUILayout.Label("<b>Warnings</b>", Host.Rich);
                if (r.Warnings.Length > 0) GUILayout.Label("<color=#ff8a7a>" + r.Warnings + "</color>", Host.Rich);
                if (Icing.Report.Length > 0) GUILayout.Label("<color=#a8d8ff>" + Icing.Report + "</color>", Host.Rich);
                if (Lightning.Report.Length > 0)
                    GUILayout.Label("<color=#ffe08a>Lightning: " + Lightning.Report + "</color>", Host.Rich);
            }

            var verdict = Launch.Now;             // the go/no-go verdict
            // The launch block appears only when a site is named and the verdict has at least one
            // rule.
            if (Launch.Where.Length > 0 && verdict != null && verdict.Rules.Count > 0)
            {
                GUILayout.Space(6);
                // A no go shows its first failing reason, in lower case.
                GUILayout.Label("<b>Launch weather</b> at " + Launch.Where + ": " + (verdict.Go ? "<color=#8fd18f>GO</color>" : "<color=#ff8a7a>NO GO</color> (" + verdict.First.ToLowerInvariant() + ")"), Host.Rich);
                foreach (var g in verdict.Rules)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(g.Go ? "<color=#8fd18f>go</color>" : "<color=#ff8a7a>no go</color>", Host.Small, GUILayout.Width(44));
                    GUILayout.Label("<b>" + g.Name + "</b>: " + g.Value + (g.Limit.Length > 0 ? "  <color=#aaaaaa>(" + g.Limit + ")</color>" : ""), Host.Small);
                    GUILayout.EndHorizontal();
                }
                var track = Launch.Forecast;       // the same verdict over the next three hours
                if (track.Length > 0)
                {
                    var line = new System.Text.StringBuilder("The chance of a no go, the next three hours:  ");
                    for (int i = 0; i < track.Length; i += 2)                // every second fix
                    {
                        // Seconds from now to the fix. Fixes more than five minutes old are
                        // skipped, and anything under a minute away reads "now".
                        double at = track[i].Ut - ut;
                        if (at < -300) continue;
                        // A fix 1850 s ahead reads "+31 min". The chance is red at 50% or more,
                        // yellow from 20%, and green below.
                        line.Append(at < 60 ? "now" : "+" + Math.Round(at / 60).ToString() + " min")
                            .Append(" ").Append(track[i].Chance >= 50 ? "<color=#ff8a7a>" : track[i].Chance >= 20 ? "<color=#e8d17a>" : "<color=#8fd18f>")
                            .Append(track[i].Chance).Append("%</color>   ");
                    }
                    GUILayout.Label(line.ToString(), Host.Small);
                }
            }

            GUILayout.Space(8);
            GUILayout.Label("<color=#aaaaaa>How to read a METAR: the station (ZZZZ: none, the craft's own reading), the day and time (Z: the world's own clock), the wind (where from, in tens of degrees, and knots; G its gusts), visibility in metres (9999: 10 km or more), the weather (+ heavy, - light; RA rain, SN snow, SH showers, TS thunder, FZ freezing, FG fog, BR mist), the clouds (FEW, SCT, BKN, OVC, their bases in hundreds of feet; CB a thunderstorm's), temperature/dew point (M below zero), Q the pressure in hPa, RMK remarks.</color>", Host.Small);
        }

        // --- Map -------------------------------------------------------------------------------------------

        static WeatherMap.Show Layers()
        {
            // satellite is a single number, so Infrared and Visible can never both be set, and 0
            // adds neither.
            WeatherMap.Show layers = 0;
            if (satellite == 1) layers |= WeatherMap.Show.Infrared;
            if (satellite == 2) layers |= WeatherMap.Show.Visible;
            if (radar) layers |= WeatherMap.Show.Radar;
            if (pressure) layers |= WeatherMap.Show.Pressure;
            if (wind) layers |= WeatherMap.Show.Wind;
            if (lightning) layers |= WeatherMap.Show.Lightning;
            if (paths) layers |= WeatherMap.Show.Paths;
            if (temperature) layers |= WeatherMap.Show.Temperature;
            return layers;
        }

        // The map asked for, at the time ahead: it is rendered again only once its key changes.
        static WeatherMap Wanted(World w, double lat, double lon, double ut)
        {
            bool whole = range == 3;
            double half = Halves[range];
            // The map recentres when the place is more than 0.05 × half × 2 from the centre, a
            // twentieth of the frame. At 400 km (half 200000 m) that is 20 km. The world map
            // recentres on every call.
            if (double.IsNaN(mapLat) || whole || Model.Distance(w, lat, lon, mapLat, mapLon) > 0.05 * half * 2)
            { mapLat = lat; mapLon = lon; }         // the map's centre moves only once the place's a twentieth of a frame from it
            // Regional maps are 500 square. The world map is 640 by 320, two to one.
            int size = whole ? 0 : 500;
            // The map's time is the offset in seconds: ahead 1.5 gives ut + 5400.
            return new WeatherMap { W = w, Lat = whole ? 0 : mapLat, Lon = whole ? lon : mapLon,   // a whole-world map centres on the craft's longitude
                Ut = ut + ahead * 3600, Now = ut, Half = half, Whole = whole, Width = whole ? 640 : size, Height = whole ? 320 : size, Layers = Layers(),
                PlaceLat = lat, PlaceLon = lon };
        }

        /// <summary>
        /// The order matters: harvest a finished map, advance play, then ask for a new map. A new
        /// request starts only when no job is running.
        /// </summary>
        static void TickMap(World w, double lat, double lon, double ut)
        {
            if (mapWork != null && mapWork.IsCompleted)
            {
                if (!mapWork.IsFaulted)
                {
                    WeatherMap map = mapWork.Result;
                    // The texture is rebuilt only when the size changes, as when switching between
                    // a 500-square regional map and the 640 × 320 world map.
                    if (mapTexture == null || mapTexture.width != map.Width || mapTexture.height != map.Height)
                    {
                        if (mapTexture != null) { UnityEngine.Object.Destroy(mapTexture); }
                        mapTexture = new Texture2D(map.Width, map.Height, TextureFormat.RGBA32, false);
                        mapTexture.wrapMode = TextureWrapMode.Clamp;
                        mapTexture.filterMode = FilterMode.Bilinear;
                        mapTexture.hideFlags = HideFlags.HideAndDontSave;
                    }
                    // Apply(false) uploads the pixels without building mipmaps.
                    mapTexture.SetPixels32(map.Pixels);
                    mapTexture.Apply(false);
                    Canvas.Free(map.Pixels);         // the array returns to its pool
                    // Nulled so nothing can touch the pooled array after it is freed.
                    map.Pixels = null;
                    // shown is replaced only on success. After a failure the old map stays, and
                    // its key still differs from the wanted one, so the next tick asks again.
                    shown = map;
                }
                else Weather.Log("the map failed: " + mapWork.Exception?.GetBaseException());
                mapWork = null;
            }
            // While playing, the time ahead slides on: the forecast as a moving picture.
            if (playing && mapWork == null && Time.realtimeSinceStartup > playAt)
            {
                playAt = Time.realtimeSinceStartup + 0.4f;
                ahead += 0.25f;                     // a quarter hour ahead, each 0.4 s
                // Wraps past the end: 24 becomes 24.25, then -3.
                if (ahead > 24) { ahead = -3; }
            }
            if (mapWork != null) return;
            var want = Wanted(w, lat, lon, ut);
            if (shown != null && shown.Key == want.Key) return;
            // The request is built here, on the calling thread. Only Make runs on the worker.
            mapWork = Task.Run(delegate { want.Make(); return want; });
        }

        static void DrawMap(World w, double lat, double lon, double ut, Rect room)
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Ranges.Length; i++)
                if (GUILayout.Toggle(range == i, Ranges[i], GUI.skin.button, GUILayout.Width(70)) && range != i)
                    range = i;
            GUILayout.Space(12);
            GUILayout.Label("Satellite:", Host.Small, GUILayout.Width(56));
            // As with the tabs, clicking the selected button returns false and assigns nothing, so
            // exactly one satellite choice is always set.
            if (GUILayout.Toggle(satellite == 1, "Infrared", GUI.skin.button, GUILayout.Width(70))) satellite = 1;
            if (GUILayout.Toggle(satellite == 2, "Visible", GUI.skin.button, GUILayout.Width(62))) satellite = 2;
            if (GUILayout.Toggle(satellite == 0, "Off", GUI.skin.button, GUILayout.Width(40))) satellite = 0;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            radar = GUILayout.Toggle(radar, "Radar", GUILayout.Width(84));
            pressure = GUILayout.Toggle(pressure, "Pressure and fronts", GUILayout.Width(178));
            wind = GUILayout.Toggle(wind, "Wind", GUILayout.Width(76));
            lightning = GUILayout.Toggle(lightning, "Lightning", GUILayout.Width(108));
            paths = GUILayout.Toggle(paths, "Paths and tracks", GUILayout.Width(160));
            temperature = GUILayout.Toggle(temperature, "Temperature", GUILayout.Width(130));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(Ahead(ahead), Host.Small, GUILayout.Width(190));                  // the forecast: up to 24 h ahead, 3 h behind
            float was = ahead;
            // The slider is snapped to quarter hours: 1.37 × 4 = 5.48, rounded to 5, then divided
            // by 4 gives 1.25. Moving it stops play.
            ahead = Mathf.Round(GUILayout.HorizontalSlider(ahead, -3, 24, GUILayout.Width(380)) * 4) / 4;   // steps of 15 min
            if (ahead != was) playing = false;
            // Now resets the offset and stops play. Play flips the flag, and Tick does the
            // advancing.
            if (GUILayout.Button("Now", GUILayout.Width(50))) { ahead = 0; playing = false; }
            if (GUILayout.Button(playing ? "Stop" : "Play", GUILayout.Width(56))) playing = !playing;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // This local shadows the field. The map takes the size of the last finished map, or
            // 500 square before there is one.
            var shown = Centre.shown; float size = shown != null ? shown.Width : 500, height = shown != null ? shown.Height : 500;
            // With a 500-wide map in a room 900 wide the panel gets 386. It is never narrower than
            // 160.
            side = Mathf.Max(160, room.width - size - 14);     // the panel the map leaves
            Rect at = GUILayoutUtility.GetRect(size, height, GUILayout.Width(size), GUILayout.Height(height));
            // The texture and the dark backing are painted only in the Repaint event.
            if (Event.current.type == EventType.Repaint)
            {
                if (mapTexture != null && shown != null) GUI.DrawTexture(at, mapTexture, ScaleMode.StretchToFill, false);
                else Fill(at, new Color(0.05f, 0.06f, 0.08f, 1f));
            }
            // Label positions are in map pixels, offset by the map's rect. Big labels sit centred
            // in a 40 by 34 box around their point.
            if (shown != null)
                foreach (var L in shown.Labels)
                    if (L.Big) Shadowed(new Rect(at.x + L.X - 20, at.y + L.Y - 16, 40, 34), L.Text, TagBig, L.Colour);       // a storm's letter
                    else Shadowed(new Rect(at.x + L.X, at.y + L.Y - 6, 90, 14), L.Text, Tag, L.Colour);
            // Shown while a newer map is rendering over the one still displayed.
            if (mapWork != null) Shadowed(new Rect(at.x + 6, at.y + at.height - 18, 200, 14), "drawing...", Tag, Color.white);
            GUILayout.Space(8);
            GUILayout.BeginVertical(GUILayout.Width(side));
            Pointed(w, at, shown, lat, lon);
            Legend(shown);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        static string Ahead(float hours)
        {
            // Offsets under 0.01 h read as Now.
            if (Mathf.Abs(hours) < 0.01f) return "<b>Now</b>";
            int minutes = Mathf.RoundToInt(Mathf.Abs(hours) * 60);
            // 1.25 h gives 75 minutes, so "1 h 15 min ahead". -0.5 gives "30 min ago". 2.0 gives
            // "2 h" with no minutes part.
            string span = (minutes >= 60 ? (minutes / 60).ToString() + " h" : "") + (minutes % 60 != 0 ? " " + (minutes % 60) + " min" : "");
            return hours > 0 ? "<b>" + span.Trim() + " ahead</b> (the forecast)" : "<b>" + span.Trim() + " ago</b>";
        }

        // A flat colour rectangle: one pixel texture stretched (a colour swatch, a marker, the backing of a label).
        static Texture2D white;          // a one-pixel texture, coloured and stretched

        public static void Fill(Rect r, Color c)
        {
            // One white pixel is made on first use and shared by every Fill. The colour comes from
            // tinting it with GUI.color, which is then restored.
            if (white == null) { white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave }; white.SetPixel(0, 0, Color.white); white.Apply(); }
            Color keep = GUI.color; GUI.color = c; GUI.DrawTexture(r, white); GUI.color = keep;
        }

        // The reading where the mouse is over the map, throttled: the projection and the wind cost a little per reading.
        static float pointedWhen;

        static void Pointed(World w, Rect at, WeatherMap m, double lat, double lon)
        {
            Vector2 mouse = Event.current.mousePosition;
            if (m != null && m.View != null && at.Contains(mouse))
            {
                Vector2 onMap = mouse - new Vector2(at.x, at.y);
                // A new reading is taken only when the mouse has moved more than a pixel, at least
                // 80 ms after the last reading, and only in a Repaint event. Otherwise the old
                // text stays.
                if ((onMap - pointedAt).sqrMagnitude > 1f && Time.realtimeSinceStartup - pointedWhen > 0.08f && Event.current.type == EventType.Repaint)
                {
                    pointedAt = onMap; pointedWhen = Time.realtimeSinceStartup;
                    // Scales the mouse from the on-screen rect to map pixels before projecting.
                    // The two match when the texture is drawn at its own size.
                    m.View.ToPlace(onMap.x * m.Width / at.width, onMap.y * m.Height / at.height, out double plat, out double plon);
                    var b = Model.Sample(w, plat, plon, m.Ut);
                    // Sampled at the map's own time, so the reading matches the offset being
                    // shown, not the present.
                    var here = Model.Build(w, plat, plon, m.Ut, ref b, Model.RegionCells(w, plat, plon, m.Ut));
                    double distance = Model.Distance(w, lat, lon, plat, plon);
                    Model.Toward(lat, lon, plat, plon, out float toEast, out float toNorth);
                    // Atan2(east, north) measures clockwise from north, and Repeat folds it into 0
                    // to 360: due west (east -1, north 0) gives -90, which becomes 270.
                    int bearing = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(toEast, toNorth) * Mathf.Rad2Deg, 360));
                    // The temperature is converted from kelvin to °C. Land above 0.5 counts as
                    // over land.
                    pointedSaid = "<b>" + Deg(plat, "N", "S") + " " + Deg(plon, "E", "W") + "</b>\n" + (distance / 1000).ToString("F0") + " km at " + bearing.ToString("000") + "° from here\n" + Words(here) + "\n" + (here.Temperature - 273.15f).ToString("F0") + " °C, " + Synoptic.Pressure(w, plat, plon, m.Ut, b).ToString("F0") + " hPa" + (b.Land > 0.5f ? ", over land" : ", over the sea");
                }
            }
            // The fixed height keeps the legend below from jumping as the text changes length.
            GUILayout.Label(pointedSaid.Length > 0 ? pointedSaid : "<color=#aaaaaa>Point at the map for the weather there.</color>", Host.Small, GUILayout.Width(side), GUILayout.Height(84));
        }

        public static string Words(Keystone.WeatherHere h)
        {
            // The cover thresholds pick the sky: 0.5 is "partly cloudy" and 0.95 is "overcast".
            string sky = h.Cover < 0.1f ? "clear" : h.Cover < 0.35f ? "a few clouds" : h.Cover < 0.65f ? "partly cloudy" : h.Cover < 0.9f ? "mostly cloudy" : "overcast";
            var bits = new System.Collections.Generic.List<string>();
            if (h.Storm > 0.25f) bits.Add("a thunderstorm");
            if (h.Hail > 0.05f) bits.Add("hail");
            // Precipitation is chosen in order: freezing rain, then snow, then ice pellets, then
            // rain, or rain and snow. "heavy " means above 0.6 and "light " below 0.2. Ice pellets
            // take no prefix.
            if (h.Rain > 0.03f)
            {
                string s = h.Rain > 0.6f ? "heavy " : h.Rain < 0.2f ? "light " : "";
                if (h.Freezing > 0.25f) bits.Add(s + "freezing rain");
                else if (h.Snow > 0.5f) bits.Add(s + "snow");
                else if (h.Pellets > 0.25f) bits.Add("ice pellets");
                else bits.Add(s + (h.Snow > 0.25f ? "rain and snow" : "rain"));
            }
            if (h.Fog > 0.3f) bits.Add("fog");
            if (h.Dust > 0.2f) bits.Add("dust");
            // Cover 0.95, Rain 0.7 and Snow 0.6 give "Overcast; heavy snow". Only the first letter
            // is raised.
            return char.ToUpper(sky[0]).ToString() + sky.Substring(1) + (bits.Count > 0 ? "; " + string.Join(", ", bits.ToArray()) : "");
        }

        static void Legend(WeatherMap m)
        {
            // Not wider than the panel, or the scale is cut off by it.
            GUILayout.Space(6);
            if (radar)
            {
                GUILayout.Label("<b>Radar</b> (dBZ): light to heavy rain, hail at 55+; snow in blues, freezing rain and ice pellets in pinks", Host.Small, GUILayout.Width(side));
                // 15 swatches of 5..75 dBZ, the colours the radar layer gives.
                Rect strip = GUILayoutUtility.GetRect(side, 12, GUILayout.Width(side));
                // A panel 240 wide gives swatches 16 wide, so all 15 fit inside it.
                float w = Mathf.Min(20, side / 15f);            // never wider than the panel
                if (Event.current.type == EventType.Repaint)
                    for (int i = 0; i < 15; i++)
                        Fill(new Rect(strip.x + i * w, strip.y, w - 1, 10), WeatherMap.RadarColour(5 + i * 5, 0));
                Rect labels = GUILayoutUtility.GetRect(side, 12, GUILayout.Width(side));
                // A label under every second swatch: 5, 15, and so on up to 75, eight in all.
                for (int i = 0; i < 15; i += 2)
                    GUI.Label(new Rect(labels.x + i * w, labels.y - 2, 30, 14), (5 + i * 5).ToString(), Tag);
            }
            if (pressure)
                GUILayout.Label("<b>Pressure</b>: isobars every " + (range >= 2 ? "4" : range == 1 ? "2" : "1") + " hPa (their last two figures), H and L with the centre's pressure. <color=#6f9bff>Cold front</color> (triangles), <color=#ff6655>warm front</color> (half-discs), <color=#c67df2>occluded</color>, <color=#e98ae6>squall line</color> (dashed): the symbols on the side the front is moving to.", Host.Small, GUILayout.Width(side));
            if (lightning)
                GUILayout.Label(range >= 2 ? "<b>Lightning</b>: the strikes to the ground of the last 5 minutes, a dot each; <color=#ffffff>white</color> under 2 min, <color=#fff04d>yellow</color> to 5." : "<b>Lightning</b>, the last 20 minutes: + to the ground, · in the cloud; <color=#ffffff>white</color> under 2 min, <color=#fff04d>yellow</color> 5, <color=#ff9a26>orange</color> 10, <color=#f2331a>red</color> 15, <color=#9a1410>dark red</color> 20.", Host.Small, GUILayout.Width(side));
            if (paths)
                GUILayout.Label("<b>Paths</b>: <color=#ff8c80>lows</color> and <color=#ffd94d>tropical cyclones</color> from 6 h back (line) to 12 h ahead (dashes; a cyclone's a day), a dot each 3 h. <b>Storm tracks</b> as a radar follows them: the <color=#ffeb73>thunderstorms</color> and <color=#d9ebff>showers</color>, their last hour (dots) and next (ticks each 15 min).", Host.Small, GUILayout.Width(side));
            if (wind)
                GUILayout.Label("<b>Wind</b> at 10 m, barbs from where it blows: a short barb 5 knots, a long one 10, a pennant 50.", Host.Small, GUILayout.Width(side));
            // Any note the finished map carries is shown under the legend.
            if (m != null && m.Said.Length > 0)
                GUILayout.Label("<color=#999999>" + m.Said + "</color>", Host.Small, GUILayout.Width(side));
        }

        /// <summary>
        /// The observation is built whole on a worker and handed to the draw by replacing the
        /// reference in now. Ut records the time it was read for.
        /// </summary>
        sealed class NowSaid
        {
            public double Ut;
            public string Metar = "";
            public string Words = "";
            public string Warnings = "";
        }
    }
}
