using System;
using System.Linq;
using System.Reflection;
using NaturalWeather.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace NaturalWeather.Tests
{
    // In flight: wet ground and standing water, drops on the glass, thrown water, lying
    // snow and drifting snow, with their passes on the scene camera.
    public class GroundTests
    {
        // A flight in a kind of weather held everywhere, as if eased in long ago (held from the scene's
        // first frame, where the ground's wetness is worked out from the last twenty minutes' rain).
        static void Fly(int weather, params string[] args)
        {
            Player.BootForTests();
            Player.Out = null;
            Player.Scene("flight", args.Append("weather=" + weather).ToArray());
        }

        static Camera Cam => FlightCamera.fetch.mainCamera;
        static CommandBuffer Buffer(CameraEvent at, string name) => Cam.GetCommandBuffers(at).SingleOrDefault(b => b.name == name);
        static string[] Passes => Cam.GetCommandBuffers(CameraEvent.AfterForwardOpaque)
            .Concat(Cam.GetCommandBuffers(CameraEvent.AfterForwardAlpha)).Select(b => b.name).ToArray();
        static T Own<T>(string field) => (T)typeof(Wet).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(WeatherDriver.Instance.GetComponent<Wet>());

        [Fact]
        public void RainWetsTheGroundAndStandsWaterThenItDries()
        {
            Fly(1);
            Player.Run(1);
            Assert.True(Wet.Ground == 0f && Wet.Puddles == 0f, Wet.Report);
            HeldWeatherTests.Hold(5);
            Player.Run(5);
            Assert.True(Wet.Ground > 0.1f && Wet.Puddles > 0.01f, Wet.Report);
            CommandBuffer onGround = Buffer(CameraEvent.AfterForwardOpaque, "Natural Weather: rain on the ground");
            Assert.NotNull(Buffer(CameraEvent.AfterForwardAlpha, "Natural Weather: rain on the glass"));
            var drawn = (Material)onGround.Of("DrawMesh").Single().Args[2];
            Vector4 wet = drawn.GetVector("_WetGround");
            Assert.True(wet.x == Wet.GroundShown && wet.y == Wet.PuddlesShown, "drawn " + wet);

            // Wet ground off: its pass draws nothing; with the drops off too, both passes come off.
            Player.Set("wetground", "false");
            Player.Run(0.1);
            Assert.Empty(onGround.Commands);
            Assert.Equal(0f, drawn.GetVector("_WetGround").x);
            Player.Set("drops", "false");
            Player.Run(0.1);
            Assert.DoesNotContain(Passes, n => n.StartsWith("Natural Weather: rain"));

            // Fair weather: the ground dries (a warped quarter of an hour).
            Player.Set("wetground", "true");
            float ground = Wet.Ground, puddles = Wet.Puddles;
            HeldWeatherTests.Hold(1);
            TimeWarp.SetRate(Array.IndexOf(TimeWarp.fetch.warpRates, 1000f), true);
            Player.Run(900);
            Assert.True(Wet.Ground < 0.5f * ground && Wet.Puddles < 0.5f * puddles, Wet.Report);
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void DropsGatherOnTheGlassInRainAndGoWithTheToggle()
        {
            Fly(5);
            var drops = Own<Drops>("drops");
            // The camera downwind of the craft, looking into the rain.
            Vector3d at = Player.Craft.CoMD, wind = Keystone.Weather.Wind(Worlds.Kerbin, at, Planetarium.GetUniversalTime());
            Provider.Axes(Worlds.Kerbin, at, out Vector3d east, out Vector3d north, out _);
            FlightCamera.fetch.distance = 8; FlightCamera.fetch.camPitch = 0f;
            FlightCamera.fetch.camHdg = (float)Math.Atan2(Vector3d.Dot(wind, east), Vector3d.Dot(wind, north));
            Player.Run(2);
            int count = drops.Count; float covered = drops.Covered;
            Player.Run(1);
            Assert.True(count > 0 && covered > 0f && (drops.Count != count || drops.Covered != covered),
                count + " drops covering " + covered + ", then " + drops.Count + " covering " + drops.Covered);
            CommandBuffer glass = Buffer(CameraEvent.AfterForwardAlpha, "Natural Weather: rain on the glass");
            Assert.Contains(glass.Of("DrawMesh"), c => ((Material)c.Args[2]).name == "Natural Weather: drops on the glass");

            Player.Set("drops", "false");
            Player.Run(0.5);
            Assert.True(drops.Count == 0 && Wet.Glass == 0f, Wet.Report);
            Assert.Empty(glass.Of("DrawMesh"));
            Assert.Empty(Player.Errors);
        }

        // Water thrown up by wheels on wet ground, by a hull cutting the sea and by a craft striking
        // the sea meets the glass of a camera close behind.
        [Fact]
        public void ThrownWaterLandsOnTheGlass()
        {
            Player.BootForTests();
            double sea = -74;
            while (Worlds.Kerbin.TerrainAltitude(Worlds.CentreLat, sea, true) > -30) sea += 0.05;
            string at = "lon=" + sea.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Thrown Fling(int weather, params string[] args)
            {
                Fly(weather, args);
                FlightCamera.fetch.distance = 5; FlightCamera.fetch.camPitch = 0.1f; FlightCamera.fetch.camHdg = -Mathf.PI / 2;
                return Own<Thrown>("thrown");
            }
            float Meets(Thrown thrown, double seconds)
            {
                float most = 0f;
                for (double end = Player.Seconds + seconds; Player.Seconds < end; ) { Player.Run(0.02); most = Mathf.Max(most, thrown.Meeting); }
                return most;
            }

            Thrown wheels = Fling(5, "speed=12", "heading=90");
            Player.Craft.AddPart("roverWheel", "Wheel", new Vector3(0, -2.5f, 1f), 0.1f).AddModule<ModuleWheelBase>().radius = 0.4f;
            float met = Meets(wheels, 2);
            Assert.True(wheels.Wheels == 1 && wheels.WheelsKgs > 0f && met > 0f, wheels.Says());

            Thrown hull = Fling(1, at, "alt=1.5", "speed=12", "heading=90");
            met = Meets(hull, 2);
            Assert.True(hull.Hulls > 0 && hull.HullKgs > 0f && met > 0f, hull.Says());

            Thrown crown = Fling(1, at, "alt=8");
            Player.Craft.srf_velocity = -(Vector3d)Player.Craft.upAxis * 15;
            met = Meets(crown, 2);
            Assert.True(crown.LastBlow.StartsWith("crater") && met > 0f, crown.Says());
            Assert.Empty(Player.Errors);
        }

        // Snow held below freezing: what lies deepens over warped hours and is drawn over the
        // picture; a strong wind lifts it in tufts along the ground; Lying snow off takes it away.
        [Fact]
        public void SnowLiesDeeperOverHoursAndDriftsInTheWind()
        {
            Fly(8, "wind=2.5");
            Player.Run(1);
            float laid = Snow.DeepHere;
            TimeWarp.SetRate(Array.IndexOf(TimeWarp.fetch.warpRates, 10000f), true);
            Player.Run(3 * 3600);
            Assert.True(Snow.DeepHere > laid && laid > 0f && Snow.TemperatureHere < 273.15f, laid + " cm, then " + Snow.Report);
            CommandBuffer lying = Buffer(CameraEvent.AfterForwardOpaque, "Natural Weather: lying snow");
            Assert.Single(lying.Of("DrawMesh"));

            TimeWarp.SetRate(0, true);
            Player.Run(2);
            var tufts = Frames.Objects.Last(g => g != null && g.name == "NaturalWeather drifting snow").GetComponent<ParticleSystem>();
            Assert.True(tufts.particleCount > 0 && Drift.Report.StartsWith("drifting"), Drift.Report);

            Player.Set("snowground", "false");
            Player.Run(0.1);
            Assert.Null(Buffer(CameraEvent.AfterForwardOpaque, "Natural Weather: lying snow"));
            Assert.Equal("no lying snow here", Snow.Report);
            Assert.Empty(Player.Errors);
        }
    }
}