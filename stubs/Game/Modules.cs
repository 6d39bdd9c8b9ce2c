// Stand-in for the game's part modules that the plug-in names: wings and control surfaces (their lift
// and drag each physics step, from the part's velocity and Krakensbane's frame velocity), engines,
// deployable panels (which break), and wheels (grounded or not, with their wheel controller).
using System;
using UnityEngine;

// A wing: lift across and drag along its velocity through the air. The surface's normal is the
// part's forward axis; deflectionLiftCoeff is its lifting area (m²).
public class ModuleLiftingSurface : PartModule
{
    public float deflectionLiftCoeff = 1f;
    public Vector3 liftForce, dragForce;      // kN, this step
    public Vector3 airVelocity;               // the velocity through the air it worked with

    // Declared on this type itself (Aero.cs patches it): reads the frame velocity here.
    void FixedUpdate()
    {
        Part p = part;
        if (p == null || p.rb == null || vessel == null || vessel.packed) return;
        Vector3 velocity = p.rb.velocity + Krakensbane.GetFrameVelocityV3f();
        Lift(velocity, transform.forward);
    }

    // Flat-plate lift and drag: lift q·S·sin 2α across the flow, drag q·S·(0.02 + 2 sin²α) along it.
    protected void Lift(Vector3 velocity, Vector3 normal)
    {
        airVelocity = velocity;
        liftForce = dragForce = Vector3.zero;
        float speed = velocity.magnitude;
        Vessel v = vessel;
        if (speed < 0.01f || v == null || v.mainBody == null) return;
        Vector3 dir = velocity / speed;
        float sinA = Vector3.Dot(dir, normal), cosA = Mathf.Sqrt(Mathf.Max(0f, 1f - sinA * sinA));
        float qS = (float)(0.5 * v.atmDensity * speed * speed / 1000.0) * deflectionLiftCoeff;
        Vector3 across = normal - dir * sinA;
        if (across.sqrMagnitude > 1e-8f) liftForce = -across.normalized * (qS * 2f * sinA * cosA);
        dragForce = -dir * (qS * (0.02f + 2f * sinA * sinA));
        part.AddForceAtPosition(liftForce, part.partTransform.TransformPoint(part.CoLOffset));
        part.AddForceAtPosition(dragForce, part.partTransform.TransformPoint(part.CoPOffset));
    }
}

// A control surface: a wing whose normal is turned by its deflection (degrees, about the part's
// right axis).
public class ModuleControlSurface : ModuleLiftingSurface
{
    public float deflection;
    public float ctrlSurfaceRange = 15f;

    // Declared on this type itself (Aero.cs patches it): reads the frame velocity here.
    void FixedUpdate()
    {
        Part p = part;
        if (p == null || p.rb == null || vessel == null || vessel.packed) return;
        Vector3 velocity = p.rb.velocity + Krakensbane.GetFrameVelocityV3f();
        float d = Mathf.Clamp(deflection, -ctrlSurfaceRange, ctrlSurfaceRange);
        Lift(velocity, Quaternion.AngleAxis(d, transform.right) * transform.forward);
    }
}

// An engine: thrust along the part's up axis at the throttle while it is lit.
public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public float maxThrust = 100f;            // kN
    public float currentThrottle;             // 0..1
    public float finalThrust;                 // kN, this step

    void FixedUpdate()
    {
        finalThrust = EngineIgnited && isEnabled ? maxThrust * Mathf.Clamp01(currentThrottle) : 0f;
        if (finalThrust > 0f && part != null) part.AddForce((Vector3d)(transform.up * finalThrust));
    }
}

// A solar panel or radiator that opens out; extended ones can be broken.
public class ModuleDeployablePart : PartModule
{
    public enum DeployState { RETRACTED, EXTENDING, EXTENDED, RETRACTING, BROKEN }
    public DeployState deployState = DeployState.RETRACTED;
    public bool isBreakable = true;

    public void breakPanels()
    {
        if (deployState == DeployState.BROKEN) return;
        deployState = DeployState.BROKEN;
        Debug.Log("[Part] " + (part != null && part.partInfo != null ? part.partInfo.title : name) + " broke its panels");
    }
}

public enum WheelType { FREE, MOTORIZED, LEG }

// A wheel or landing leg: grounded while its hub is within its radius of the ground.
public class ModuleWheelBase : PartModule
{
    public WheelType wheelType = WheelType.FREE;
    public float radius = 0.3f;
    public bool isGrounded;
    public KSPWheelController Wheel = new KSPWheelController();

    void FixedUpdate()
    {
        Vessel v = vessel;
        isGrounded = false;
        if (v == null || v.mainBody == null || part == null) return;
        CelestialBody b = v.mainBody;
        Vector3d at = transform.position;
        double lat = b.GetLatitude(at), lon = b.GetLongitude(at);
        double gap = b.GetAltitude(at) - b.TerrainAltitude(lat, lon, true);
        isGrounded = gap <= radius + 0.25;
        Wheel.wheelCollider.radius = radius;
        Wheel.currentState.grounded = isGrounded;
        Vector3 up = FlightGlobals.getUpAxis(b, at);
        var hit = Wheel.currentState.hit;
        hit.point = transform.position - up * (float)gap;
        hit.normal = up;
        Wheel.currentState.hit = hit;
        // Rolling without slip: the tread moves with the ground speed.
        Vector3 along = part.rb != null ? part.rb.velocity + Krakensbane.GetFrameVelocityV3f() : (Vector3)v.srf_velocity;
        along -= up * Vector3.Dot(along, up);
        Wheel.currentState.angularVelocity = isGrounded && radius > 0 ? along.magnitude / radius : 0f;
    }
}

// The wheel's own physics: its collider's size and its state this step.
public class KSPWheelController
{
    public class Tyre { public float radius; }
    public class State
    {
        public bool grounded;
        public RaycastHit hit;
        public float angularVelocity;         // rad/s
    }

    public Tyre wheelCollider = new Tyre();
    public State currentState = new State();
}
