// Stand-in for the NaturalOcean mod's sea: the height of the sea's surface, with its waves, at a
// point of the world (Sea.HeightAt), for the mods that ask it by name.
using System;

namespace NaturalOcean
{
    public static class Sea
    {
        // The swell's height from still water to crest (m).
        public static float Swell = 1f;

        // Three trains of waves: wavelength (m), heading (degrees from east) and share of the swell;
        // each moves at its deep-water speed, ω² = g·k.
        static readonly double[,] trains = { { 60, 0, 0.5 }, { 35, 40, 0.3 }, { 20, -30, 0.2 } };

        // The surface's height above sea level (m) under a world position; 0 off the sea (on land, or
        // a world without one).
        public static float HeightAt(Vector3d world)
        {
            CelestialBody b = FlightGlobals.getMainBody(world);
            if (b == null || !b.ocean) return 0f;
            double lat = b.GetLatitude(world), lon = b.GetLongitude(world);
            if (b.TerrainAltitude(lat, lon, true) >= 0) return 0f;
            // Metres east and north of the world's 0, 0, wrapped (at a whole number of every wavelength) to
            // keep the numbers small.
            double east = (lon * Math.PI / 180 * b.Radius * Math.Cos(lat * Math.PI / 180)) % 42000;
            double north = (lat * Math.PI / 180 * b.Radius) % 42000;
            double g = b.GeeASL * CelestialBody.G0, t = Planetarium.GetUniversalTime(), h = 0;
            for (int i = 0; i < trains.GetLength(0); i++)
            {
                double k = 2 * Math.PI / trains[i, 0], way = trains[i, 1] * Math.PI / 180;
                h += trains[i, 2] * Math.Sin(k * (east * Math.Cos(way) + north * Math.Sin(way)) - Math.Sqrt(g * k) * t);
            }
            return (float)(h * Swell);
        }
    }
}
