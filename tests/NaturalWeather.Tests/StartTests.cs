using System.Linq;
using System.Text.RegularExpressions;
using NaturalWeather.Example;
using UnityEngine;
using Xunit;

// The engine, the game and the plug-in are static: one booted game per process, tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NaturalWeather.Tests
{
    // The start: the loader loads the plug-in, runs the start-up, the main menu and the scenes.
    public class StartTests
    {
        [Fact]
        public void StartUpThenFlightAndSpaceCentreRunTheDriver()
        {
            Player.BootForTests();
            Assert.Equal(new[] { "0Harmony", "Keystone", "VolumetricExplosions", "NaturalWeather" },
                AssemblyLoader.loadedAssemblies.Select(a => a.name).Take(4));
            foreach (string key in ("on centrekey weather often pace wind gusts kerbin laythe duna eve jool others push tip strike "
                + "hailbreaks icing light smoke rain raincount streaks rainbright snowcount flakesize splashes rainbows drops glassgather "
                + "glasssize glassdry glassblow glassrun wetground wetlook puddles grounddries snowground lightning boltbright thunder "
                + "patter whoosh doppler booms fog dust devils usecity").Split(' '))
                Assert.True(Player.Page[key] != null, "no control " + key);

            Player.Scene("flight", "weather=5");
            Player.Run(5);
            var driver = WeatherDriver.Instance.gameObject;
            Assert.All(new[] { typeof(Rain), typeof(Hail), typeof(Rainbow), typeof(Wet), typeof(Snow), typeof(Drift), typeof(Icing),
                typeof(AirSound), typeof(Lightning) }, t => Assert.NotNull(driver.GetComponent(t)));
            Assert.Matches(new Regex(@"^[A-Z][a-z ,]+, wind \d+ m/s from the [a-z-]+\."), Player.Status);
            Assert.Empty(Player.Errors);

            Player.Scene("spacecentre");
            Player.Run(2);
            driver = WeatherDriver.Instance.gameObject;
            Assert.Equal(new[] { "Lightning" }, driver.GetComponents<MonoBehaviour>().Where(c => c.GetType() != typeof(WeatherDriver))
                .Select(c => c.GetType().Name));
            Assert.Matches(", wind ", Player.Status);
            Assert.Empty(Player.Errors);
        }

        // A place and time have the same weather in every start of the game (a world's seed
        // is its name's), so a saved game finds its weather again.
        [Fact]
        public void TheSameArgumentsGiveTheSameWeatherInAnotherStart()
        {
            string Lines(string output) => string.Join("\n", output.Split('\n').Where(l => l.StartsWith("[")));
            string[] args = { "often=1", "lat=-10", "lon=-92", "seconds=20" };
            Assert.Equal(Lines(OtherModsTests.Example(args)), Lines(OtherModsTests.Example(args)));
        }
    }
}
