// Stand-in for the game's flight services: FlightGlobals (worlds and craft), FlightIntegrator (each
// part's drag and skin heat per physics step), Krakensbane (the frame velocity), the clock
// (Planetarium, TimeWarp), the Sun and its light, the flight camera (FlightCamera with the scene
// camera "Camera 00", CameraManager, MapView), FloatingOrigin and FlightDriver's pause.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FlightGlobals
{
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    static readonly List<Vessel> loaded = new List<Vessel>();
    static Vessel active;

    public static Vessel ActiveVessel => active != null ? active : null;
    public static bool ready => HighLogic.LoadedSceneIsFlight && ActiveVessel != null && ActiveVessel.loaded && ActiveVessel.mainBody != null;

    // The loaded craft (the list is refilled on each read).
    public static List<Vessel> VesselsLoaded
    {
        get
        {
            loaded.Clear();
            foreach (Vessel v in Vessels) if (v != null && v.loaded) loaded.Add(v);
            return loaded;
        }
    }

    // The world the active craft is at; the home world without one.
    public static CelestialBody currentMainBody => ActiveVessel != null && ActiveVessel.mainBody != null ? ActiveVessel.mainBody : GetHomeBody();

    public static CelestialBody GetHomeBody()
    {
        foreach (CelestialBody b in Bodies) if (b != null && b.isHomeWorld) return b;
        return null;
    }

    public static void SetActiveVessel(Vessel v) { active = v; }

    public static Vessel FindVessel(Guid id)
    {
        foreach (Vessel v in Vessels) if (v != null && v.id == id) return v;
        return null;
    }

    // The world whose sphere of influence holds the point (the smallest such; the nearest of equals).
    public static CelestialBody getMainBody(Vector3d pos)
    {
        CelestialBody best = null;
        double bestSoi = double.PositiveInfinity, bestDistance = double.PositiveInfinity;
        foreach (CelestialBody b in Bodies)
        {
            if (b == null) continue;
            double d = (pos - b.position).magnitude;
            if (d > b.sphereOfInfluence) continue;
            if (best == null || b.sphereOfInfluence < bestSoi || (b.sphereOfInfluence == bestSoi && d < bestDistance))
            { best = b; bestSoi = b.sphereOfInfluence; bestDistance = d; }
        }
        return best;
    }

    public static Vector3 getUpAxis(CelestialBody body, Vector3d pos) => (Vector3)(pos - body.position).normalized;

    // Gravity and the world's spin at a point (m/s²).
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        CelestialBody b = getMainBody(pos);
        return b != null ? b.Gee(pos) : Vector3d.zero;
    }

    internal static void Register(CelestialBody b)
    {
        if (!Bodies.Contains(b)) Bodies.Add(b);
        b.flightGlobalsIndex = Bodies.IndexOf(b);
        if (Physics.Hook == null) Physics.Hook = Ground.Raycast;
    }

    internal static void Unregister(CelestialBody b) { Bodies.Remove(b); }
    internal static void Register(Vessel v) { if (!Vessels.Contains(v)) Vessels.Add(v); }
    internal static void Unregister(Vessel v) { Vessels.Remove(v); if (ReferenceEquals(active, v)) active = null; }
}

// Ray casts against the worlds' ground (layer 15) and the parts (layer 0, each a ball of its size).
internal static class Ground
{
    internal static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit)
    {
        hit = default;
        float best = float.PositiveInfinity;
        if ((layerMask & 1) != 0)
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null || !v.loaded) continue;
                foreach (Part p in v.parts)
                {
                    if (p == null) continue;
                    Vector3 c = p.transform.position - origin;
                    float along = Vector3.Dot(c, direction), miss = c.sqrMagnitude - along * along, r2 = p.halfSize * p.halfSize;
                    if (miss > r2) continue;
                    float t = along - Mathf.Sqrt(r2 - miss);
                    if (t < 0f || t > maxDistance || t >= best) continue;
                    best = t;
                    Vector3 at = origin + direction * t;
                    hit = new RaycastHit { point = at, normal = (at - p.transform.position).normalized, distance = t, collider = p.GetComponent<Collider>() };
                }
            }
        CelestialBody b = FlightGlobals.getMainBody(origin);
        if ((layerMask & (1 << 15)) != 0 && b != null && b.pqsController != null)
        {
            // Marches down the ray to where it goes below the ground, then halves in on it.
            Vector3d o = origin, d = direction;
            double step = Math.Max(1.0, Math.Min(maxDistance, best) / 256.0), last = Above(b, o);
            if (last > 0)
                for (double t = step; t <= Math.Min(maxDistance, best) + step * 0.5; t += step)
                {
                    double now = Above(b, o + d * t);
                    if (now > 0) { last = now; continue; }
                    double lo = t - step, hi = t;
                    for (int i = 0; i < 30; i++) { double mid = 0.5 * (lo + hi); if (Above(b, o + d * mid) > 0) lo = mid; else hi = mid; }
                    if (hi > maxDistance || hi >= best) break;
                    Vector3d at = o + d * hi;
                    hit = new RaycastHit { point = (Vector3)at, normal = Normal(b, at), distance = (float)hi, collider = b.pqsController.GetComponent<Collider>() };
                    best = (float)hi;
                    break;
                }
        }
        return best < float.PositiveInfinity;
    }

    static double Above(CelestialBody b, Vector3d p) =>
        b.GetAltitude(p) - b.TerrainAltitude(b.GetLatitude(p), b.GetLongitude(p), true);

    // The ground's slope from its heights a metre either way.
    static Vector3 Normal(CelestialBody b, Vector3d at)
    {
        double lat = b.GetLatitude(at), lon = b.GetLongitude(at), deg = 180.0 / Math.PI / b.Radius;
        double dLon = deg / Math.Max(0.01, Math.Cos(lat * Math.PI / 180.0));
        Vector3d p = b.GetWorldSurfacePosition(lat, lon, b.TerrainAltitude(lat, lon, true));
        Vector3d n = b.GetWorldSurfacePosition(lat + deg, lon, b.TerrainAltitude(lat + deg, lon, true)) - p;
        Vector3d e = b.GetWorldSurfacePosition(lat, lon + dLon, b.TerrainAltitude(lat, lon + dLon, true)) - p;
        Vector3d up = (at - b.position).normalized, normal = Vector3d.Cross(e, n).normalized;
        if (Vector3d.Dot(normal, up) < 0) normal = -normal;
        return (Vector3)normal;
    }
}

// One per craft: works out each part's drag and skin heat every physics step.
public class FlightIntegrator : MonoBehaviour
{
    Vessel vessel;

    void FixedUpdate()
    {
        if (vessel == null) vessel = GetComponent<Vessel>();
        if (vessel == null || vessel.packed || vessel.mainBody == null) return;
        double rho = vessel.atmDensity, air = vessel.atmosphericTemperature;
        foreach (Part p in vessel.parts)
        {
            if (p == null) continue;
            UpdateAerodynamics(p);
            UpdateSkin(p, rho, air, TimeWarp.fixedDeltaTime);
        }
    }

    // The part's velocity through the air (its rigidbody's plus the frame's) is stored in
    // dragVector; the drag force follows from it. Aero.cs patches the store; virtual, as
    // ModularFlightIntegrator replaces it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateAerodynamics(Part part)
    {
        if (part.rb == null || part.vessel == null || part.vessel.mainBody == null) return;
        part.dragVector = part.rb.velocity + (Vector3)Krakensbane.GetFrameVelocity();
        float speed = part.dragVector.magnitude;
        part.dragVectorDir = speed > 1e-4f ? part.dragVector / speed : Vector3.zero;
        CelestialBody b = part.vessel.mainBody;
        double alt = b.GetAltitude(part.transform.position), p = b.GetPressure(alt);
        double rho = p > 0 ? b.GetDensity(p, b.GetTemperature(alt)) : 0;
        part.dragScalar = (float)(0.5 * rho * speed * speed / 1000.0 * part.dragArea);
        if (part.dragScalar > 0f)
            part.AddForceAtPosition(-part.dragVectorDir * part.dragScalar, part.partTransform.TransformPoint(part.CoPOffset));
    }

    // The skin warms towards the air's temperature at rest against it (the air's own plus v²/2cp),
    // faster in thicker air.
    void UpdateSkin(Part part, double rho, double air, float dt)
    {
        if (rho <= 0 || dt <= 0) return;
        double v = part.dragVector.magnitude;
        double target = air + v * v / (2 * 1004.0);
        double tau = 60.0 / (0.05 + rho / 1.225);
        part.skinTemperature += (target - part.skinTemperature) * (1 - Math.Exp(-dt / tau));
    }
}

// The frame velocity: the stand-in's world does not move with the craft, so the frame is at rest.
public static class Krakensbane
{
    static Vector3d frame = Vector3d.zero;
    public static Vector3d GetFrameVelocity() => frame;
    public static Vector3 GetFrameVelocityV3f() => (Vector3)frame;
}

// The game clock and the Sun: universal time advances with the frames (times the warp) while a
// scene runs; the Sun is turned round the main world once per solar day.
public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    static double ut;

    CelestialBody pivot;
    double fromUt, fromLat, fromLon, distance;

    public static double GetUniversalTime() => ut;
    public static void SetUniversalTime(double t) { ut = t; if (fetch != null) fetch.Turn(); }

    void Awake() { fetch = this; }
    void OnDestroy() { if (fetch == this) fetch = null; }

    void Update()
    {
        ut += TimeWarp.deltaTime;
        Turn();
    }

    void Turn()
    {
        CelestialBody main = FlightGlobals.currentMainBody;
        if (Sun == null || main == null || main == Sun || main.solarDayLength <= 0) return;
        if (main != pivot)
        {
            pivot = main; fromUt = ut;
            fromLat = main.GetLatitude(Sun.position); fromLon = main.GetLongitude(Sun.position);
            distance = (Sun.position - main.position).magnitude;
        }
        double lon = fromLon - 360.0 * (ut - fromUt) / main.solarDayLength;
        Sun.position = main.GetWorldSurfacePosition(fromLat, lon, distance - main.Radius);
    }
}

// Time warp: on-rails rates; above 1 the loaded craft are packed (no physics).
public class TimeWarp : MonoBehaviour
{
    public static TimeWarp fetch;
    public float[] warpRates = { 1f, 5f, 10f, 50f, 100f, 1000f, 10000f, 100000f };
    static int index;

    public static int CurrentRateIndex => index;
    public static float CurrentRate => fetch != null ? fetch.warpRates[index] : 1f;
    // Game seconds per frame and per physics step.
    public static float deltaTime => Time.deltaTime * CurrentRate;
    public static float fixedDeltaTime => Time.fixedDeltaTime;

    void Awake() { fetch = this; index = 0; }
    void OnDestroy() { if (fetch == this) { fetch = null; index = 0; } }

    public static void SetRate(int rateIndex, bool instant)
    {
        if (fetch == null) return;
        index = Math.Max(0, Math.Min(fetch.warpRates.Length - 1, rateIndex));
        foreach (Vessel v in FlightGlobals.VesselsLoaded) v.packed = index > 0;
    }
}

// The sunlight: a directional light that shines from the Sun towards the scene's camera.
public class Sun : MonoBehaviour
{
    public static Sun Instance;
    public Light sunLight;

    void Awake()
    {
        Instance = this;
        sunLight = GetComponent<Light>() ?? gameObject.AddComponent<Light>();
        sunLight.type = LightType.Directional;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    void LateUpdate()
    {
        CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
        if (sun == null) return;
        Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        Vector3d target = cam != null ? (Vector3d)cam.transform.position : Vector3d.zero;
        Vector3d way = target - sun.position;
        if (way.sqrMagnitude > 0) transform.rotation = Quaternion.LookRotation((Vector3)way.normalized);
    }
}

// The flight camera: its pivot follows the active craft and the scene camera ("Camera 00") looks at
// it from distance metres, camHdg (from north, radians) and camPitch (above the horizon).
public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    public float distance = 30f, camHdg, camPitch = 0.3f;

    void Awake() { fetch = this; }
    void OnDestroy() { if (fetch == this) fetch = null; }

    // Makes the pivot and the scene camera under it.
    public static FlightCamera Create()
    {
        var pivot = new GameObject("FlightCamera");
        var fc = pivot.AddComponent<FlightCamera>();
        var go = new GameObject("Camera 00");
        go.tag = "MainCamera";
        go.transform.SetParent(pivot.transform, false);
        fc.mainCamera = go.AddComponent<Camera>();
        fc.Follow();
        return fc;
    }

    public Transform GetPivot() => transform;

    void LateUpdate() { Follow(); }

    internal void Follow()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null || v.mainBody == null || mainCamera == null) return;
        transform.position = (Vector3)v.CoMD;
        Vector3 up = v.upAxis, spin = v.mainBody.transform.up;
        Vector3 north = spin - up * Vector3.Dot(spin, up);
        north = north.sqrMagnitude > 1e-8f ? north.normalized : Vector3.Cross(up, Vector3.right).normalized;
        Vector3 east = Vector3.Cross(up, north);
        Vector3 away = (north * Mathf.Cos(camHdg) + east * Mathf.Sin(camHdg)) * Mathf.Cos(camPitch) + up * Mathf.Sin(camPitch);
        Transform t = mainCamera.transform;
        t.position = transform.position + away * distance;
        t.rotation = Quaternion.LookRotation(-away, up);
    }
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance;
    public CameraMode currentCameraMode = CameraMode.Flight;

    void Awake() { Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
}

public static class MapView
{
    public static bool MapIsEnabled { get; set; }
}

// Particle systems that move with the floating origin (the stand-in's origin never shifts).
public static class FloatingOrigin
{
    public static readonly List<ParticleSystem> ParticleSystems = new List<ParticleSystem>();
    public static void RegisterParticleSystem(ParticleSystem ps) { if (ps != null && !ParticleSystems.Contains(ps)) ParticleSystems.Add(ps); }
    public static void UnregisterParticleSystem(ParticleSystem ps) { ParticleSystems.Remove(ps); }
}

// The pause: stops the clock and tells the game. In flight, Escape pauses and the next Escape goes on.
public class FlightDriver : MonoBehaviour
{
    public static bool Pause { get; private set; }

    void Update() { if (Input.GetKeyDown(KeyCode.Escape)) SetPause(!Pause); }

    public static void SetPause(bool pause)
    {
        if (Pause == pause) return;
        Pause = pause;
        Time.timeScale = pause ? 0f : 1f;
        if (pause) GameEvents.onGamePause.Fire(); else GameEvents.onGameUnpause.Fire();
    }
}
