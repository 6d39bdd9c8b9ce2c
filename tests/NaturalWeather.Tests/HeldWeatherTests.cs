using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NaturalWeather.Example;
using UnityEngine;
using Xunit;

namespace NaturalWeather.Tests
{
    // A kind of weather held everywhere, eased in and out by the driver; held storms give cells.
    public class HeldWeatherTests
    {
        // Sets the page's choice and runs frames of 0.1 s (the easing goes by frame time) until the
        // driver has it held at full weight.
        internal static void HeldIn(int kind)
        {
            Player.Set("weather", kind.ToString());
            for (int i = 0; i < 1000 && !(Model.Chosen == kind && Model.ChosenWeight >= 1f); i++) Frames.Step(0.1f);
            Assert.True(Model.Chosen == kind && Model.ChosenWeight >= 1f, "not held: " + Model.Chosen + " at " + Model.ChosenWeight);
        }

        // Sets the page's choice and holds it at full weight at once, without the driver's easing.
        internal static void Hold(int weather)
        {
            Player.Set("weather", weather.ToString());
            Model.Chosen = weather; Model.ChosenWeight = 1f; Model.Forget();
        }

        // The weather centre's storm list as drawn: opened by its key, on its Storms tab, once built.
        internal static string StormList()
        {
            // Shut first where it is open, so nothing of an earlier list is shown.
            if (Centre.Open) { Player.Press(KeyCode.Y); Player.Run(0.1); }
            Player.Press(KeyCode.Y);
            Player.Click("Storms");
            for (int i = 0; i < 40 && !GUI.Text.Contains("storms within 100 km.") && !GUI.Text.Contains("Near here"); i++)
            {
                Player.Run(1);
                Thread.Sleep(200);
            }
            return GUI.Text;
        }

        static List<Keystone.WeatherCell> CellsAt(double lat, double lon, double ut)
        {
            var cells = new List<Keystone.WeatherCell>();
            Model.Cells(World.Of(Worlds.Kerbin), lat, lon, 2000, ut, cells);
            return cells;
        }

        [Fact]
        public void HeldTornadoStandsUnderItsStormNamedInTheStatusAndTheStormList()
        {
            Player.BootForTests();
            Player.Scene("flight", "weather=15");
            HeldIn(15);
            Player.Run(1);
            // The supercell over the space centre, as strong as the held weight.
            Keystone.WeatherCell cell = CellsAt(Worlds.CentreLat, Worlds.CentreLon, Planetarium.GetUniversalTime())
                .Single(c => Model.Distance(World.Of(Worlds.Kerbin), Worlds.CentreLat, Worlds.CentreLon, c.Latitude, c.Longitude) < 100);
            Assert.True(cell.Thunder && cell.Strength > 0.85f && cell.Top > cell.Base + 1500);
            Assert.Matches(@"Tornado \S+ km to the [a-z-]+, winds to 6\d m/s\.", Player.Status);
            string list = StormList();
            Assert.Matches(@"Near here\nThunderstorm\n0 km at", list);
            Assert.Contains("\nTornado\n", list);
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void HeldDownburstAndWaterspoutHaveTheirOwnCellsWhereAndWhileTheyLive()
        {
            Player.BootForTests();
            Player.Scene("spacecentre", "weather=16");
            HeldIn(16);
            double ut = Planetarium.GetUniversalTime();
            // The shower the waterspout hangs from, 5.2 km out to sea east of the centre: no thunder.
            double east = Worlds.CentreLon + 5200 / (Worlds.Kerbin.Radius * Mathf.Deg2Rad);
            Keystone.WeatherCell spout = CellsAt(Worlds.CentreLat, east, ut).Single(c => c.Id == (0x5E1D0000 + 16));
            Assert.True(!spout.Thunder && spout.Strength > 0.55f && spout.Rain > 0);
            Assert.DoesNotContain(CellsAt(Worlds.CentreLat, Worlds.CentreLon - 1, ut), c => c.Id == (0x5E1D0000 + 16));

            HeldIn(14);
            // The downburst's storm lives with its 360 s round: full in its middle, none at its start.
            double round = System.Math.Floor(Planetarium.GetUniversalTime() / 360) * 360;
            Assert.Contains(CellsAt(-0.05, -74.5, round + 150), c => c.Thunder && c.Strength > 0.85f);
            Assert.DoesNotContain(CellsAt(-0.05, -74.5, round + 10), c => c.Base == 1400f);
            Assert.Empty(Player.Errors);
        }

        [Fact]
        public void StormToClearEasesTheStormAwayFirstAndAsItComesClearsOnlyAtNoWeight()
        {
            Player.BootForTests();
            Player.Scene("spacecentre", "weather=6");
            HeldIn(6);
            Player.Set("weather", "1");
            Frames.Run(30, 0.1f);
            // A third of the way still: the storm is still held, two thirds eased away.
            Assert.Equal(6, Model.Chosen);
            Assert.InRange(Model.ChosenWeight, 0.3f, 0.37f);
            Frames.Run(20, 0.1f);
            // Gone at 45 s; Clear has eased in for the last 5.
            Assert.Equal(1, Model.Chosen);
            Assert.InRange(Model.ChosenWeight, 0.08f, 0.14f);

            Player.Set("weather", "0");
            Frames.Run(3, 0.1f);
            Assert.Equal(1, Model.Chosen);
            Frames.Run(5, 0.1f);
            Assert.Equal(0, Model.Chosen);
            Assert.Equal(0f, Model.ChosenWeight);
            Assert.Empty(Player.Errors);
        }
    }
}
