using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NaturalWeather.Example;
using UnityEngine;
using Xunit;

namespace NaturalWeather.Tests
{
    // What is seen and heard in flight: rain and snow with their sounds, the rainbow,
    // lightning and thunder, Doppler and booms, smoke in the wind, dust devils and heaps.
    public class SightSoundTests
    {
        // A flight in a kind of weather held everywhere (the harness holds it at once for tests).
        static void Fly(int weather, params string[] args)
        {
            Player.BootForTests();
            Player.Out = null;
            Player.Scene("flight", args.Concat(new[] { "weather=" + weather }).ToArray());
        }

        // A longitude on a world where its sun stands `hour` degrees past noon (negative: morning).
        static string Lon(CelestialBody body, double hour) =>
            "lon=" + (body.GetLongitude(Worlds.Sun.position) + hour).ToString(CultureInfo.InvariantCulture);

        internal static T Named<T>(string name) where T : Component =>
            Frames.Objects.LastOrDefault(g => g != null && g.name == name)?.GetComponent<T>();

        internal static Vector3 Up => (Vector3)(Player.Craft.CoMD - Player.Craft.mainBody.position).normalized;

        [Fact]
        public void RainAndSnowFallWithTheWeatherAndTheirSoundsHushInPause()
        {
            Fly(1);
            Player.Run(1);
            Assert.Equal(0f, Named<ParticleSystem>("drops").emission.rateOverTime.constant);
            Assert.Equal("", Rain.Report);

            Fly(5);
            Player.Run(2);
            var drops = Named<ParticleSystem>("drops");
            Assert.True(drops.emission.rateOverTime.constant > 100f && drops.particleCount > 100);
            var v = drops.velocityOverLifetime;
            Assert.InRange(-Vector3.Dot(new Vector3(v.x.constant, v.y.constant, v.z.constant), Up), 4.5f, 8.5f);
            Assert.True(drops.collision.enabled);   // splashes while slow
            Assert.Equal("Raining here, in the light of 1 lamp.", Rain.Report);
            var hiss = Named<AudioSource>("NaturalWeather rain sound");
            Assert.True(hiss.isPlaying && hiss.volume > 0.05f && hiss.clip.name == "rain");
            Input.Press(KeyCode.Escape);   // the game's pause
            Frames.Step();
            Assert.True(hiss.Paused);
            Input.Press(KeyCode.Escape);
            Frames.Step();
            Assert.True(hiss.isPlaying);
            Player.Set("splashes", "false");
            Frames.Step();
            Assert.False(drops.collision.enabled);

            Fly(8);
            Player.Run(2);
            Assert.True(Named<ParticleSystem>("flakes").emission.rateOverTime.constant > 100f);
            Assert.Equal("Snowing here, in the light of 1 lamp.", Rain.Report);
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void RainbowStandsOppositeALowSun()
        {
            Player.BootForTests();   // the worlds, for Lon
            Fly(5, "lat=0", Lon(Worlds.Kerbin, -70));
            Player.Run(1.5);
            var bow = Named<MeshRenderer>("NaturalWeather rainbow");
            Assert.True(bow.gameObject.activeSelf);
            Vector3 cam = FlightCamera.fetch.mainCamera.transform.position, toSun = (Vector3)(Worlds.Sun.position - (Vector3d)cam).normalized;
            Assert.True(Vector3.Dot((bow.transform.position - cam).normalized, toSun) < -0.999f);
            Assert.Equal(2400f, (bow.transform.position - cam).magnitude, 0);
            Assert.True(bow.sharedMaterial.GetColor("_TintColor").r > 0.01f);
            Player.Set("rainbows", "false");
            Frames.Step();
            Assert.False(bow.gameObject.activeSelf);
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void StormFlashesAndAStrikeGetsABoltALampAndThunder()
        {
            Fly(6);
            // The published flashes (the last 64 kept: emptied first, as earlier storms may have filled it);
            // one comes within a minute of game time from the thunder cells about.
            Keystone.Weather.Flashes.Clear();
            for (int i = 0; i < 300 && Keystone.Weather.Flashes.Count == 0; i++) Player.Run(0.2);
            Assert.NotEmpty(Keystone.Weather.Flashes);
            Assert.Matches(@"^\d+ flash(es)? in the last minute", Lightning.Report);

            // The storm's thunder is made on workers as the strike's is: clear sky from here, so the
            // strike's is not queued behind a storm's worth of it on a machine with few cores.
            HeldWeatherTests.Hold(1);
            Vessel craft = Player.Craft;
            craft.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            double hottest = craft.parts.Max(p => p.skinTemperature);
            FlightCamera.fetch.distance = 6000f;
            Player.Run(0.1);
            Assert.StartsWith("Weather Test struck", WeatherDriver.Instance.GetComponent<Lightning>().StrikeNow());
            float struck = Time.unscaledTime;
            Frames.Step();
            Assert.True(Named<MeshFilter>("NaturalWeather bolt").sharedMesh.vertexCount > 0);
            Assert.True(Named<Light>("NaturalWeather stroke").enabled);
            Assert.Equal("Struck by lightning!", ScreenMessages.Posted.Last().message);
            Assert.True(craft.parts.Max(p => p.skinTemperature) > hottest + 100);
            Assert.False(craft.ActionGroups[KSPActionGroup.SAS]);
            // The thunder, made from the bolt on a worker (frames kept to real time meanwhile), is set
            // to arrive at the speed of sound from about 6 km away (17 s: time enough for a busy worker).
            // Each voice as it is given a play (a voice already played may be given another).
            float Far(AudioSource a) => (Time.unscaledTime + a.LastDelay - struck) * 343f;
            AudioSource[] Voices() => Frames.Objects.Where(g => g != null && g.name == "NaturalWeather thunder")
                .Select(g => g.GetComponent<AudioSource>()).Where(a => a.clip != null && a.clip.name == "thunder").ToArray();
            var plays = Voices().ToDictionary(a => a, a => a.Plays);
            var played = new List<float>();
            for (int i = 0; i < 1000 && !played.Any(d => d > 5000f && d < 6600f); i++)
            {
                System.Threading.Thread.Sleep(20);
                Frames.Step();
                foreach (AudioSource a in Voices().Where(a => a.Plays > (plays.TryGetValue(a, out int n) ? n : 0)))
                {
                    played.Add(Far(a));
                    plays[a] = a.Plays;
                }
            }
            Assert.True(played.Any(d => d > 5000f && d < 6600f), "thunder from " + string.Join(", ", played) + " m");
            Player.Run(2);
            Assert.True(craft.ActionGroups[KSPActionGroup.SAS]);

            // Other mods are told the light as the even light of mode 4 gives it; two strikes
            // a few frames apart are drawn in one frame, each at its own brightness.
            Assert.Equal(0.5f, Keystone.Weather.FlashLightRound);
            Lightning lightning = WeatherDriver.Instance.GetComponent<Lightning>();
            lightning.StrikeNow();
            Frames.Step(); Frames.Step();
            lightning.StrikeNow();
            Frames.Step();
            Color[] tints = Frames.Objects.Where(g => g != null && g.name == "NaturalWeather bolt" && g.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0)
                .Select(g => g.GetComponent<MeshRenderer>().sharedMaterials[1].GetColor("_TintColor")).ToArray();
            // A ground flash the storm had set going before it was cleared may be drawn beside them.
            Assert.True(tints.Distinct().Count() >= 2, tints.Length + " bolts, one tint");
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void PassingCraftShiftsInPitchAndBoomsUnlessTheCameraRidesWithIt()
        {
            Fly(1, "pass=600");
            AudioSource engine = Engine(FlightGlobals.Vessels.Last(v => v.vesselName == "Passer"));
            Player.Run(1);
            Assert.True(engine.pitch > 1.5f);   // closing: higher
            Player.Run(2.5);
            Assert.True(engine.pitch < 0.7f);   // going away: lower
            Assert.Equal(1, Named<AudioSource>("Natural Weather boom").Plays);

            Fly(1, "alt=370", "speed=600");
            FlightCamera.fetch.camHdg = Mathf.PI / 2;    // ahead of it, going with it, then behind
            engine = Engine(Player.Craft);
            Player.Run(1);
            FlightCamera.fetch.camHdg = -Mathf.PI / 2;
            Player.Run(2);
            Assert.Equal(1f, engine.pitch, 2);
            Assert.Null(Named<AudioSource>("Natural Weather boom"));
            Assert.Empty(Player.Errors);
        }

        // The engine's sound, as the harness gives each craft.
        static AudioSource Engine(Vessel v) => v.parts[1].GetComponent<AudioSource>();

        // A place in the afternoon where the weather has a deck of fair-weather heaps now.
        static string[] Heaped()
        {
            double ut = Planetarium.GetUniversalTime(), sun = Worlds.Kerbin.GetLongitude(Worlds.Sun.position);
            for (double lat = -20; lat <= 20; lat += 5)
                for (double lon = sun + 10; lon <= sun + 60; lon += 5)
                {
                    Keystone.CloudLayer deck = CloudSource.At(Worlds.Kerbin, lat, lon, ut).Low;
                    if (deck.Kind == Keystone.CloudKind.Cumulus && deck.Cover > 0.3f)
                        return new[] { "lat=" + lat, "lon=" + lon.ToString(CultureInfo.InvariantCulture) };
                }
            return new string[0];
        }

        [Fact]
        public void SmokeTakesTheWindAndDampDevilsAndHeapsAreHandedOver()
        {
            Fly(5);
            Player.Run(0.5);
            double ut = Planetarium.GetUniversalTime();
            var breeze = VolumetricExplosions.Sources.Wind(Player.Craft.CoMD, ut);
            Assert.True(breeze.wind.magnitude > 1 && System.Math.Abs(Vector3d.Dot(breeze.wind, (Vector3d)Up)) < 0.01);
            Assert.True(VolumetricExplosions.Sources.Damp(Player.Craft.CoMD, ut) >= 0.9f);
            Player.Set("smoke", "false");
            Frames.Step();
            Assert.True(VolumetricExplosions.Sources.Wind == null && VolumetricExplosions.Sources.Damp == null);

            // The first columns on a world made before it has seen its sun wear off in two 2 s steps.
            Fly(1, "body=Duna", "lat=0", Lon(Worlds.Duna, 22));
            Player.Run(4.5);
            Assert.Matches(@"^\d dust devils? near you", Devils.Report);
            Assert.Contains(VolumetricExplosions.Sources.Burned, e => e.kind == (int)VolumetricExplosions.ExhaustKind.Streamer);

            Fly(2, "cloudheaps=true");   // fair weather held, to find where its heaps stand
            string[] at = Heaped();
            Fly(2, at.Concat(new[] { "cloudheaps=true" }).ToArray());
            Player.Run(1);
            Assert.Matches(@"^\d heaps? near you", Heaps.Report);
            Assert.Contains(VolumetricExplosions.Sources.Burned, e => e.kind == (int)VolumetricExplosions.ExhaustKind.Thermal);

            // The heaps stand where they stood when the camera is 200 m further north.
            var stood = Heaps.Now.ToDictionary(h => h.key, h => (h.lat, h.lon));
            double north = double.Parse(at[0].Substring(4), CultureInfo.InvariantCulture) + 0.02;
            Fly(2, "lat=" + north.ToString(CultureInfo.InvariantCulture), at[1], "cloudheaps=true");
            Player.Run(1);
            Assert.Contains(Heaps.Now, h => stood.ContainsKey(h.key));
            foreach (var h in Heaps.Now.Where(h => stood.ContainsKey(h.key))) Assert.Equal(stood[h.key], (h.lat, h.lon));
            Assert.Empty(Player.Errors);
        }
    }
}
