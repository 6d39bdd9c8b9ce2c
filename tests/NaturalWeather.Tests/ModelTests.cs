using System;
using System.Linq;
using NaturalWeather.Example;
using Xunit;

namespace NaturalWeather.Tests
{
    // The model's rules the jobs rest on, asked of the booted worlds.
    public class ModelTests
    {
        // A kind held everywhere (the page's "weather"): clear is cloudless, dry and GO for launch;
        // a storm is overcast with thunder about, and NO GO naming the first rule that fails.
        [Fact]
        public void HeldKindsGiveTheirSkyStatusAndLaunchVerdict()
        {
            Player.BootForTests();
            World w = World.Of(Worlds.Kerbin);
            double lat = Worlds.CentreLat, lon = Worlds.CentreLon;

            Player.Scene("spacecentre", "weather=1");
            Player.Run(1);
            double ut = Planetarium.GetUniversalTime();
            Keystone.WeatherHere h = Model.Here(w, lat, lon, ut);
            Assert.True(h.Cover < 0.1f && h.Rain == 0 && h.Storm == 0, "clear: cover " + h.Cover + ", rain " + h.Rain + ", storm " + h.Storm);
            Launch.Verdict go = Launch.Judge(w, lat, lon, ut);
            Assert.True(go.Go && go.Rules.Count >= 7 && go.Rules.All(r => r.Go), go.First);
            string clear = Player.Status;

            Player.Scene("spacecentre", "weather=6");
            Player.Run(1);
            ut = Planetarium.GetUniversalTime();
            h = Model.Here(w, lat, lon, ut);
            Assert.True(h.Cover > 0.9f && h.Storm > 0.3f, "storm: cover " + h.Cover + ", storm " + h.Storm);
            Launch.Verdict no = Launch.Judge(w, lat, lon, ut);
            Assert.False(no.Go);
            Assert.Equal(no.Rules.First(r => !r.Go).Name, no.First);
            Assert.StartsWith("Clear", clear);
            Assert.Contains("storm", Player.Status);
        }

        // Sea-level pressure is lowest at a deep low's centre: below the air five of its sizes east and west.
        [Fact]
        public void PressureIsLowestAtADeepLowsCentre()
        {
            Player.BootForTests();
            Player.Scene("spacecentre");
            World w = World.Of(Worlds.Kerbin);
            int deep = 0;
            for (double ut = 1000; ut < 200000; ut += 20000)
                foreach (Low l in Lows.At(w, ut).Where(l => l.Now > 0.9f))
                {
                    double away = 5 * l.Size / (w.Radius * Math.PI / 180) / Math.Cos(l.Lat * Math.PI / 180);
                    float centre = Synoptic.Pressure(w, l.Lat, l.Lon, ut);
                    Assert.True(centre < Synoptic.Pressure(w, l.Lat, l.Lon + away, ut) && centre < Synoptic.Pressure(w, l.Lat, l.Lon - away, ut));
                    deep++;
                }
            Assert.True(deep >= 5, deep + " deep lows");
        }
    }
}
