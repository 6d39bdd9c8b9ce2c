// Stand-in for the shared mod library's weather rail (Keystone.Weather, IWeather): one provider slot
// that every mod asks; clear, still weather while no provider holds it; lightning published to all.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    /// <summary>What a weather provider answers.</summary>
    public interface IWeather
    {
        string Name { get; }
        WeatherHere At(CelestialBody body, double latitude, double longitude, double ut);
        /// <summary>Air velocity relative to the rotating ground at a world position.</summary>
        Vector3d Wind(CelestialBody body, Vector3d world, double ut);
        float Cloud(CelestialBody body, double latitude, double longitude, double altitude, double ut);
        int Cells(CelestialBody body, double latitude, double longitude, double radius, double ut, List<WeatherCell> into);
        WeatherShade Shade(CelestialBody body, Vector3d world, Vector3d toSun, double ut);
    }

    public static class Weather
    {
        /// <summary>The one provider every mod asks; null for none.</summary>
        public static IWeather Provider;

        /// <summary>Whether a provider holds the slot.</summary>
        public static bool There => Provider != null;

        public static WeatherHere At(CelestialBody body, double latitude, double longitude, double ut) =>
            Provider != null ? Provider.At(body, latitude, longitude, ut) : Clear(body);

        public static Vector3d Wind(CelestialBody body, Vector3d world, double ut) =>
            Provider != null ? Provider.Wind(body, world, ut) : Vector3d.zero;

        public static float Cloud(CelestialBody body, double latitude, double longitude, double altitude, double ut) =>
            Provider != null ? Provider.Cloud(body, latitude, longitude, altitude, ut) : 0f;

        public static int Cells(CelestialBody body, double latitude, double longitude, double radius, double ut, List<WeatherCell> into) =>
            Provider != null ? Provider.Cells(body, latitude, longitude, radius, ut, into) : 0;

        public static WeatherShade Shade(CelestialBody body, Vector3d world, Vector3d toSun, double ut) =>
            Provider != null ? Provider.Shade(body, world, toSun, ut) : WeatherShade.Clear;

        /// <summary>Clear, still weather: no cloud, nothing falling, the air's own temperature at
        /// sea level, 40 km visibility where there is air.</summary>
        public static WeatherHere Clear(CelestialBody body)
        {
            bool air = body != null && body.atmosphere;
            return new WeatherHere
            {
                Seeing = air ? 40000f : float.PositiveInfinity,
                Temperature = air ? (float)body.GetTemperature(0) : 0f,
            };
        }

        // ---- lightning

        /// <summary>Raised for each flash published: a cloud renderer lights its clouds by them.</summary>
        public static event Action<WeatherFlash> Flashed;

        /// <summary>The flashes published lately, oldest first (at most 64).</summary>
        public static readonly List<WeatherFlash> Flashes = new List<WeatherFlash>();

        public static void Flash(WeatherFlash f)
        {
            Flashes.Add(f);
            if (Flashes.Count > 64) Flashes.RemoveAt(0);
            Flashed?.Invoke(f);
        }

        /// <summary>The light lightning throws on the scene now: its colour times strength, the way it
        /// comes from, how much comes from all round, and the frame it was said in.</summary>
        public static Color FlashLight;
        public static Vector3 FlashLightFrom = Vector3.up;
        public static float FlashLightRound;
        public static int FlashLightFrame = -1;
    }
}
