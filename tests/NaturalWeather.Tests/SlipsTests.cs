using System;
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
    // A hurricane's pressure, and recorded thunder kept over a scene change.
    public class SlipsTests
    {
        [Fact]
        public void HeldHurricaneIsLowestAtItsEye()
        {
            Player.BootForTests();
            Player.Scene("spacecentre", "weather=17");
            HeldWeatherTests.HeldIn(17);
            World w = World.Of(Worlds.Kerbin);
            double ut = Planetarium.GetUniversalTime();
            Cyclone eye = Violent.Cyclones(w, ut).Single();
            // Falling all the way in, from ten radii of the strongest wind to a tenth of one.
            float[] p = new[] { 10, 4, 2, 1, 0.5, 0.1 }.Select(k => Synoptic.Pressure(w, eye.Lat,
                eye.Lon + k * eye.Rmw / (w.Radius * Math.Cos(eye.Lat * Math.PI / 180)) * 180 / Math.PI, ut)).ToArray();
            for (int i = 1; i < p.Length; i++) Assert.True(p[i] < p[i - 1], string.Join(", ", p));

            Match row = Regex.Match(HeldWeatherTests.StormList(), @"Hurricane, category \d\n[^\n]+\n\d+ m/s \(\d+ kt\), (\d+) hPa");
            Assert.True(row.Success);
            float centre = float.Parse(row.Groups[1].Value);
            Assert.True(centre < p[0] - 40, centre + " hPa at the eye, " + p[0] + " round it");
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void RecordedThunderStillPlaysAfterASceneChange()
        {
            Player.BootForTests();
            // A recording in the mod's folder, near and far; the recordings are listed once a game, so
            // they are listed afresh, as at a start with them installed (and again at the end, without).
            string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "NaturalWeather", "Sounds");
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "thunder-near-test", "thunder-far-test" }) Wav(Path.Combine(dir, name + ".wav"));
            Relist();
            try
            {
                Player.Scene("flight", "weather=15");
                HeldWeatherTests.HeldIn(15);
                AudioClip played = Thunder();
                Assert.StartsWith("thunder-", played.name);

                Player.Scene("spacecentre", "weather=15");
                Assert.True(played != null, "the recording was destroyed with the scene");
                Assert.StartsWith("thunder-", Thunder().name);
                Assert.Empty(Player.Errors);
            }
            finally
            {
                Directory.Delete(dir, true);
                Relist();
            }
        }

        // The clip of the first thunder voiced from now on, waiting for a flash near enough to hear.
        static AudioClip Thunder()
        {
            Func<AudioSource[]> voices = () => UnityEngine.Object.FindObjectsOfType<AudioSource>()
                .Where(a => a.name == "NaturalWeather thunder" && a.clip != null).ToArray();
            int had = voices().Sum(a => a.Plays);
            for (int i = 0; i < 120 && voices().Sum(a => a.Plays) == had; i++) Player.Run(1);
            AudioSource voice = voices().OrderByDescending(a => a.Plays).FirstOrDefault();
            Assert.True(voice != null && voices().Sum(a => a.Plays) > had, "no thunder");
            return voice.clip;
        }

        static void Relist()
        {
            const BindingFlags at = BindingFlags.NonPublic | BindingFlags.Static;
            Type r = typeof(Recordings);
            r.GetField("asked", at).SetValue(null, false);
            ((System.Collections.IList)r.GetField("names", at).GetValue(null)).Clear();
            ((System.Collections.IDictionary)r.GetField("found", at).GetValue(null)).Clear();
        }

        // Half a second of a low rumble: mono, 16-bit PCM at 22050 a second.
        static void Wav(string path)
        {
            const int rate = 22050, n = rate / 2;
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray()); w.Write(36 + 2 * n); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(2 * rate); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(2 * n);
            for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 60 / rate)));
        }
    }
}
