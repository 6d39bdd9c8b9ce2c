// Stand-in for the game's solar system as its start-up builds it: the Sun and the worlds the plug-in
// names, with the game's well-known sizes, gravity, days, orbits and air; the space centre's pad on
// Kerbin; and a small craft of the parts the plug-in reads (pod, wing, control surface, solar panel,
// engine, landing legs). Worlds.Centre keeps the scene's origin at the place looked at, as the game's
// floating origin does, so positions near the craft keep their precision in floats.
using System;
using UnityEngine;

public static class Worlds
{
    // The space centre: where it is, and the height of its flat pad (the place is 10 m above it).
    public const double CentreLat = -0.0972, CentreLon = -74.5577, CentreAlt = 70, PadHeight = 60;

    public static CelestialBody Sun, Kerbin, Duna, Eve, Laythe, Jool;

    // Makes the worlds once; later calls give the Sun again.
    public static CelestialBody Make()
    {
        if (Sun != null) return Sun;
        Sun = CelestialBody.Create("Sun", 261600000, 1.746, 432000, 432000, Vector3d.zero);
        // Kerbin first, at the scene's middle; the Sun stands off in the morning sky over the space centre.
        Kerbin = World("Kerbin", 600000, 1.00034, 21549.425, 9203545, 84159286, Sun, 13599840256, 0, true)
            .WithAir(70000, 101.325, new double[] { 0, 281, 9000, 226, 17000, 212, 33000, 238, 44000, 262, 55000, 252, 70000, 200 },
                swing: 30, daySwing: 8)
            .WithGround(700, 0.62, true);
        Kerbin.position = Vector3d.zero;
        Sun.position = Kerbin.GetWorldSurfacePosition(0, CentreLon + 45, 13599840256 - Kerbin.Radius);
        Kerbin.pqsController.AddFlat(CentreLat, CentreLon, 1500, PadHeight);
        Eve = World("Eve", 700000, 1.7, 80500, 5657995, 85109365, Sun, 9832684544, 110)
            .WithAir(90000, 506.625, new double[] { 0, 410, 18000, 300, 45000, 230, 90000, 200 }, 0.043, 1.2, 20, 5)
            .WithGround(1500, 0.4, true);
        Duna = World("Duna", 320000, 0.3, 65517.859, 17315400, 47921949, Sun, 20726155264, 240)
            .WithAir(50000, 6.755, new double[] { 0, 233, 12000, 205, 30000, 170, 50000, 160 }, 0.042, 1.2, 30, 20)
            .WithGround(1500, 0.15, false);
        Jool = World("Jool", 6000000, 0.8, 36000, 104661432, 2455985200, Sun, 68773560320, 300)
            .WithAir(200000, 1519.875, new double[] { 0, 200, 30000, 150, 110000, 115, 200000, 170 }, 0.0022, 1.43);
        // Laythe keeps one face to Jool: its day is its month.
        Laythe = World("Laythe", 500000, 0.8, 52980.879, 104661432, 3723646, Jool, 27184000, 0)
            .WithAir(50000, 60.795, new double[] { 0, 282, 10000, 225, 20000, 215, 50000, 180 }, swing: 30, daySwing: 6)
            .WithGround(500, 0.8, true);
        return Sun;
    }

    // A world on its orbit (distance, at an angle round its parent), with its solar day from its
    // spin and its year.
    static CelestialBody World(string name, double radius, double gee, double spin, double year, double soi,
        CelestialBody parent, double distance, double angle, bool home = false)
    {
        double a = angle * Math.PI / 180, solarDay = 1 / (1 / spin - 1 / year);
        var b = CelestialBody.Create(name, radius, gee, spin, solarDay,
            parent.position + new Vector3d(Math.Cos(a), 0, Math.Sin(a)) * distance, 0, home);
        b.sphereOfInfluence = soi;
        return b;
    }

    public static CelestialBody Named(string name) =>
        FlightGlobals.Bodies.Find(b => b != null && string.Equals(b.bodyName, name, StringComparison.OrdinalIgnoreCase));

    // Moves every world so that a place on one of them is the scene's origin.
    public static void Centre(CelestialBody body, double lat, double lon, double alt)
    {
        Vector3d shift = -body.GetWorldSurfacePosition(lat, lon, alt);
        foreach (CelestialBody b in FlightGlobals.Bodies.ToArray()) if (b != null) b.position += shift;
    }

    // The ground's (or the sea's) height at a place, where a craft sets down.
    public static double Ground(CelestialBody body, double lat, double lon) =>
        body.ocean ? Math.Max(0, body.TerrainAltitude(lat, lon, true)) : body.TerrainAltitude(lat, lon, true);

    // How high the craft's pod is over the ground when it stands on its legs.
    public const double Standing = 2.8;

    // A small craft at a place: the pod at alt, moving over the ground at speed (m/s) towards
    // heading (degrees from north). It becomes the active craft.
    public static Vessel Craft(CelestialBody body, double lat, double lon, double alt, double speed, double heading = 90)
    {
        Vessel v = Vessel.Create("Weather Test", body, lat, lon, alt);
        v.landedAt = lat == CentreLat && lon == CentreLon && body.isHomeWorld ? "LaunchPad" : "";
        v.AddPart("mk1pod", "Command Pod", Vector3.zero, 0.84f);
        v.AddPart("liquidEngine", "Engine", new Vector3(0, -1.4f, 0), 1.25f).AddModule<ModuleEngines>().maxThrust = 215f;
        Part wing = v.AddPart("wingConnector", "Wing", new Vector3(2f, -0.6f, 0), 0.2f);
        wing.AddModule<ModuleLiftingSurface>().deflectionLiftCoeff = 2f;
        wing.halfSize = 0.6f;
        v.AddPart("elevon", "Control Surface", new Vector3(3.4f, -0.6f, 0), 0.05f).AddModule<ModuleControlSurface>().deflectionLiftCoeff = 0.5f;
        Part panel = v.AddPart("solarPanels", "Solar Panel", new Vector3(-1.4f, 0.3f, 0), 0.05f);
        panel.halfSize = 0.5f;
        panel.AddModule<ModuleDeployablePart>().deployState = ModuleDeployablePart.DeployState.EXTENDED;
        foreach (float x in new[] { -1.2f, 1.2f })
        {
            Part leg = v.AddPart("landingLeg", "Landing Leg", new Vector3(x, -2.5f, 0), 0.05f);
            leg.halfSize = 0.3f;
            leg.AddModule<ModuleWheelBase>().wheelType = WheelType.LEG;
        }
        // A light part with its lamp on, a spotlight of 20 m.
        var lamp = new GameObject("Light");
        lamp.transform.SetParent(v.AddPart("spotLight1", "Illuminator", new Vector3(0, 0.4f, 0.8f), 0.015f).transform, false);
        Light light = lamp.AddComponent<Light>();
        light.type = LightType.Spot;
        light.range = 20f;
        Vector3d up = body.GetRelSurfaceNVector(lat, lon);
        Vector3d east = (body.GetRelSurfaceNVector(lat, lon + 1e-4) - up).normalized, north = Vector3d.Cross(east, up);
        double h = heading * Math.PI / 180;
        v.srf_velocity = (north * Math.Cos(h) + east * Math.Sin(h)) * speed;
        FlightGlobals.SetActiveVessel(v);
        return v;
    }
}
