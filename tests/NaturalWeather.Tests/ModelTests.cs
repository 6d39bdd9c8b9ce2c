using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NaturalWeather.Example;
using Xunit;

namespace NaturalWeather.Tests
{
    // The model's rules the jobs rest on, asked of the booted worlds.
    public class ModelTests
    {
        // A kind held everywhere (the page's "weather"): clear has no cloud below its thin cirrus, is dry
        // and, with light winds aloft, GO for launch; a storm is overcast with thunder about, and NO GO
        // naming the first rule that fails.
        [Fact]
        public void HeldKindsGiveTheirSkyStatusAndLaunchVerdict()
        {
            Player.BootForTests();
            World w = World.Of(Worlds.Kerbin);
            double lat = Worlds.CentreLat, lon = Worlds.CentreLon;

            // Light winds aloft too: a strong jet's shear is no go under any sky.
            Player.Scene("spacecentre", "weather=1", "wind=0.25");
            Player.Run(1);
            double ut = Planetarium.GetUniversalTime();
            Keystone.WeatherHere h = Model.Here(w, lat, lon, ut);
            Assert.True(h.Low.Cover == 0 && h.Middle.Cover == 0 && h.Rain == 0 && h.Storm == 0,
                "clear: low " + h.Low.Cover + ", middle " + h.Middle.Cover + ", rain " + h.Rain + ", storm " + h.Storm);
            Launch.Verdict go = Launch.Judge(w, lat, lon, ut);
            Assert.True(go.Go && go.Rules.Count >= 7 && go.Rules.All(r => r.Go), go.First);
            Assert.Matches("^(Clear|Mostly clear), wind ", Player.Status);

            // Held storms are scattered cells: under the strongest thunderstorm within 50 km of the pad.
            Player.Scene("spacecentre", "weather=6");
            var cells = new List<Keystone.WeatherCell>();
            Model.Cells(w, lat, lon, 50e3, Planetarium.GetUniversalTime(), cells);
            Keystone.WeatherCell cell = cells.Where(c => c.Thunder).OrderByDescending(c => c.Strength).First();
            Player.Scene("flight", "weather=6", "lat=" + cell.Latitude.ToString("R", CultureInfo.InvariantCulture),
                "lon=" + cell.Longitude.ToString("R", CultureInfo.InvariantCulture));
            Player.Run(1);
            ut = Planetarium.GetUniversalTime();
            h = Model.Here(w, cell.Latitude, cell.Longitude, ut);
            Assert.True(h.Cover > 0.9f && h.Storm > 0.3f, "storm: cover " + h.Cover + ", storm " + h.Storm);
            Launch.Verdict no = Launch.Judge(w, cell.Latitude, cell.Longitude, ut);
            Assert.False(no.Go);
            Assert.Equal(no.Rules.First(r => !r.Go).Name, no.First);
            Assert.Contains("storm", Player.Status);
        }

        // Sea-level pressure is lowest at a deep low's centre: below the air two of its sizes east and west,
        // where no other low comes near it (overlapping lows share their lowest).
        [Fact]
        public void PressureIsLowestAtADeepLowsCentre()
        {
            Player.BootForTests();
            Player.Scene("spacecentre");
            World w = World.Of(Worlds.Kerbin);
            int deep = 0;
            for (double ut = 1000; ut < 2000000; ut += 20000)
            {
                var lows = Lows.At(w, ut);
                foreach (Low l in lows.Where(l => l.Now > 0.9f && lows.All(m => m == l || m.Now < 0.05f
                    || Model.Distance(w, l.Lat, l.Lon, m.Lat, m.Lon) > 2 * l.Size + m.Size)))
                {
                    double away = 2 * l.Size / (w.Radius * Math.PI / 180) / Math.Cos(l.Lat * Math.PI / 180);
                    float centre = Synoptic.Pressure(w, l.Lat, l.Lon, ut);
                    Assert.True(centre < Synoptic.Pressure(w, l.Lat, l.Lon + away, ut) && centre < Synoptic.Pressure(w, l.Lat, l.Lon - away, ut));
                    deep++;
                }
            }
            Assert.True(deep >= 5, deep + " deep lows");
        }
    }
}
