using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather {
  /// <summary>What one world is like, what its sky did before we saw it, and what the surface is like.</summary>
  internal sealed class World {
    /// <summary>
    /// Shared by every caller of Of and ClimatesAgain; every access goes through locker.
    /// </summary>
    private static readonly Dictionary<CelestialBody, World> all = new Dictionary<CelestialBody, World>();
    private static readonly object locker = new object();

    /// <summary>Asks every known world's climate again, once the worlds' own opinions have been read.</summary>
    internal static void ClimatesAgain() {
      // Only Climate is replaced; Clouds and the maps are kept.
      lock (locker) {
        foreach (World world in all.Values) world.Climate = Climate.Of(world.Body);
      }
    }

    public static World Of(CelestialBody body) {
      // There is one World per body, made on first request and kept for good.
      if (body == null) return null;
      lock (locker) {
        World made;
        if (all.TryGetValue(body, out made)) return made;
        made = new World(body);
        all[body] = made;
        return made;
      }
    }

    public CelestialBody Body;
    public string Name;
    public double Radius;
    public double Depth;
    public double Day;
    public double Spin;
    public uint Seed;
    public Climate Climate;
    public CloudClimate Clouds;

    /// <summary>Whether anything has been asked of this world's look yet, so that a world
    /// without one is not asked again every time the sky changes.</summary>
    private bool cloudsAsked;

    public bool Air;
    public bool Grounded;

    /// <summary>The latitude beneath the world's star.</summary>
    public double SunLat;

    /// <summary>The longitude beneath the star straight down.</summary>
    public double SunLon;

    /// <summary>The time that was.</summary>
    public double SunAt;

    /// <summary>How much land a world's surface has, at how many points.</summary>
    public const int MapW = 128;
    public const int MapH = 64;

    public float[] Heights;
    public bool Mapped;

    /// <summary>The temperature a world's air is, by height and latitude, asked once.</summary>
    private const int TempLats = 19;

    private const int TempHeights = 25;

    private float[] temps;
    private float tempStep;
    private int mapNext;

    /// <summary>The longest stretch of open water the wind can roll in along each latitude, asked of the
    /// surface rather than guessed at.</summary>
    private float[] eastLand;

    private World(CelestialBody body) {
      Body = body;
      Name = body.bodyName;
      Radius = body.Radius;
      Air = body.atmosphere;
      Grounded = body.hasSolidSurface && body.pqsController != null;
      Depth = body.atmosphere ? body.atmosphereDepth : 0;
      Spin = body.rotationPeriod;

      // what the sky follows is the day the star comes round in, which locked worlds do not know
      Day = body.solarDayLength > 1 ? body.solarDayLength : Math.Max(1, body.rotationPeriod);
      uint hash = 0;
      foreach (char c in Name) hash = Noise.Hash(hash ^ c);
      Seed = Noise.Hash(hash ^ 0x5BD1E995);
      Climate = Climate.Of(body);
      // NaN marks that the star has not been seen yet, and SunLongitude gives 0 until Keep sets
      // it.
      SunAt = double.NaN;
    }

    /// <summary>Notes where the star is right now, for the sky to follow while we are around it.</summary>
    public void Keep(double ut) {
      // With no sun, or on the sun itself, the last known position and SunAt are left as they
      // were.
      CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
      if (sun != null && Body != sun) {
        Vector3d sunPos = sun.position;
        SunLat = Body.GetLatitude(sunPos, false);
        SunLon = Body.GetLongitude(sunPos, false);
        SunAt = ut;
      }
      if (temps == null && Air) MakeTemps();

      // asked once, at the first time this world's sky is kept and not before
      if (!cloudsAsked) {
        cloudsAsked = true;
        Clouds = CloudClimate.For(Name, Radius);
        if (Clouds != null) Model.Forget();
      }
      // At 32 points per call over a 128 by 64 grid, the 8192 points take 256 calls.
      if (!Mapped) MapSome(32);
    }

    /// <summary>The longitude beneath the star at a time.</summary>
    public double SunLongitude(double ut) {
      // The point beneath the star moves west 360 degrees per Day. With a Day of 21600 s, 5400 s
      // after SunAt it sits 90 degrees west of SunLon.
      return double.IsNaN(SunAt) ? 0 : SunLon - 360 * (ut - SunAt) / Day;
    }

    /// <summary>How far the world's star is above the horizon there, and how far round it is in
    /// its own day. Zero is noon; plus or minus 180 is the antipode's.</summary>
    public float SunUp(double lat, double lon, double ut, out double hour) {
      hour = lon - SunLongitude(ut);
      // Wraps the hour into -180 up to but not including 180, so 190 becomes -170.
      hour -= 360 * Math.Floor((hour + 180) / 360);
      double a = lat * Math.PI / 180;
      double b = SunLat * Math.PI / 180;
      double c = hour * Math.PI / 180;
      // This is the sine of the star's elevation: 1 overhead, 0 on the horizon, negative below it.
      return (float)(Math.Sin(a) * Math.Sin(b) + Math.Cos(a) * Math.Cos(b) * Math.Cos(c));
    }

    /// <summary>Asks the world's terrain a few points at a time, so that the mapping happens
    /// over a few frames and not in one.</summary>
    private void MapSome(int points) {
      // Without terrain the world counts as mapped with Heights left null, so Ground and EastLand
      // keep their fallbacks.
      if (Body.pqsController == null) {
        Mapped = true;
        return;
      }
      if (Heights == null) Heights = new float[MapW * MapH];
      for (int n = 0; n < points && !Mapped; n++) {
        int i = mapNext++;
        if (i >= MapW * MapH) {
          Mapped = true;
          return;
        }
        // Rows run south to north and columns west to east, matching the lookups in Ground and
        // EastLand.
        int row = i / MapW;
        int col = i % MapW;

        // the middle of the cell is where its land is decided by
        double la = -90 + (row + 0.5) * 180.0 / MapH, lo = -180 + (col + 0.5) * 360.0 / MapW;
        float h;
        try {
          h = (float)Body.TerrainAltitude(la, lo, true);
        } catch (Exception) {
          // A failed query counts as ground 100 m above sea level, which makes it land.
          h = 100;
        }
        Heights[i] = h;
      }
    }

    /// <summary>How high the ground is at a place, bilinearly, over the cell's own corners.</summary>
    public float Ground(double lat, double lon) {
      float[] map = Heights;
      // Until the whole map is done, every place reads 100 m, which is land.
      if (map == null || !Mapped) return 100;
      // The half-cell shift puts grid points at cell centres. At longitude -180, x is -0.5, so x0
      // is -1 and wraps to column 127, blended half and half with column 0.
      double x = (lon + 180) / 360.0 * MapW - 0.5;
      double y = (lat + 90) / 180.0 * MapH - 0.5;
      int x0 = Noise.Floor(x), y0 = Noise.Floor(y);
      float fx = (float)(x - x0), fy = (float)(y - y0);
      int xa = ((x0 % MapW) + MapW) % MapW, xb = (xa + 1) % MapW;
      // Latitude does not wrap; beyond the outer row centres the edge rows are used alone.
      int ya = Math.Max(0, Math.Min(MapH - 1, y0)), yb = Math.Max(0, Math.Min(MapH - 1, y0 + 1));
      float a = map[ya * MapW + xa], b = map[ya * MapW + xb], c = map[yb * MapW + xa], d = map[yb * MapW + xb];
      float p = a + (b - a) * fx, q = c + (d - c) * fx;
      return p + (q - p) * fy;
    }

    /// <summary>How many metres east the land is, along a parallel, capped where there is no land anywhere near.</summary>
    public float EastLand(double lat, double lon) {
      float[] map = Heights;
      // 1e8 m stands for no land known to the east.
      if (map == null || !Mapped) return 1e8f;
      float[] lands = eastLand;
      if (lands == null) {
        lands = new float[MapW * MapH];

        // finishing one latitude at a time, and westward, since the longest way the wind can roll
        // along it ends at every wall it meets
        for (int y = 0; y < MapH; y++) {
          double la = (y + 0.5) / MapH * 180 - 90;

          // an east-west step along the surface, with a floor at the poles where the spacing shrinks
          float step = (float)(2 * Math.PI / MapW * Radius * Math.Max(0.05, Math.Cos(la * Math.PI / 180)));
          float held = 1e8f;
          // Two laps, from the east end westward, let cells near the east edge see land lying past
          // the seam. Only the second lap is stored.
          for (int x = MapW * 2 - 1; x >= 0; x--) {
            int lx = x % MapW;
            // Any height above zero is land and resets the run; otherwise the run grows by one
            // step, capped at 1e8. On a 600 km world a step at the equator is about 29.5 km.
            held = map[y * MapW + lx] > 0 ? 0 : Math.Min(held + step, 1e8f);
            if (x < MapW) lands[y * MapW + lx] = held;
          }
        }
        // Built once from Heights and never rebuilt.
        eastLand = lands;
      }
      double gx = (lon + 180) / 360.0 * MapW - 0.5;
      double gy = (lat + 90) / 180.0 * MapH - 0.5;
      int x0 = Noise.Floor(gx), y0 = Noise.Floor(gy);
      float fx = (float)(gx - x0), fy = (float)(gy - y0);
      int xa = ((x0 % MapW) + MapW) % MapW, xb = (xa + 1) % MapW;
      int ya = Math.Max(0, Math.Min(MapH - 1, y0)), yb = Math.Max(0, Math.Min(MapH - 1, y0 + 1));

      // four thousand kilometres is as far as anything is asked, and keeping the corners
      // bounded keeps every blend they go into finite
      float a = Math.Min(lands[ya * MapW + xa], 4e6f);
      float b = Math.Min(lands[ya * MapW + xb], 4e6f);
      float c = Math.Min(lands[yb * MapW + xa], 4e6f);
      float d = Math.Min(lands[yb * MapW + xb], 4e6f);
      float p = a + (b - a) * fx, q = c + (d - c) * fx;
      return p + (q - p) * fy;
    }

    /// <summary>How much land there is under a place, out of one.</summary>
    public float Land(double lat, double lon) {
      // Worlds without oceans count as land everywhere.
      if (!Body.ocean) return 1;
      return Noise.Smooth(-60, 60, Ground(lat, lon));
    }

    /// <summary>A temperature for every place's height, asked of the sky's own model once, so that
    /// what a world is like by how high it is is not repeated with every cell and every frame.</summary>
    private void MakeTemps() {
      // 24 steps span the atmosphere up to 60 km, each at least 200 m. A 70 km atmosphere gives
      // 2500 m steps; a 3 km one gets the 200 m floor.
      tempStep = (float)Math.Max(200.0, Math.Min(Depth, 60000.0) / 24.0);
      float[] map = new float[TempLats * TempHeights];
      for (int y = 0; y < TempLats; y++) {
        for (int x = 0; x < TempHeights; x++) {
          // Rows are latitudes 0 to 90 in 5 degree steps, and one hemisphere serves both.
          double h = x * tempStep, lat = y * 5.0;
          double t;
          try {
            t = Body.GetTemperature(h) + Body.atmosphereTemperatureSunMultCurve.Evaluate((float)h)
              * (Body.latitudeTemperatureBiasCurve.Evaluate((float)lat) + Body.latitudeTemperatureSunMultCurve.Evaluate((float)lat) * 0.5);
          } catch (Exception) {
            // If the body's curves throw, a lapse of 6.5 K per km from 288 K is used instead.
            t = 288 - 0.0065 * h;
          }
          map[y * TempHeights + x] = (float)t;
        }
      }
      temps = map;
    }

    /// <summary>How warm a place is at a height, blended between the asked points.</summary>
    public float Temperature(double lat, double alt) {
      float[] map = temps;
      // Airless worlds, and worlds not yet kept, use the same lapse rate.
      if (map == null) return (float)(288 - 0.0065 * Math.Max(0, alt));
      double y = Math.Min(Math.Abs(lat), 90) / 5.0, x = Math.Max(0, alt) / tempStep;
      // Indices are held one short of the edge so that the next row and column always exist. At 90
      // degrees, y0 is 17 and fy is 1.
      int y0 = Math.Min(TempLats - 2, (int)y), x0 = Math.Min(TempHeights - 2, (int)x);
      // fx stops at 1, so above the table the top height's temperature holds rather than being
      // extrapolated. With 2500 m steps, 70000 m reads the 60000 m value.
      float fy = (float)(y - y0), fx = (float)Math.Min(1, x - x0);
      float a = map[y0 * TempHeights + x0], b = map[(y0 + 1) * TempHeights + x0];
      float c = map[y0 * TempHeights + x0 + 1], d = map[(y0 + 1) * TempHeights + x0 + 1];
      float p = a + (b - a) * fy, q = c + (d - c) * fy;
      return p + (q - p) * fx;
    }

    /// <summary>The height at which the air freezes along a latitude.
    /// Zero where the ground is frozen already.</summary>
    public float Freezing(double lat) {
      // Airless worlds, and worlds not yet kept, freeze where the same lapse rate reaches 273.15 K.
      if (temps == null) return (float)((288 - 273.15) / 0.0065);
      float warm = Temperature(lat, 0);
      if (warm <= 273.15f) return 0;
      for (int x = 1; x < TempHeights; x++) {
        float h = Temperature(lat, x * tempStep);
        // Interpolates between the last warm height and the first freezing one. With 2500 m steps,
        // 288.15 K at the ground and 258.15 K at 2500 m give 1250 m. The floor on the divisor
        // keeps the result finite when two temperatures nearly match.
        if (h <= 273.15f) return ((x - 1) + (warm - 273.15f) / Math.Max(0.01f, warm - h)) * tempStep;
        warm = h;
      }
      // Air that never freezes within the table gets the table's top height.
      return 24 * tempStep;
    }
  }
}
