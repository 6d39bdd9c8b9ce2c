using System;

namespace NaturalWeather
{
    // the projection of a chart: either the whole planet as a plain latitude/longitude grid
    // centred on the chart's longitude, or a planar (azimuthal equidistant) view of a region
    // centred on the station
    internal sealed class ChartView
    {
        private const double Deg = Math.PI / 180.0;
        public readonly double Lat0, Lon0, Radius, PerPixel;
        public readonly bool Whole;
        public readonly int W, H;

        // for the whole planet the scale is degrees per pixel; otherwise `halfWidth` metres
        // either side of the centre fill the chart's width
        public ChartView(double lat0, double lon0, double radius, double halfWidth, int w, int h, bool whole)
        {
            Lat0 = lat0;
            Lon0 = lon0;
            Radius = radius;
            W = w;
            H = h;
            Whole = whole;
            // E.g. w 720 over the planet gives 0.5 degrees per pixel; halfWidth 500000 m with w
            // 500 gives 2000 m per pixel.
            PerPixel = whole ? 360.0 / w : 2.0 * halfWidth / w;
        }

        // for the whole planet, columns count longitudes eastward with the chart's own longitude in
        // the middle, so the seam lies on the opposite side of the globe
        public bool ToPixel(double lat, double lon, out float x, out float y)
        {
            if (Whole)
            {
                x = (float)((Synoptic.Wrap(lon - Lon0) + 180.0) / 360.0 * W);
                // Latitude 90 is the top row and -90 the bottom, the equator at H/2.
                y = (float)((90.0 - lat) / 180.0 * H);
                return true;
            }
            double phi0 = Lat0 * Deg, phi = lat * Deg, dLon = (lon - Lon0) * Deg;
            double cos = Math.Sin(phi0) * Math.Sin(phi) + Math.Cos(phi0) * Math.Cos(phi) * Math.Cos(dLon);
            // Rounding can push the cosine just past ±1, where Acos returns NaN.
            double c = Math.Acos(Math.Max(-1, Math.Min(1, cos)));
            // k tends to 1 as c tends to 0, so the centre avoids 0/0.
            double k = c < 1e-9 ? 1.0 : c / Math.Sin(c);
            double east = k * Math.Cos(phi) * Math.Sin(dLon);                               // east of the station, in radians
            double north = k * (Math.Cos(phi0) * Math.Sin(phi) - Math.Sin(phi0) * Math.Cos(phi) * Math.Cos(dLon));  // and north
            x = (float)(0.5 * W + east * Radius / PerPixel);
            y = (float)(0.5 * H - north * Radius / PerPixel);
            // False for places more than a quarter of a great circle from the station; x and y are
            // still set.
            return c < Math.PI / 2;
        }

        // the place under a pixel; ToPixel is its inverse away from the seam
        public void ToPlace(float x, float y, out double lat, out double lon)
        {
            if (Whole)
            {
                lon = Synoptic.Wrap(Lon0 - 180.0 + x / W * 360.0);
                lat = 90.0 - y / H * 180.0;
                return;
            }
            // Pixel offset from the centre turned into radians of arc.
            double east = (x - 0.5 * W) * PerPixel / Radius, north = (0.5 * H - y) * PerPixel / Radius;
            double rho = Math.Sqrt(east * east + north * north), phi0 = Lat0 * Deg;
            // At the centre rho is zero and the formulas below would divide by it.
            if (rho < 1e-12) { lat = Lat0; lon = Lon0; return; }
            double sin = Math.Sin(rho), cos = Math.Cos(rho);
            lat = Math.Asin(Math.Max(-1, Math.Min(1, cos * Math.Sin(phi0) + north * sin * Math.Cos(phi0) / rho))) / Deg;
            lon = Synoptic.Wrap(Lon0 + Math.Atan2(east * sin, rho * Math.Cos(phi0) * cos - north * Math.Sin(phi0) * sin) / Deg);
        }

        public float Pixels(double metres)
        {
            if (!Whole) return (float)(metres / PerPixel);
            // metres / (Radius * Deg) is degrees of arc, e.g. 111 km on a 6371 km radius is about
            // 1 degree, 2 pixels at 0.5 degrees per pixel.
            return (float)(metres / (Radius * Deg) / PerPixel);       // metres as degrees of arc on the globe
        }
    }
}
