/*
 * Checks how the plug-in joins other mods by running the example program in a separate dotnet
 * process, one per case, with arguments naming the mod to imitate and the weather, place and
 * duration. Each run gets a fresh temporary game root and must exit with code 0. The asserts read
 * the report lines it prints, using Number for the numeric values. The last test runs in-process
 * with no such mods and checks that nothing is taken from them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using NaturalWeather.Example;
using Xunit;

namespace NaturalWeather.Tests
{
    // The other mods the plug-in finds by name. The plug-in looks for them once a game, as the
    // game loads every mod before its first scene, so each joint runs in a game of its own: the example,
    // in a process of its own, with the mod's argument; its last lines say what the plug-in made of it.
    public class OtherModsTests
    {
        internal static string Example(params string[] args)
        {
            // Both streams are redirected so that the output can be returned and the errors shown
            // on failure.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("exec");
            // The assembly that holds Player is run with dotnet exec, followed by the test's own
            // arguments.
            start.ArgumentList.Add(typeof(Player).Assembly.Location);
            foreach (string a in args) start.ArgumentList.Add(a);
            // Every run gets its own temporary root, so nothing carries over from one game to the
            // next.
            start.Environment["GAME_ROOT"] = Player.TempRoot();
            using (Process p = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end;
                // reading one stream after the other could let the child fill the unread pipe and
                // block.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // On failure the message holds both the output and the errors.
                Assert.True(p.ExitCode == 0, output + error.Result);
                return output;
            }
        }

        /// <summary>
        /// Parses the first group with the invariant culture, so "0.75" reads the same under any
        /// locale; a pattern that doesn't match yields "" and float.Parse throws.
        /// </summary>
        static float Number(string output, string pattern) =>
            float.Parse(Regex.Match(output, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void FarTakesTheWeathersWind()
        {
            string o = Example("with=FAR", "seconds=4", "alt=1500", "speed=120", "wind=3");
            Assert.Contains("Aero.FarReport:  FAR is installed: its aerodynamics take the weather's wind.", o);
            Assert.Contains("aerodynamics by FerramAerospaceResearch", o);
            // The wind at the root part must be above 0.5 m/s with wind=3.
            Assert.True(Number(o, @"FAR: the wind at the root part ([\d.]+) m/s") > 0.5f, o);
            Assert.Contains("taken off its air velocity: True; Icing leaves the drag to FAR: True", o);
            Assert.DoesNotContain("stands aside", o);
        }

        [Fact]
        public void AnotherModsWindMakesAeroStandAside()
        {
            string o = Example("with=Breeze", "seconds=4", "alt=1500", "speed=120");
            Assert.Contains("Aero.Report: Another mod puts its own wind into the game's aerodynamics (through ModularFlightIntegrator): this one stands aside", o);
            Assert.Contains("aerodynamics by example", o);
        }

        [Fact]
        public void NaturalLightDimsTheSunUnderCloudUnlessTheToggleIsOff()
        {
            // With weather=4, cloud must cut the sun below half of its full light; with
            // light=false it stays at 1.
            Assert.True(Number(Example("with=Light", "weather=4", "seconds=4"), @"the sun's light ([\d.]+) of its full") < 0.5f);
            Assert.Contains("Natural Light: the sun's light 1 of its full", Example("with=Light", "weather=4", "light=false", "seconds=4"));
        }

        [Fact]
        public void HisSkyTakesTheVolumetricCloudsAndQuietsTheirRain()
        {
            string o = Example("with=Atmosphere", "clouds=false", "seconds=4");
            Assert.Contains("HisSky.On True; the weather here has his clouds: low ", o);
            // The low cloud's amount must exceed 0.3.
            Assert.True(Number(o, @"his clouds: low \w+ ([\d.]+) from") > 0.3f, o);
            Assert.Contains("his rain: shows from coverage 2, 0 here", o);
            Assert.Contains("CloudsEve.Report: Stratowen's clouds drawn, in place of these; the rain", o);
        }

        [Fact]
        public void CloudsEveHidesTheOtherCloudsAndPutsThemBack()
        {
            // Both mods are loaded in one game, and it runs for 10 seconds so the clouds are
            // hidden and then put back.
            string o = Example("with=EVE,Atmosphere", "seconds=10");
            Assert.Contains("EVE: CloudsEve.Count 5; 2 of EVE's 3 renderers hidden, puffs hidden, shadow factor 0; 0 of his 2 cloud layers on", o);
            Assert.Contains("turned off: CloudsEve.Count 0; 0 of EVE's 3 renderers hidden, puffs shown, shadow factor 0.75; 2 of his 2 cloud layers on, his wet ground off, his renderer made afresh 1 time", o);
        }

        [Fact]
        public void WetTakesTheSeaFromNaturalOcean()
        {
            string o = Example("with=Ocean", "lat=-0.0972", "lon=-74.2", "seconds=3");
            float sea = Number(o, @"the sea (-?[\d.]+) m under"), above = Number(o, @"the camera (-?[\d.]+) m above the water"),
                height = Number(o, @"([\d.]+) m above sea level");
            Assert.NotEqual(0f, sea);
            // The camera's height above the water must equal its height above sea level minus the
            // sea; for example, height 12.00 and sea 2.50 need 9.50 within 0.02.
            Assert.Equal(height - sea, above, 0.02f);
        }

        [Fact]
        public void CloudAirTakesScatterersAir()
        {
            string o = Example("with=Scatterer", "seconds=1");
            Assert.Contains("CloudAir for Kerbin from its Scatterer_atmosphere node: Rayleigh 5.8E-6, 1.35E-5, 3.31E-5 per m, scale heights 8000 and 1200 m", o);
        }

        // Without them (this game has none): nothing handed over or hidden, the game's own air, a flat sea.
        [Fact]
        public void WithoutThemNothingIsTakenFromThem()
        {
            Player.BootForTests();
            Player.Scene("flight");
            Player.Run(2);
            CelestialBody kerbin = Worlds.Kerbin;
            Assert.Equal("", Aero.FarReport);
            Assert.False(HisSky.On);
            Assert.Equal(0, CloudsEve.Count);
            Assert.Equal("", CloudsEve.Report);
            Assert.False(CloudAir.Of(kerbin).Scatterers);
            // With a flat sea, a point 5 m up is 5 m above the water, to three decimals.
            Assert.Equal(5f, Wet.AboveWater(kerbin, kerbin.GetWorldSurfacePosition(-0.0972, -74.2, 5)), 3);
            Assert.Empty(Player.Errors);
        }
    }
}
