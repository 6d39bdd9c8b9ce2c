// Stand-in for the game's craft (Vessel) and its action groups: a GameObject whose parts are child
// GameObjects. Place, height and air are read from where the craft is; it keeps to the course
// (velocity over the ground) it is given, holding its height above the ground while it is landed,
// and gives its parts' rigidbodies that velocity. It has no flight model: forces on parts are
// recorded on the parts (Part.Force), not flown.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Vessel : MonoBehaviour
{
    static uint lastPersistent = 1000;

    public string vesselName = "";
    public Guid id = Guid.NewGuid();
    public uint persistentId = ++lastPersistent;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public bool loaded = true;
    public bool packed;
    public bool Landed, Splashed;
    public string landedAt = "";
    public ActionGroupList ActionGroups = new ActionGroupList();

    Vector3d velocity;

    void Awake() { FlightGlobals.Register(this); }
    void OnDestroy() { FlightGlobals.Unregister(this); }

    // The factory the start-up calls: an empty craft at a place, standing upright there.
    public static Vessel Create(string name, CelestialBody body, double lat, double lon, double alt)
    {
        var go = new GameObject(name);
        var v = go.AddComponent<Vessel>();
        v.vesselName = name;
        v.mainBody = body;
        go.transform.position = (Vector3)body.GetWorldSurfacePosition(lat, lon, alt);
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, (Vector3)body.GetRelSurfaceNVector(lat, lon));
        go.AddComponent<FlightIntegrator>();
        return v;
    }

    // Adds a part at a place in the craft's own frame; the first part is the root.
    public Part AddPart(string name, string title, Vector3 localPosition, float mass)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = localPosition;
        var p = go.AddComponent<Part>();
        p.vessel = this;
        p.mass = mass;
        p.partInfo = new AvailablePart { name = name, title = title };
        if (mainBody != null) p.skinTemperature = atmosphericTemperature;
        parts.Add(p);
        if (rootPart == null) rootPart = p;
        p.rb.velocity = (Vector3)(velocity - Krakensbane.GetFrameVelocity());
        Ground();
        return p;
    }

    public string GetDisplayName() => vesselName;
    public Vector3d GetWorldPos3D() => transform.position;

    // The centre of mass: the parts' positions weighed by their mass.
    public Vector3d CoMD
    {
        get
        {
            Vector3d sum = Vector3d.zero; double m = 0;
            foreach (Part p in parts)
            {
                if (p == null) continue;
                double w = Math.Max(1e-6, p.mass + p.GetResourceMass());
                sum += (Vector3d)p.transform.position * w; m += w;
            }
            return m > 0 ? sum / m : (Vector3d)transform.position;
        }
    }

    public double latitude => mainBody != null ? mainBody.GetLatitude(CoMD) : 0;
    public double longitude => mainBody != null ? mainBody.GetLongitude(CoMD) : 0;
    public double altitude => mainBody != null ? mainBody.GetAltitude(CoMD) : 0;
    // The ground's height under the craft (below 0 under the sea).
    public double terrainAltitude => mainBody != null ? mainBody.TerrainAltitude(latitude, longitude, true) : 0;
    // Height above the ground, or above the water where there is sea.
    public double heightFromTerrain
    {
        get
        {
            double t = terrainAltitude;
            return altitude - (mainBody != null && mainBody.ocean ? Math.Max(0, t) : t);
        }
    }

    public Vector3 upAxis => mainBody != null ? (Vector3)(CoMD - mainBody.position).normalized : Vector3.up;

    // Velocity over the ground (the world holds still under the craft); setting it steers the craft.
    public Vector3d srf_velocity
    {
        get => velocity;
        set { velocity = value; foreach (Part p in parts) if (p != null && p.rb != null) p.rb.velocity = (Vector3)(value - Krakensbane.GetFrameVelocity()); }
    }

    public double srfSpeed => velocity.magnitude;
    public double verticalSpeed => Vector3d.Dot(velocity, (Vector3d)upAxis);
    public bool LandedOrSplashed => Landed || Splashed;

    // The air at the craft.
    public double staticPressurekPa => mainBody != null ? mainBody.GetPressure(altitude) : 0;
    public double atmosphericTemperature
    {
        get
        {
            if (mainBody == null) return 4;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            double day = 0.5;
            if (sun != null && sun != mainBody)
                day = Math.Max(0, Math.Min(1, 0.5 + 0.5 * Vector3d.Dot((Vector3d)upAxis, (sun.position - CoMD).normalized)));
            return mainBody.Temperature(altitude, latitude, day);
        }
    }
    public double atmDensity => mainBody != null ? mainBody.GetDensity(staticPressurekPa, atmosphericTemperature) : 0;
    public double dynamicPressurekPa => 0.5 * atmDensity * velocity.sqrMagnitude / 1000.0;

    // The craft's extent in its own frame, each part taken as a 2 m box.
    public Vector3 vesselSize
    {
        get
        {
            if (parts.Count == 0) return Vector3.zero;
            Vector3 min = Vector3.one * float.MaxValue, max = -min;
            foreach (Part p in parts)
            {
                if (p == null) continue;
                Vector3 l = transform.InverseTransformPoint(p.transform.position);
                min = Vector3.Min(min, l - Vector3.one * p.halfSize);
                max = Vector3.Max(max, l + Vector3.one * p.halfSize);
            }
            return max - min;
        }
    }

    void FixedUpdate()
    {
        if (mainBody == null || packed) return;
        float dt = TimeWarp.fixedDeltaTime;
        if (velocity.sqrMagnitude > 0 && dt > 0)
        {
            Vector3d to = (Vector3d)transform.position + velocity * dt;
            if (LandedOrSplashed)
            {
                // A craft on the ground rolls over it: same height above the ground or water.
                double above = heightFromTerrain;
                Vector3d com = CoMD, next = com + velocity * dt;
                double lat = mainBody.GetLatitude(next), lon = mainBody.GetLongitude(next);
                double t = mainBody.TerrainAltitude(lat, lon, true);
                if (mainBody.ocean) t = Math.Max(0, t);
                to = mainBody.GetWorldSurfacePosition(lat, lon, t + above) - (com - (Vector3d)transform.position);
            }
            transform.position = (Vector3)to;
        }
        Vector3 rv = (Vector3)(velocity - Krakensbane.GetFrameVelocity());
        foreach (Part p in parts)
        {
            if (p == null) continue;
            if (p.rb != null) p.rb.velocity = rv;
            bool wet = p.WaterContact;
            // A part that meets the water faster than it can take.
            if (wet && !p.wasWet && srfSpeed > p.crashTolerance)
                GameEvents.onCrashSplashdown.Fire(new EventReport(p, "splashed down"));
            p.wasWet = wet;
        }
        Ground();
    }

    // Landed or splashed: the lowest part within its size of the ground, or touching the water (so a
    // craft coming down is held only once it meets the sea, and its splashdown fires).
    void Ground()
    {
        if (mainBody == null) return;
        bool landed = false, splashed = false;
        foreach (Part p in parts)
        {
            if (p == null) continue;
            Vector3d at = p.transform.position;
            double lat = mainBody.GetLatitude(at), lon = mainBody.GetLongitude(at), alt = mainBody.GetAltitude(at);
            double ground = mainBody.TerrainAltitude(lat, lon, true);
            bool sea = mainBody.ocean && ground < 0;
            if (alt - (sea ? 0 : ground) > p.halfSize + (sea ? 0.001 : 0.5)) continue;
            if (sea) splashed = true; else landed = true;
        }
        Landed = landed && !splashed;
        Splashed = splashed;
    }
}

// The craft's action groups, as flags that are on or off.
[Flags]
public enum KSPActionGroup { None = 0, SAS = 16 }

public class ActionGroupList
{
    KSPActionGroup on;
    public bool this[KSPActionGroup group] => (on & group) == group && group != KSPActionGroup.None;
    public void SetGroup(KSPActionGroup group, bool active) { if (active) on |= group; else on &= ~group; }
}
