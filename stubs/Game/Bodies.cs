// Stand-in for the game's worlds: CelestialBody (a sphere with air computed from height), its terrain
// (PQS: a smooth deterministic height field, sea where it is below 0), the sky-colour component
// (AtmosphereFromGround) and FloatCurve. Only the members the plug-in and the other stand-ins call,
// plus the factory the game's start-up uses to make a world.
//
// Frame: as the game does near a world, the world holds still in the scene and the sky turns
// instead (Planetarium turns the Sun round the main world once per solar day), so craft resting on
// the ground do not move in world space. Latitude runs along the body's up axis (transform.up is the
// spin axis); longitude grows towards the east.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    public const double G0 = 9.80665;          // one g, m/s²
    const double Gas = 8.314462618;             // J/(mol K)
    const double Deg = Math.PI / 180.0;

    public string bodyName = "";
    public double Radius = 1.0;
    public double GeeASL;                       // surface gravity in g
    public double gravParameter;                // GM, m³/s²
    public double rotationPeriod;               // sidereal day, s
    public double solarDayLength;               // noon to noon, s
    public double sphereOfInfluence = double.PositiveInfinity;
    public bool isHomeWorld;
    public bool hasSolidSurface;
    public bool ocean;
    public int flightGlobalsIndex = -1;

    // The air: sea-level values and a temperature profile by height (see WithAir).
    public bool atmosphere;
    public double atmosphereDepth;
    public double atmospherePressureSeaLevel;   // kPa
    public double atmosphereTemperatureSeaLevel; // K
    public double atmDensityASL;                // kg/m³
    public double atmosphereMolarMass = 0.0289644;
    public double atmosphereAdiabaticIndex = 1.4;
    // How the temperature swings with the sun and latitude: added to GetTemperature as
    // sunMult(alt) * (latBias(lat) + latSunMult(lat) * daylight), daylight 0..1.
    public FloatCurve atmosphereTemperatureSunMultCurve = new FloatCurve();
    public FloatCurve latitudeTemperatureBiasCurve = new FloatCurve();
    public FloatCurve latitudeTemperatureSunMultCurve = new FloatCurve();

    public PQS pqsController;
    public AtmosphereFromGround afg;

    Vector3d centre;
    double spin;                                // the body's turn about its axis, degrees (fixed)
    double[] heights = new double[0], temps = new double[0], pressures = new double[0];
    double topPressure;

    // World-space centre; setting it moves the transform too.
    public Vector3d position
    {
        get => centre;
        set { centre = value; transform.position = (Vector3)value; }
    }

    // Worlds stay from scene to scene.
    void Awake() { FlightGlobals.Register(this); DontDestroyOnLoad(gameObject); }
    void OnDestroy() { FlightGlobals.Unregister(this); }

    // The factory the start-up calls: a world of this size and spin at a place in the scene.
    // rotation turns the body about its axis (degrees), which shifts where longitude 0 lies.
    public static CelestialBody Create(string name, double radius, double geeASL, double rotationPeriod,
        double solarDayLength, Vector3d position, double rotation = 0, bool home = false)
    {
        var go = new GameObject(name);
        var b = go.AddComponent<CelestialBody>();
        b.bodyName = name;
        b.Radius = radius;
        b.GeeASL = geeASL;
        b.gravParameter = geeASL * G0 * radius * radius;
        b.rotationPeriod = rotationPeriod;
        b.solarDayLength = solarDayLength > 0 ? solarDayLength : rotationPeriod;
        b.isHomeWorld = home;
        b.spin = rotation;
        b.position = position;
        go.transform.rotation = Quaternion.AngleAxis((float)-rotation, Vector3.up);
        return b;
    }

    // Gives the world air. profile holds height (m) and temperature (K) pairs from sea level up,
    // linear between them and constant above the last; pressure follows by the hydrostatic law.
    // swing: how much warmer the equator is than the poles (K); daySwing: the day's warming (K).
    public CelestialBody WithAir(double depth, double pressureKPa, double[] profile, double molarMass = 0.0289644,
        double adiabaticIndex = 1.4, double swing = 0, double daySwing = 0)
    {
        atmosphere = true;
        atmosphereDepth = depth;
        atmospherePressureSeaLevel = pressureKPa;
        atmosphereMolarMass = molarMass;
        atmosphereAdiabaticIndex = adiabaticIndex;
        int n = profile.Length / 2;
        heights = new double[n]; temps = new double[n]; pressures = new double[n];
        for (int i = 0; i < n; i++) { heights[i] = profile[2 * i]; temps[i] = Math.Max(1, profile[2 * i + 1]); }
        atmosphereTemperatureSeaLevel = temps[0];
        pressures[0] = pressureKPa;
        for (int i = 1; i < n; i++) pressures[i] = Hydro(i - 1, heights[i]);
        topPressure = HydroAt(depth);
        atmDensityASL = GetDensity(pressureKPa, temps[0]);
        // The sun warms the lower air most; the equator is warmer than the poles.
        atmosphereTemperatureSunMultCurve = new FloatCurve();
        atmosphereTemperatureSunMultCurve.Add(0, 1); atmosphereTemperatureSunMultCurve.Add((float)(depth * 0.5), 0);
        latitudeTemperatureBiasCurve = new FloatCurve();
        latitudeTemperatureSunMultCurve = new FloatCurve();
        for (int lat = 0; lat <= 90; lat += 15)
        {
            double c = Math.Cos(lat * Deg);
            latitudeTemperatureBiasCurve.Add(lat, (float)(swing * (c * c - 0.5)));
            latitudeTemperatureSunMultCurve.Add(lat, (float)(daySwing * (0.3 + 0.7 * c)));
        }
        afg = gameObject.AddComponent<AtmosphereFromGround>();
        return this;
    }

    // Gives the world ground: relief (m) is the height field's typical departure from its mean;
    // seaShare of the surface lies below 0, and is sea when ocean is set.
    public CelestialBody WithGround(double relief, double seaShare, bool ocean)
    {
        hasSolidSurface = true;
        this.ocean = ocean;
        var go = new GameObject(bodyName + " terrain");
        go.layer = 15;                          // the ground's layer for ray casts
        go.transform.SetParent(transform, false);
        go.AddComponent<Collider>();
        pqsController = go.AddComponent<PQS>();
        pqsController.Shape(this, relief, seaShare);
        return this;
    }

    // ---- Place ----

    Vector3d Turn(Vector3d v)        // body frame -> world directions (about the up axis)
    {
        double c = Math.Cos(spin * Deg), s = Math.Sin(spin * Deg);
        return new Vector3d(c * v.x - s * v.z, v.y, s * v.x + c * v.z);
    }

    internal Vector3d Unturn(Vector3d v)
    {
        double c = Math.Cos(spin * Deg), s = Math.Sin(spin * Deg);
        return new Vector3d(c * v.x + s * v.z, v.y, -s * v.x + c * v.z);
    }

    // The unit vector from the centre towards a latitude and longitude, in world directions.
    public Vector3d GetRelSurfaceNVector(double lat, double lon)
    {
        double la = lat * Deg, lo = lon * Deg;
        return Turn(new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo)));
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) =>
        centre + GetRelSurfaceNVector(lat, lon) * (Radius + alt);

    // The positions given are world positions (the flag is accepted as the game's callers pass it).
    public double GetLatitude(Vector3d pos, bool raw = false)
    {
        Vector3d r = pos - centre;
        double m = r.magnitude;
        return m > 0 ? Math.Asin(Math.Max(-1, Math.Min(1, r.y / m))) / Deg : 0;
    }

    public double GetLongitude(Vector3d pos, bool raw = false)
    {
        Vector3d r = Unturn(pos - centre);
        return Math.Atan2(r.z, r.x) / Deg;
    }

    public double GetAltitude(Vector3d pos) => (pos - centre).magnitude - Radius;

    // Height of the ground above sea level; under the sea it is negative only when allowed.
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        if (pqsController == null) return 0;
        double h = pqsController.GetSurfaceHeight(GetRelSurfaceNVector(lat, lon)) - Radius;
        return !allowNegative && ocean && h < 0 ? 0 : h;
    }

    // Gravity plus the spin's outward pull at a point (m/s²).
    internal Vector3d Gee(Vector3d pos)
    {
        Vector3d r = pos - centre;
        double m = r.magnitude;
        if (m < 1) return Vector3d.zero;
        Vector3d g = r * (-gravParameter / (m * m * m));
        if (rotationPeriod > 0)
        {
            double w = 2 * Math.PI / rotationPeriod;
            g += new Vector3d(r.x, 0, r.z) * (w * w);
        }
        return g;
    }

    // ---- Air ----

    double TempAt(double alt)
    {
        int n = heights.Length;
        if (n == 0) return 4;
        if (n == 1 || alt <= heights[0]) return n == 1 ? temps[0] : Math.Max(1, temps[0] + Slope(0) * (alt - heights[0]));
        for (int i = 0; i < n - 1; i++)
            if (alt < heights[i + 1]) return temps[i] + Slope(i) * (alt - heights[i]);
        return temps[n - 1];
    }

    double Slope(int i) => i + 1 < heights.Length ? (temps[i + 1] - temps[i]) / (heights[i + 1] - heights[i]) : 0;

    // Pressure reached from layer i's base to alt, by the hydrostatic law for a linear temperature.
    double Hydro(int i, double alt)
    {
        double k = GeeASL * G0 * atmosphereMolarMass / Gas, a = Slope(i), dz = alt - heights[i];
        if (Math.Abs(a) < 1e-9) return pressures[i] * Math.Exp(-k * dz / temps[i]);
        double t = Math.Max(1, temps[i] + a * dz);
        return pressures[i] * Math.Pow(t / temps[i], -k / a);
    }

    double HydroAt(double alt)
    {
        int i = 0;
        while (i + 1 < heights.Length && alt >= heights[i + 1]) i++;
        return Hydro(i, alt);
    }

    // Static pressure (kPa) at a height: zero at and above the top of the air.
    public double GetPressure(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 0;
        double p = HydroAt(altitude) - topPressure * Math.Max(0, altitude) / atmosphereDepth;
        return Math.Max(0, p);
    }

    // The air's base temperature (K) at a height, before latitude and sun.
    public double GetTemperature(double altitude) => atmosphere ? TempAt(altitude) : 4;

    // The temperature at a place, with latitude and daylight (0..1).
    internal double Temperature(double altitude, double lat, double daylight) =>
        GetTemperature(altitude) + atmosphereTemperatureSunMultCurve.Evaluate((float)altitude)
        * (latitudeTemperatureBiasCurve.Evaluate((float)Math.Abs(lat)) + latitudeTemperatureSunMultCurve.Evaluate((float)Math.Abs(lat)) * daylight);

    // Ideal gas: kPa and K to kg/m³.
    public double GetDensity(double pressure, double temperature) =>
        temperature > 0 ? pressure * 1000.0 * atmosphereMolarMass / (Gas * temperature) : 0;

    public double GetSpeedOfSound(double pressure, double density) =>
        density > 0 ? Math.Sqrt(atmosphereAdiabaticIndex * pressure * 1000.0 / density) : 0;
}

// The world's terrain: height above the centre for a direction. A few octaves of smooth value noise
// on the sphere, seeded by the world's name, scaled by the relief and shifted so the asked share of
// the surface lies below 0; flat sites (a launch pad) can be pressed into it.
public class PQS : MonoBehaviour
{
    public double radius;
    CelestialBody body;
    double relief, sea, spread = 1;
    uint seed;
    readonly List<double[]> flats = new List<double[]>();   // x, y, z (body frame), cos of reach, height

    internal void Shape(CelestialBody b, double relief, double seaShare)
    {
        body = b; radius = b.Radius; this.relief = relief;
        seed = 2166136261u;
        foreach (char c in b.bodyName) seed = (seed ^ c) * 16777619u;
        // The sea level: the height field's value that seaShare of the surface lies below.
        var samples = new double[4000];
        for (int i = 0; i < samples.Length; i++)
        {
            // Evenly spread points (a golden spiral).
            double y = 1 - 2 * (i + 0.5) / samples.Length, r = Math.Sqrt(1 - y * y), a = i * 2.399963229728653;
            samples[i] = Field(new Vector3d(r * Math.Cos(a), y, r * Math.Sin(a)));
        }
        Array.Sort(samples);
        sea = samples[(int)Math.Max(0, Math.Min(samples.Length - 1, seaShare * samples.Length))];
        double mean = 0, sq = 0;
        foreach (double v in samples) mean += v / samples.Length;
        foreach (double v in samples) sq += (v - mean) * (v - mean) / samples.Length;
        spread = Math.Max(1e-6, Math.Sqrt(sq));
    }

    // Makes the ground level at height within reach (m) of a place, blending out over as much again.
    public void AddFlat(double lat, double lon, double reach, double height)
    {
        Vector3d n = body.Unturn(body.GetRelSurfaceNVector(lat, lon));
        flats.Add(new[] { n.x, n.y, n.z, reach / radius, height });
    }

    // Distance from the centre to the ground along a unit direction (world directions).
    public double GetSurfaceHeight(Vector3d radial)
    {
        Vector3d n = body.Unturn(radial.normalized);
        double h = relief * (Field(n) - sea) / spread;
        foreach (double[] f in flats)
        {
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, n.x * f[0] + n.y * f[1] + n.z * f[2])));
            double w = 1 - Math.Max(0, Math.Min(1, (angle - f[3]) / f[3]));
            w = w * w * (3 - 2 * w);
            h += (f[4] - h) * w;
        }
        return radius + h;
    }

    // The height above sea level in units of the relief, and how dry a place is (-1..1), for the
    // biomes.
    internal double Relief => relief;
    internal double Dryness(Vector3d radial) => Field(body.Unturn(radial.normalized), 3, 40.0);

    double Field(Vector3d n, int octaves = 6, double shift = 0)
    {
        double sum = 0, amp = 1, freq = 1.5, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            sum += amp * Noise(n.x * freq + 17.1 * o + shift, n.y * freq + 5.3 * o, n.z * freq - 9.7 * o);
            norm += amp; amp *= 0.5; freq *= 2.1;
        }
        return sum / norm;
    }

    // Value noise in 3D, smooth, in -1..1.
    double Noise(double x, double y, double z)
    {
        int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y), zi = (int)Math.Floor(z);
        double fx = x - xi, fy = y - yi, fz = z - zi;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
        double Lerp(double a, double b, double t) => a + (b - a) * t;
        double c00 = Lerp(Corner(xi, yi, zi), Corner(xi + 1, yi, zi), fx);
        double c10 = Lerp(Corner(xi, yi + 1, zi), Corner(xi + 1, yi + 1, zi), fx);
        double c01 = Lerp(Corner(xi, yi, zi + 1), Corner(xi + 1, yi, zi + 1), fx);
        double c11 = Lerp(Corner(xi, yi + 1, zi + 1), Corner(xi + 1, yi + 1, zi + 1), fx);
        return Lerp(Lerp(c00, c10, fy), Lerp(c01, c11, fy), fz);
    }

    double Corner(int x, int y, int z)
    {
        uint h = seed ^ (uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)z * 83492791u;
        h ^= h >> 13; h *= 0x5bd1e995u; h ^= h >> 15;
        return (h & 0xffffff) / (double)0x7fffff - 1.0;
    }
}

// The biome at a place, from the ground's height, latitude and a slow dryness field: water, shores,
// ice caps, mountains, highlands, deserts, badlands, grasslands (lowlands where there is no sea).
public static class ScienceUtil
{
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon)
    {
        if (body == null || body.pqsController == null) return "Surface";
        PQS g = body.pqsController;
        double h = body.TerrainAltitude(lat, lon, true), r = Math.Max(1, g.Relief);
        if (body.ocean && h < 0) return "Water";
        if (Math.Abs(lat) > 72) return "Ice Caps";
        if (body.ocean && h < 0.02 * r) return "Shores";
        if (h > 1.6 * r) return "Mountains";
        if (h > 0.9 * r) return "Highlands";
        double dry = g.Dryness(body.GetRelSurfaceNVector(lat, lon)) + (body.ocean ? 0.25 * Math.Cos(2 * lat * Math.PI / 180) - 0.1 : 0.2);
        if (dry > 0.3) return "Deserts";
        if (dry > 0.2) return "Badlands";
        return body.ocean ? "Grasslands" : "Lowlands";
    }
}

// The world's sky colour as seen from the ground: the light's wavelengths per channel (µm).
public class AtmosphereFromGround : MonoBehaviour
{
    public Color waveLength = new Color(0.65f, 0.57f, 0.475f, 0.5f);
}

// A curve of keys (time, value), linear between them and flat beyond the ends.
public class FloatCurve
{
    readonly List<KeyValuePair<float, float>> keys = new List<KeyValuePair<float, float>>();

    public void Add(float time, float value)
    {
        int i = 0;
        while (i < keys.Count && keys[i].Key < time) i++;
        keys.Insert(i, new KeyValuePair<float, float>(time, value));
    }

    public float Evaluate(float time)
    {
        if (keys.Count == 0) return 0f;
        if (time <= keys[0].Key) return keys[0].Value;
        for (int i = 1; i < keys.Count; i++)
            if (time < keys[i].Key)
            {
                var a = keys[i - 1]; var b = keys[i];
                return a.Value + (b.Value - a.Value) * (time - a.Key) / (b.Key - a.Key);
            }
        return keys[keys.Count - 1].Value;
    }
}
