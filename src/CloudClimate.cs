using System;
using System.IO;
using UnityEngine;

namespace NaturalWeather
{
    // How much of every place's sky is under cloud, for each time of day: fields of total, low and high cloud, read from
    // a file made for one world.
    internal sealed class CloudClimate
    {
        /// <summary>
        /// Field indices into the file's data.
        /// </summary>
        public const int Total = 0, LowAlone = 1, High = 2;
        const double Offset = 6316.5375;
        /// <summary>
        /// One day of this world, in seconds: 6 hours.
        /// </summary>
        const double Day = 21600;

        /// <summary>
        /// Bytes 0 to 255, laid out field by field, then time, row (south to north) and column.
        /// </summary>
        readonly byte[] data;
        readonly int lats, lons, times, fields;
        public readonly float Mean;

        CloudClimate(byte[] data, int lats, int lons, int times, int fields)
        {
            this.data = data; this.lats = lats; this.lons = lons; this.times = times; this.fields = fields;
            // The mean of the first field over the globe and the day, each row weighted by the area it covers.
            double sum = 0, area = 0;
            for (int t = 0; t < times; t++)
                for (int row = 0; row < lats; row++)
                {
                    // Rows run evenly from -90 to 90, both poles included, each weighted by the
                    // cosine of its latitude; with 3 rows the weights are 0, 1, 0.
                    double weight = Math.Cos((-90 + 180.0 * row / (lats - 1)) * Math.PI / 180);
                    for (int i = 0; i < lons; i++)
                    {
                        // The index leaves out the field, so only the first field's block is
                        // summed.
                        sum += weight * data[(t * lats + row) * lons + i];
                        area += weight;
                    }
                }
            Mean = (float)(sum / Math.Max(area, 1e-9) / 255);
        }

        // A field's value at this instant and place, blended between the maps in time and in space.
        public float At(int field, double lat, double lon, double ut)
        {
            // The double modulo keeps negative times in range; phase lies in [0, times). A phase
            // of 5.25 blends map 5 into map 6 by a quarter, and the last map blends into the
            // first.
            double phase = ((ut + Offset) % Day + Day) % Day / Day * times;
            int t0 = (int)phase % times, t1 = (t0 + 1) % times;
            float tf = (float)(phase - Math.Floor(phase));
            double y = (Math.Max(-90, Math.Min(90, lat)) + 90) / 180 * (lats - 1);
            // Columns span the whole circle, so the column after the last is the first again.
            double x = ((lon + 180) % 360 + 360) % 360 / 360 * lons;
            // y0 stops at lats - 2 so row y0 + 1 exists; at 90° that gives fy = 1.
            int y0 = Math.Min(lats - 2, (int)y), x0 = (int)x % lons, x1 = (x0 + 1) % lons;
            float fy = (float)(y - y0), fx = (float)(x - Math.Floor(x));
            float a = Read(field, t0, y0, x0, x1, fy, fx), b = Read(field, t1, y0, x0, x1, fy, fx);
            return (a + (b - a) * tf) / 255;
        }

        float Read(int field, int t, int y0, int x0, int x1, float fy, float fx)
        {
            int row = (field * times + t) * lats;
            int i0 = (row + y0) * lons, i1 = (row + y0 + 1) * lons;
            float a = data[i0 + x0] + (data[i0 + x1] - data[i0 + x0]) * fx;
            float b = data[i1 + x0] + (data[i1 + x1] - data[i1 + x0]) * fx;
            return a + (b - a) * fy;
        }

        // Only a world whose climate is the one the data were made for is given it.
        public static CloudClimate For(string name, double radius)
        {
            // Only a world named Kerbin within 1 m of a 600 km radius.
            if (name != "Kerbin" || Math.Abs(radius - 600000) >= 1) return null;
            return Load(KSPUtil.ApplicationRootPath + "GameData/NaturalWeather/PluginData/kerbin-clouds.bin");
        }

        public static CloudClimate Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                byte[] all = File.ReadAllBytes(path);
                // A 24-byte header: four magic bytes, then version, rows, columns, times and
                // fields as 32-bit integers.
                if (all.Length < 24 || all[0] != 'N' || all[1] != 'W' || all[2] != 'K' || all[3] != 'C') return null;
                int version = BitConverter.ToInt32(all, 4), lats = BitConverter.ToInt32(all, 8), lons = BitConverter.ToInt32(all, 12), times = BitConverter.ToInt32(all, 16), fields = BitConverter.ToInt32(all, 20);
                // Three fields at least, for the indices above, and the size must match exactly.
                if (version != 1 || lats < 2 || lons < 2 || times < 1 || fields < 3 || all.Length != 24 + lats * lons * times * fields) return null;
                var data = new byte[lats * lons * times * fields];
                Buffer.BlockCopy(all, 24, data, 0, data.Length);
                return new CloudClimate(data, lats, lons, times, fields);
            }
            catch (Exception) { return null; }
        }
    }

    // Gets the clouds ready ahead of time, once, at the main menu.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class CloudsAhead : MonoBehaviour
    {
        /// <summary>
        /// Runs once per game; a failure leaves the menu's startup going on.
        /// </summary>
        void Start() { try { Clouds.Ahead(); } catch (System.Exception) { } }
    }
}
