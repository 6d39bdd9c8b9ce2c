using System.IO;
using System.Linq;
using System.Threading;
using NaturalWeather.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace NaturalWeather.Tests
{
    // The mod's own clouds, made by the game's loader in flight.
    public class CloudsTests
    {
        [Fact]
        public void OvercastFlightDrawsTheCloudsUntilTheirToggleGoesOff()
        {
            Player.BootForTests();
            Player.Scene("flight", "weather=4");
            HeldWeatherTests.HeldIn(4);
            // Another mod's cloud layer over Kerbin, its shader out of a placeholder bundle.
            string file = Path.Combine(KSPUtil.ApplicationRootPath, "eve.bundle");
            File.WriteAllText(file, "EVE/Cloud\n");
            AssetBundle bundle = AssetBundle.LoadFromFile(file);
            Shader eve = bundle.LoadAllAssets<Shader>()[0];
            bundle.Unload(false);
            var his = new GameObject("Kerbin-clouds").AddComponent<MeshRenderer>();
            his.sharedMaterial = new Material(eve);

            Clouds clouds = Object.FindObjectOfType<Clouds>();
            Assert.NotNull(clouds);
            // The map and the air's table are made on workers: frames, and time for them.
            CelestialBody kerbin = Worlds.Kerbin;
            for (int i = 0; i < 60 && !(Clouds.Drawing && CloudAir.Of(kerbin).Ready); i++) { Player.Run(1); Thread.Sleep(300); }
            Camera cam = FlightCamera.fetch.mainCamera;
            Assert.True(Clouds.Drawing, Clouds.Report);
            Assert.Contains(cam.GetCommandBuffers(CameraEvent.AfterForwardOpaque), b => b.name == "Natural Weather: clouds");
            Assert.InRange(Clouds.SunThrough, 0f, 0.5f);
            Assert.True(his.forceRenderingOff);

            Material mat = clouds.LaidFor(cam);
            Assert.Equal("NaturalWeather/Clouds", mat.shader.name);
            Assert.Same(CloudAir.Of(kerbin).Lut, mat.GetTexture("_CloudAir"));
            Assert.NotEqual(Vector4.zero, mat.GetVector("_CloudWakeLook"));
            var low = (Texture2D)mat.GetTexture("_CloudA");
            Assert.True(low.width == 256 && low.height == 128 && mat.GetTexture("_CloudB") != null && mat.GetTexture("_CloudC") != null);
            // The low cloud's cover in the map's square over the craft is the weather's there.
            Vessel craft = Player.Craft;
            int x = (int)((craft.longitude + 180) / 360 * 256), y = (int)((craft.latitude + 90) / 180 * 128);
            Keystone.WeatherHere here = Keystone.Weather.At(kerbin, (y + 0.5) / 128 * 180 - 90, (x + 0.5) / 256 * 360 - 180,
                Planetarium.GetUniversalTime());
            Assert.InRange(low.GetPixel(x, y).r, here.Low.Cover - 0.1f, here.Low.Cover + 0.1f);
            Assert.True(here.Low.Cover > 0.5f);

            Player.Set("clouds", "false");
            Player.Run(1);
            Assert.False(Clouds.Drawing);
            Assert.Equal(1f, Clouds.SunThrough);
            Assert.Empty(cam.GetCommandBuffers(CameraEvent.AfterForwardOpaque).Where(b => b.name == "Natural Weather: clouds"));
            Assert.False(his.forceRenderingOff);

            // A map asked for another world while the last world's is still being made.
            var map = new CloudMap();
            double ut = Planetarium.GetUniversalTime();
            map.Update(kerbin, ut, 0, 0, 3, true);
            // Kerbin's pictures, once taken up, are not said to be Duna's...
            for (int i = 0; i < 3000 && map.Made == 0; i++) { Assert.False(map.Update(Worlds.Duna, ut, 0, 0, 3, false)); Thread.Sleep(10); }
            Assert.Same(kerbin, map.Body);
            // ...and Duna's are made next.
            for (int i = 0; i < 3000 && !map.Update(Worlds.Duna, ut, 0, 0, 3, false); i++) Thread.Sleep(10);
            Assert.Same(Worlds.Duna, map.Body);
            Assert.Equal(2, map.Made);
            Assert.Empty(Player.Errors);
        }
    }
}
