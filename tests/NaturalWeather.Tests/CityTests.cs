using System;
using System.IO;
using NaturalWeather.Example;
using UnityEngine;
using Xunit;

namespace NaturalWeather.Tests
{
    // A real city's weather, fetched from the weather server stand-in (in-process, on a free
    // port, the engine stand-in pointed at it by NATURAL_WEATHER_WEB); Kerbin round the space centre follows it.
    public class CityTests
    {
        static Keystone.WeatherHere AtCentre() =>
            Model.Here(World.Of(Worlds.Kerbin), Worlds.CentreLat, Worlds.CentreLon, Planetarium.GetUniversalTime());

        static void Served(Action<WeatherServer.Server> test)
        {
            Player.BootForTests();
            var server = new WeatherServer.Server();
            Environment.SetEnvironmentVariable("NATURAL_WEATHER_WEB", "127.0.0.1:" + server.Start());
            try { test(server); }
            finally
            {
                City.Set("");   // no city left for the other tests
                Player.Page.Sheet.Open = false;
                server.Stop();
                Environment.SetEnvironmentVariable("NATURAL_WEATHER_WEB", null);
            }
        }

        [Fact]
        public void CityTypedInThePanelBringsItsRainToTheSpaceCentre()
        {
            Served(server =>
            {
                Player.Scene("spacecentre");
                Player.Page.Sheet.Open = true;
                GUI.Type("London");
                Player.Press(KeyCode.Return, at: 0.1);
                Player.Run(2);
                Assert.Empty(Player.Errors);
                Assert.StartsWith("London, United Kingdom: rain, 11 °C, wind 6 m/s from the south-west, gusts 12", City.Words);
                Assert.Contains(City.Words, GUI.Text);
                Assert.Equal("London", Player.Page.Kept("city"));
                Assert.StartsWith("London|United Kingdom|51.50853|-0.12574", Player.Page.Kept("cityplace"));
                Assert.Contains("code=63", Player.Page.Kept("cityweather"));
                Assert.Contains("\"weather_code\":63", File.ReadAllText(KSPUtil.ApplicationRootPath + "GameData/NaturalWeather/PluginData/city-last.json"));
                // London's 2.6 mm of rain and 11.4 °C at the centre while the city is used...
                Keystone.WeatherHere h = AtCentre();
                Assert.Equal(1 - Math.Exp(-2.6 / 8), h.Rain, 3);
                Assert.Equal(273.15 + 11.4, h.Temperature, 2);
                Assert.Contains("rain", Player.Status);
                // ...and Kerbin's own weather when not.
                Player.Set("usecity", "false");
                Player.Run(1);
                h = AtCentre();
                Assert.NotEqual(1 - Math.Exp(-2.6 / 8), h.Rain, 3);
                Assert.True(Math.Abs(h.Temperature - (273.15 + 11.4)) > 0.1, "still London's temperature");

                // The button reads Again with the name unchanged, and fetches its weather once more.
                var asked = new StringWriter();
                server.Log = asked;
                Player.Click("Again");
                Player.Run(2);
                Assert.Contains("/v1/forecast?", asked.ToString());
                Assert.Empty(Player.Errors);
            });
        }

        [Fact]
        public void ServerDownRetriesInFiveMinutesKeepingTheWeatherAndAnUnknownCityIsSaid()
        {
            Served(server =>
            {
                int port = server.Port;
                Player.Scene("spacecentre");
                // Down at the first look-up: said, and tried again five minutes on.
                server.Stop();
                City.Set("Paris");
                Player.Run(1);
                Assert.Equal("Could not reach Open-Meteo to find Paris (Cannot connect to destination host); trying again in five minutes.", City.Words);
                Assert.Null(Overrides.City);
                server.Start(port);
                Frames.Run(295, 0.5f);
                Assert.StartsWith("Could not reach", City.Words);
                Frames.Run(10, 0.5f);
                Assert.StartsWith("Paris, France: partly cloudy", City.Words);
                CityWeather paris = Overrides.City;

                // Down at the quarter-hour's fetch: the last weather stays meanwhile.
                server.Stop();
                Frames.Run(900, 0.5f);
                Assert.Equal("Could not fetch Paris, France's weather (Cannot connect to destination host); trying again in five minutes."
                    + " The last weather fetched is used meanwhile.", City.Words);
                Assert.Same(paris, Overrides.City);
                Assert.Equal(273.15 + 14.1, AtCentre().Temperature, 2);

                // A name the service does not know: said, no weather, not asked again.
                server.Start(port);
                var asked = new StringWriter();
                server.Log = asked;
                City.Set("Atlantis");
                Frames.Run(400, 0.5f);
                Assert.Equal("Open-Meteo knows no city called \"Atlantis\". Try its name in English, or a nearby larger town.", City.Words);
                Assert.Null(Overrides.City);
                Assert.Single(asked.ToString().Trim().Split('\n'));
                Assert.Empty(Player.Errors);
            });
        }
    }
}
