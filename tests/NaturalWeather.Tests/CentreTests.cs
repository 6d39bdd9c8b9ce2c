/*
 * Drives the weather centre and the flight panel frame by frame through GUI clicks and key
 * presses, then checks the drawn text and textures against regexes and against the model itself.
 * Until is the shared wait: it steps frames at wall-clock pace until a condition holds, so
 * background work can finish. The map test builds WeatherMap objects directly and samples Model
 * and Synoptic at the same places. The launch and climate tests change shared static state
 * (Model.Chosen, the application root, read-once caches) and put it back in finally blocks, so
 * later tests start from the shipped setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using NaturalWeather.Example;
using UnityEngine;
using Xunit;

namespace NaturalWeather.Tests
{
    // The weather centre with its map, the page's panel, the launch verdict
    // and the climates from config and the cloud climatology.
    public class CentreTests
    {
        // Frames at the wall clock's pace, as the game runs them, until the plug-in's workers have
        // done what is waited for.
        static void Until(Func<bool> done, string what, double realSeconds = 180)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // Once the real-time limit passes, the test fails with the whole current GUI text,
                // so a timeout shows what was on screen instead of hanging.
                Assert.True(clock.Elapsed.TotalSeconds < realSeconds, "waited in vain for " + what + ":\n" + GUI.Text);
                Frames.Step();
                // The sleep gives the workers real time between frames; stepping frames alone
                // could finish the loop before they do.
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Tabs are told apart by the width of the texture they draw: 900 for the forecast, 560 for
        /// the sounding, 500 for the map.
        /// </summary>
        static GUI.Item Picture(int width) => GUI.Drawn.FirstOrDefault(i => i.Kind == "Texture" && i.Image is Texture2D t && t.width == width);

        [Fact]
        public void KeyYOpensTheCentreEachTabDrawsAndYShutsIt()
        {
            Player.BootForTests();
            Player.Scene("spacecentre");
            // A centre left open by an earlier test would make the Y press below shut it instead.
            if (Centre.Open) Centre.Toggle();
            Input.Press(KeyCode.Y);
            GUI.Click("Now");
            Until(() => GUI.Text.Contains("How to read a METAR") && !GUI.Text.Contains("Reading the weather...")
                && GUI.Text.Contains("Launch weather at the space centre's launch pad:"), "the METAR and the launch verdict for the pad");
            Assert.True(Centre.Open);
            // METAR form: station, six-digit day and time with Z, wind as five digits or VRB plus
            // two, an optional gust, then temperature and dew point with M for minus, and Q with
            // four pressure digits.
            Assert.Matches(@"\nKKSC \d{6}Z AUTO (\d{5}|VRB\d\d)(G\d\d)?KT .+ M?\d\d/M?\d\d Q\d{4}", GUI.Text);
            Assert.Matches(@"\n(Calm|Wind [^\n]+)\. [^\n]*Temperature -?\d+ °C, dew point -?\d+ °C", GUI.Text);

            GUI.Click("Forecast");
            Until(() => Picture(900) != null && GUI.Text.Contains("\nTAF KKSC"), "the forecast");
            Assert.Equal(400, Picture(900).Image.height);
            GUI.Click("Sounding");
            Until(() => Picture(560) != null && GUI.Text.Contains("CAPE ") && GUI.Text.Contains("freezing level"), "the sounding");
            GUI.Click("Storms");
            Until(() => GUI.Text.Contains(" hPa, "), "the storms");
            Assert.Matches(@"\nLow\n\d+\.\d\d° [NS] \d+\.\d\d° [EW], \d+ km at \d{3}°\n", GUI.Text);
            GUI.Click("Map");
            GUI.Click("400 km");
            Until(() => Picture(500) != null, "the map");
            // The texture is held so that, after closing, the test can check it was freed.
            var map = (Texture2D)Picture(500).Image;
            Assert.Contains("Made in ", GUI.Text);

            Input.Press(KeyCode.Y);
            // One frame is needed for the key press to take effect.
            Frames.Step();
            Assert.False(Centre.Open);
            Assert.DoesNotContain("Weather centre", GUI.Text);
            // UnityEngine.Object's == reports a destroyed object as null, so this passes once
            // closing has destroyed the texture, even though the reference is still held.
            Assert.True(map == null, "Closed frees the map's texture");
            Assert.Empty(Player.Errors);
        }

        // The radar where the model has rain and where it has none (a stormy 800 km square, wide
        // enough to hold both); H and L at the pressure's extremes.
        [Fact]
        public void AMapAgreesWithTheModelAtTwoPoints()
        {
            Player.BootForTests();
            Player.Scene("spacecentre", "often=1");
            World w = World.Of(Worlds.Kerbin);
            double ut = Planetarium.GetUniversalTime();
            WeatherMap Make(WeatherMap.Show layers, bool whole)
            {
                // Whole maps are 640 by 320 centred on the equator; local ones are 500 by 500
                // around the centre, where Half of 400000 gives the 800 km square.
                var made = new WeatherMap { W = w, Lat = whole ? 0 : Worlds.CentreLat, Lon = Worlds.CentreLon, Ut = ut, Now = ut, Half = whole ? 0 : 400000,
                    Whole = whole, Width = whole ? 640 : 500, Height = whole ? 320 : 500, Layers = layers, PlaceLat = Worlds.CentreLat, PlaceLon = Worlds.CentreLon };
                made.Make();
                return made;
            }
            WeatherMap map = Make(WeatherMap.Show.Radar, false);
            bool wet = false, dry = false;
            // Sampling every 24 px from 8 gives 21 points per row; the outer loop stops once both
            // a wet and a dry point have been checked.
            for (int y = 8; y < 500 && !(wet && dry); y += 24)
                for (int x = 8; x < 500; x += 24)
                {
                    if (Math.Abs(x - 250) <= 12 && Math.Abs(y - 250) <= 12) continue;      // the place's marker
                    // The +0.5 samples the centre of each pixel.
                    map.View.ToPlace(x + 0.5f, y + 0.5f, out double lat, out double lon);
                    var here = Model.Here(w, lat, lon, ut);
                    // Pixel rows run bottom-up, so screen row y is read from row Height-1-y; y=8
                    // on this 500-high map reads row 491.
                    Color32 p = map.Pixels[(map.Height - 1 - y) * map.Width + x];
                    int brightest = Math.Max(p.r, Math.Max(p.g, p.b));
                    // Rain between 0.01 and 0.05 is checked by neither rule, leaving room for the
                    // colour scale's edge.
                    if (!wet && here.Rain >= 0.05f) { wet = true; Assert.True(brightest >= 100, "rain " + here.Rain + " shows " + p); }
                    if (!dry && here.Rain <= 0.01f && here.Hail == 0) { dry = true; Assert.True(brightest <= 41, "no rain shows " + p); }
                }
            Assert.True(wet && dry, "a wet and a dry place on the map");

            map = Make(WeatherMap.Show.Pressure, true);
            // Only big labels, the H and L centres, are checked.
            var centres = map.Labels.Where(l => l.Big).ToList();
            Assert.NotEmpty(centres);
            foreach (var l in centres)
            {
                map.View.ToPlace(l.X, l.Y, out double lat, out double lon);
                float p = Synoptic.Pressure(w, lat, lon, ut);
                // Each centre is compared with four points 40 px away, left, right, up and down.
                foreach (var (dx, dy) in new[] { (40, 0), (-40, 0), (0, 40), (0, -40) })
                {
                    map.View.ToPlace(l.X + dx, l.Y + dy, out double alat, out double alon);
                    float q = Synoptic.Pressure(w, alat, alon, ut);
                    // An L must be lower than all four neighbours, an H higher.
                    Assert.True(l.Text == "L" ? p < q : p > q, l.Text + " at " + p + " hPa beside " + q);
                }
            }
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void ThePanelShowsTheWeatherHereTheCraftsWindTheLaunchAndTheCity()
        {
            Player.BootForTests();
            Player.Scene("flight");
            // The finally block closes the sheet again so later tests don't find it open.
            Player.Page.Sheet.Open = true;
            try
            {
                Until(() => GUI.Text.Contains("Launch weather at LaunchPad on Kerbin: ") && GUI.Text.Contains("Forecast, chance of no go:  now "),
                    "the launch verdict and forecast for the craft on the pad");
                string text = GUI.Text;
                Assert.Matches(@"\nWhere the craft is: [A-Z][^\n]*\.\n", text);
                Assert.Matches(@"\nWind at 10 m (calm|\d+\.\d m/s from the [a-z-]+), gusts of \d+\.\d m/s\.\n", text);
                Assert.Matches(@"\n(Cloud: [^\n]+|No cloud\.)  -?\d+ °C at the ground; can see \d", text);
                Assert.Matches(@"\nThe wind on the craft now, gusts and all: \d+\.\d m/s", text);
                Assert.Matches(@"\nLaunch weather at LaunchPad on Kerbin: (GO|NO GO \([a-z ]+\))\n(no go|go)\nWind at the pad: ", text);
                // The City box is the only text field drawn 200 px wide.
                Assert.Contains(GUI.Drawn, i => i.Kind == "TextField" && i.Position.width == 200);    // the City box
                Assert.Contains("\nCity\n", text);

                GUI.Click("Open the weather centre");
                Until(() => GUI.Text.Contains("Shut the weather centre"), "the centre open");
                Assert.True(Centre.Open);
                GUI.Click("Shut the weather centre");
                Until(() => !Centre.Open, "the centre shut");
            }
            finally { Player.Page.Sheet.Open = false; }
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void LaunchIsGoInClearAirAndNoGoInAStormWithTheFailingRule()
        {
            Player.BootForTests();
            // A fresh forecast and verdict, asked for once the held weather has eased in (a judgement
            // begun while the frames raced ahead may still come in first).
            void Judged()
            {
                // The time is taken before asking, so a forecast begun earlier, with an older
                // first Ut, is not accepted.
                double asked = Planetarium.GetUniversalTime();
                Launch.Again();
                Until(() => Launch.Forecast.Length > 0 && Launch.Forecast[0].Ut >= asked, "the launch forecast");
                Launch.Verdict was = Launch.Now;
                // A second request, waited on until Launch.Now differs from the one held, so a
                // verdict begun before the weather eased is not the one tested.
                Launch.Again();
                Until(() => Launch.Now != was, "the launch verdict");
            }
            // Said lists every rule and forecast entry for the failure messages.
            string Said() => string.Join("; ", Launch.Now.Rules.Select(r => r.Name + " " + r.Value + (r.Go ? "" : " (no go)")))
                + "; forecast " + string.Join(" ", Launch.Forecast.Select(f => f.Chance + "% " + f.Why));
            try
            {
                // Light winds aloft too: a strong jet's shear is no go under any sky.
                Player.Scene("spacecentre", "weather=1", "wind=0.25");
                // 100 frames let the held weather ease in before judging.
                Player.Run(100);
                Judged();
                // Clear air: eight rules, all go, and 19 forecast entries.
                Assert.True(Launch.Now.Go && Launch.Now.Rules.Count == 8 && Launch.Forecast.Length == 19, Said());
                Assert.True(Launch.Forecast.All(f => f.Go && f.Chance == 0) && Launch.NextGo() == 0, Said());

                // The weather is raised within the same scene, and the clear-air verdict above is
                // then replaced.
                Player.Set("weather", "6");
                Player.Run(100);
                Judged();
                // No go, named by the first rule that fails; the lightning rule among them.
                Assert.True(!Launch.Now.Go && Launch.Now.First == Launch.Now.Rules.FirstOrDefault(r => !r.Go).Name, Said());
                // ?? "" makes a missing value fail the match, where Regex.IsMatch would throw on
                // null.
                Assert.True(Regex.IsMatch(Launch.Now.Rules.FirstOrDefault(r => r.Name == "Lightning").Value ?? "", @"^within \d+ km in the last 30 minutes$"), Said());
                Assert.True(!Launch.Forecast[0].Go && Launch.Forecast[0].Chance > 0 && Launch.Forecast[0].Why.Length > 0, Said());
                Assert.Empty(Player.Errors);
            }
            finally { Model.Chosen = 0; Model.ChosenWeight = 0; Model.Forget(); }
        }

        // NATURAL_WEATHER_CLIMATE in a cfg and Kerbin's cloud climatology in PluginData, in a GameData of the test's own.
        [Fact]
        public void ClimatesComeFromConfigAndTheCloudClimatologyIsReadAndUsed()
        {
            Player.BootForTests();
            Player.Scene("spacecentre");
            Player.Run(1);
            World home = World.Of(Worlds.Kerbin), duna = World.Of(Worlds.Duna);
            Assert.Null(home.Clouds);                      // none shipped: the model runs without it
            // Without the climatology the status line still reports a wind.
            Assert.Matches(", wind ", Player.Status);
            Assert.Equal(0f, duna.Climate.Storms);

            // The original root is kept for the finally block.
            string was = KSPUtil.ApplicationRootPath, root = Player.TempRoot();
            // The config mixes a trailing comment, a non-number (Trade) and an unknown key
            // (Nonsense); only Storms and Wet should change, Trade stays at its built-in 4 and
            // Dusty at 1.
            File.WriteAllText(Path.Combine(root, "GameData", "duna.cfg"),
                "NATURAL_WEATHER_CLIMATE\n{\n  body = Duna\n  Storms = 0.5 // stormier\n  Wet = 0.3\n  Trade = fast\n  Nonsense = 2\n}\n");
            // NWKC, version 1, 3 rows, 4 columns, 2 times, 3 fields; cloudy in the two outer columns, clear at the pad.
            var file = new MemoryStream();
            var put = new BinaryWriter(file);
            // BinaryWriter writes the four tag characters as four bytes and each int as four
            // little-endian bytes, a 24-byte header.
            put.Write("NWKC".ToCharArray());
            foreach (int n in new[] { 1, 3, 4, 2, 3 }) put.Write(n);
            // 18 writes of four bytes give 72 bytes after the header, as many as 3×4×2×3.
            for (int i = 0; i < 3 * 2 * 3; i++) put.Write(new byte[] { 255, 0, 0, 255 });
            string clouds = Path.Combine(root, "GameData", "NaturalWeather", "PluginData", "kerbin-clouds.bin");
            // One byte short of the full file.
            File.WriteAllBytes(clouds, file.ToArray().Take((int)file.Length - 1).ToArray());
            Assert.Null(CloudClimate.Load(clouds));        // a file of the wrong size is refused
            File.WriteAllBytes(clouds, file.ToArray());
            try
            {
                // Fresh clears the read-once caches, so the next scene reads from the temporary
                // GameData.
                KSPUtil.ApplicationRootPath = root;
                Fresh(home);
                Player.Scene("spacecentre", "often=1");
                Player.Run(1);
                Assert.Equal(0.5f, duna.Climate.Storms);
                Assert.Equal(0.3f, duna.Climate.Wet);
                Assert.Equal(4f, duna.Climate.Trade);      // not a number: the built-in one stays
                Assert.Equal(1f, duna.Climate.Dusty);

                Assert.NotNull(home.Clouds);
                double ut = Planetarium.GetUniversalTime();
                Assert.Equal(0f, home.Clouds.At(CloudClimate.Total, Worlds.CentreLat, Worlds.CentreLon, ut));
                // Mean is compared to three decimal places.
                Assert.Equal(0.5f, home.Clouds.Mean, 3);
                float with = Model.Sample(home, Worlds.CentreLat, Worlds.CentreLon, ut).M;
                // Dropping the clouds on the same world at the same time and place isolates their
                // effect on the sample.
                home.Clouds = null;
                float without = Model.Sample(home, Worlds.CentreLat, Worlds.CentreLon, ut).M;
                Assert.True(with < without, "moisture " + with + " with the climatology, " + without + " without");
                Assert.Empty(Player.Errors);
            }
            finally
            {
                // Restoring the root and clearing the caches again, then rebuilding the climates
                // and forgetting the model state, leaves later tests with the shipped GameData.
                KSPUtil.ApplicationRootPath = was;
                Fresh(home);
                Climate.Given();
                World.ClimatesAgain();
                home.Clouds = null;
                Model.Forget();
            }
        }

        // A new game on this GameData: the game's database and the plug-in's read-once climates are read anew.
        static void Fresh(World home)
        {
            // The names must match the private fields exactly: on a rename GetField returns null,
            // and SetValue then throws NullReferenceException.
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(GameDatabase).GetField("instance", hidden).SetValue(null, null);
            typeof(Climate).GetField("given", hidden).SetValue(null, null);
            // Only home's flag is reset; other worlds keep their cloudsAsked.
            typeof(World).GetField("cloudsAsked", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(home, false);
        }
    }
}
