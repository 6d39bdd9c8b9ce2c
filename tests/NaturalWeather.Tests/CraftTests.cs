using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NaturalWeather.Example;
using UnityEngine;
using Xunit;

namespace NaturalWeather.Tests
{
    // The jobs on a craft in flight: the wind on it, the weather for other mods, ice on it
    // and hail breaking its panels.
    public class CraftTests
    {
        // The wind at a part when the physics step ran: the game's clock moves on after it, in the frame's
        // Update (the wind's columns are taken every 2 s, so a frame may cross into the next one).
        static Vector3 Wind(Part p) => (Vector3)Keystone.Weather.Wind(p.vessel.mainBody, (Vector3d)p.transform.position,
            Planetarium.GetUniversalTime() - TimeWarp.deltaTime);

        [Fact]
        public void WindMovesCraftThroughThePatchedAerodynamics()
        {
            Player.BootForTests();
            // Without gusts: the wind on the craft is sampled round its middle and spread over its parts
            // by its gradient, which follows a smooth wind but not gusts a few metres across.
            Player.Scene("flight", "alt=2000", "speed=100", "weather=9", "gusts=0");
            Craft();
        }

        static void Craft()
        {
            Player.Run(0.5);
            Assert.Matches(@"drag sums changed in 1 place\(s\), wings in 1, control surfaces in 1\.", Aero.Report);
            Vessel v = Player.Craft;
            Part pod = v.rootPart;
            var wing = v.parts.Select(p => p.FindModuleImplementing<ModuleLiftingSurface>()).First(m => m != null && !(m is ModuleControlSurface));
            var elevon = v.parts.Select(p => p.FindModuleImplementing<ModuleControlSurface>()).First(m => m != null);
            Assert.True(Wind(pod).magnitude > 1f, "wind " + Wind(pod));
            // What the game works its drag and lift from: the velocity through the air, less the wind at the part.
            foreach (var (part, air) in new[] { (pod, pod.dragVector), (wing.part, wing.airVelocity), (elevon.part, elevon.airVelocity) })
                Assert.True((air - (part.rb.velocity - Wind(part))).magnitude < 0.05f, part.name + ": " + air + " vs " + (part.rb.velocity - Wind(part)));

            Player.Set("push", "false");
            Frames.Step();
            Assert.Equal(pod.rb.velocity, pod.dragVector);
            Assert.Equal(wing.part.rb.velocity, wing.airVelocity);

            // Standing on the pad: only while Tip is on.
            Player.Scene("flight", "weather=9");
            Player.Run(0.2);
            pod = Player.Craft.rootPart;
            Assert.True(Player.Craft.Landed);
            Assert.True(pod.dragVector.magnitude > 0.5f, "on the pad " + pod.dragVector);
            Player.Set("tip", "false");
            Frames.Step();
            Assert.Equal(Vector3.zero, pod.dragVector);
            Assert.Empty(Player.Errors);
        }

        sealed class OtherSky : Keystone.IWeather
        {
            public string Name => "another mod";
            public Keystone.WeatherHere At(CelestialBody body, double latitude, double longitude, double ut) => default;
            public Vector3d Wind(CelestialBody body, Vector3d world, double ut) => Vector3d.zero;
            public float Cloud(CelestialBody body, double latitude, double longitude, double altitude, double ut) => 0f;
            public int Cells(CelestialBody body, double latitude, double longitude, double radius, double ut, List<Keystone.WeatherCell> into) => 0;
            public Keystone.WeatherShade Shade(CelestialBody body, Vector3d world, Vector3d toSun, double ut) => default;
        }

        [Fact]
        public void OtherModsReadTheWeatherWhileItIsOn()
        {
            Player.BootForTests();
            Player.Scene("flight", "alt=1000", "speed=50", "weather=9", "gusts=0");   // as above
            Others();
        }

        static void Others()
        {
            Player.Run(0.6);
            Vessel v = Player.Craft;
            CelestialBody b = v.mainBody;
            double ut = Planetarium.GetUniversalTime();
            Assert.Equal("Natural Weather", Keystone.Weather.Provider.Name);
            Assert.True(Keystone.Weather.At(b, v.latitude, v.longitude, ut).Wind.magnitude > 1);
            Assert.True((Wind(v.rootPart) - (Vector3)Bridge.Wind(v)).magnitude < 0.5f, Wind(v.rootPart) + " vs " + Bridge.Wind(v));
            Assert.StartsWith(Player.Status, Bridge.Brief());
            var report = Bridge.Report(v);
            Assert.Equal("the craft, Kerbin", report["where"]);
            Assert.True((bool)report["wind_moves_craft"]);
            foreach (string key in "sky temperature_c clouds wind_10m wind_at_craft wind_on_craft_now airspeed_ms wind_aloft".Split(' '))
                Assert.True(report.ContainsKey(key), "no " + key);
            // The light toward the sun as it stands, its distance and all, is the light toward its way
            // (1 km up where the sun is high).
            Vector3d at = b.position + (Worlds.Sun.position - b.position).normalized * (b.Radius + 1000), toSun = Worlds.Sun.position - at;
            Provider.Axes(b, at, out Vector3d east, out Vector3d north, out Vector3d up);
            Vector3d way = toSun.normalized;
            Keystone.WeatherShade shade = Keystone.Weather.Shade(b, at, toSun, ut), meant = Provider.ShadeAt(World.Of(b),
                b.GetLatitude(at, false), b.GetLongitude(at, false), b.GetAltitude(at),
                (float)Vector3d.Dot(way, east), (float)Vector3d.Dot(way, north), (float)Vector3d.Dot(way, up), ut);
            Assert.Equal((meant.Sun, meant.Sky, meant.Grey), (shade.Sun, shade.Sky, shade.Grey));
            Provider.Last = Keystone.WeatherShade.Clear;   // as no one had asked: the rainbow reads the last shade

            Player.Set("on", "false");
            Frames.Step();
            Assert.Null(Keystone.Weather.Provider);
            Keystone.WeatherHere clear = Keystone.Weather.At(b, v.latitude, v.longitude, ut);
            Assert.Equal(Keystone.Weather.Clear(b).Temperature, clear.Temperature);
            Assert.Equal(0f, clear.Cover);
            Assert.Equal(Vector3.zero, Wind(v.rootPart));
            Assert.Null(Bridge.Brief());
            Assert.Equal(Vector3d.zero, Bridge.Wind(v));
            Assert.Equal(false, Bridge.Report(v)["on"]);

            // Another mod's provider is never replaced nor removed.
            var other = new OtherSky();
            Keystone.Weather.Provider = other;
            try
            {
                Player.Set("on", "true");
                Assert.Same(other, Keystone.Weather.Provider);
                Player.Set("on", "false");
                Assert.Same(other, Keystone.Weather.Provider);
            }
            finally { Keystone.Weather.Provider = null; }
            Player.Set("on", "true");
            Assert.Equal("Natural Weather", Keystone.Weather.Provider.Name);
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void IceBuildsOnCraftInFreezingRain()
        {
            Player.BootForTests();
            Player.Scene("flight", "alt=250", "speed=60", "weather=11");
            ScreenMessages.Posted.Clear();
            for (int i = 0; i < 1500 && Icing.Now < 0.5f; i++) Frames.Step();
            Assert.True(Icing.Now >= 0.5f && Icing.Building, Icing.Report);
            Assert.Matches(@"^Ice on the craft: 0\.\d mm \(light\), building [\d.]+ mm a minute in [a-z ]+\.$", Icing.Report);
            Assert.Contains(ScreenMessages.Posted, m => m.message.StartsWith("Ice is forming on the craft ("));
            // Its weight and drag on the pod: what is put on it besides the game's own drag. The drag
            // is along the air's way, which a gust may tilt; the weight is what pulls down across it.
            Part pod = Player.Craft.rootPart;
            Vector3d Extra() => pod.Force + (Vector3d)(pod.dragVectorDir * pod.dragScalar);
            Vector3d air = (Vector3d)pod.dragVectorDir;
            Assert.True(Vector3d.Dot(Extra(), -air) > 0.01, "drag " + Extra());
            Assert.True(Vector3d.Dot(Extra() - air * Vector3d.Dot(Extra(), air), -(Vector3d)Player.Craft.upAxis) > 0.001, "weight " + Extra());

            Player.Set("icing", "false");
            Frames.Step();
            Assert.Equal(0f, Icing.Now);
            Assert.True(Extra().magnitude < 1e-6, "still " + Extra());
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void LargeHailBreaksExtendedPanels()
        {
            Player.BootForTests();
            // Ice pellets in a wind stronger than their fall keep most of the drift they start with.
            Player.Scene("flight", "weather=12", "wind=2");
            Player.Run(2);
            var pellets = SightSoundTests.Named<ParticleSystem>("pellets");
            var all = new ParticleSystem.Particle[pellets.particleCount];
            Vector3 up = SightSoundTests.Up;
            float[] drift = all.Take(pellets.GetParticles(all)).Select(p => (p.velocity - up * Vector3.Dot(p.velocity, up)).magnitude).ToArray();
            Assert.True(drift.Max() > 12f && drift.Average() > 0.5f * drift.Max(), drift.Average() + " of " + drift.Max() + " m/s");

            Player.Scene("flight", "weather=13");
            // Where the hailstorm's stones are 20 mm or more now: the hail core of a storm cell within
            // 200 km of the pad, the strongest first.
            World w = World.Of(Player.Craft.mainBody);
            double ut = Planetarium.GetUniversalTime(), lat = 0, lon = 0;
            var cells = new List<Keystone.WeatherCell>();
            Model.Cells(w, Player.Craft.latitude, Player.Craft.longitude, 200e3, ut, cells);
            bool found = false;
            foreach (var c in cells.Where(c => c.Thunder).OrderByDescending(c => c.Strength))
                for (int k = 0; k < 16 && !found; k++)
                {
                    lat = c.Latitude + 0.3 * c.Radius * Math.Cos(k * Math.PI / 8) / w.Radius * 180 / Math.PI;
                    lon = c.Longitude + 0.3 * c.Radius * Math.Sin(k * Math.PI / 8) / w.Radius * 180 / Math.PI / Math.Cos(c.Latitude * Math.PI / 180);
                    var h = Model.Here(w, lat, lon, ut);
                    found = h.HailSize >= 20 && h.Hail * Math.Min(1, (h.HailSize - 18) / 22) > 0.5;
                }
            Assert.True(found, "no large hail near");

            string F(double x) => x.ToString("R", CultureInfo.InvariantCulture);
            Player.Scene("flight", "lat=" + F(lat), "lon=" + F(lon), "weather=13", "hailbreaks=false");
            var panel = Player.Craft.parts.Select(p => p.FindModuleImplementing<ModuleDeployablePart>()).First(m => m != null);
            UnityEngine.Random.InitState(11);
            ScreenMessages.Posted.Clear();
            Player.Run(4);
            Assert.Matches(@"^Hail here, stones of ([2-9]\d) mm\.$", Hail.Report);
            Assert.Equal(ModuleDeployablePart.DeployState.EXTENDED, panel.deployState);

            Player.Set("hailbreaks", "true");
            for (int i = 0; i < 1500 && panel.deployState != ModuleDeployablePart.DeployState.BROKEN; i++) Frames.Step();
            Assert.Equal(ModuleDeployablePart.DeployState.BROKEN, panel.deployState);
            Assert.Contains(ScreenMessages.Posted, m => m.message == "Hail has broken Solar Panel.");
            Assert.Empty(Player.Errors);
        }
    }
}
