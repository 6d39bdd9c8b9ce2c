// Stand-in for the game's parts (Part, AvailablePart) and part modules (PartModule, PartModuleList):
// a part is a child GameObject of its craft with a rigidbody, a mass, its modules, the drag the
// FlightIntegrator works out, a skin temperature, and a record of the forces put on it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Part : MonoBehaviour
{
    static uint lastFlightID;

    public Vessel vessel;
    public AvailablePart partInfo;
    public uint flightID = ++lastFlightID;
    public float mass;                        // t
    public float resourceMass;                // t of fuel and the like
    public PartModuleList Modules = new PartModuleList();
    public Rigidbody rb;

    // Drag, set each physics step by FlightIntegrator.UpdateAerodynamics.
    public Vector3 dragVector;                // the velocity through the air, m/s
    public Vector3 dragVectorDir;
    public float dragScalar;                  // the drag force, kN
    public float dragArea = 1f;               // drag coefficient times frontal area, m²
    public Vector3 CoPOffset, CoLOffset;      // centres of pressure and lift, in the part's frame

    public double skinTemperature = 288, skinMaxTemp = 2400;
    public double skinExposedArea = 4, radiativeArea = 6;   // m²
    public double crashTolerance = 9;         // m/s
    public float halfSize = 1f;               // m, half the part's size
    internal bool wasWet;

    Vector3d force;
    float forceStep = -1f;

    void Awake()
    {
        rb = gameObject.AddComponent<Rigidbody>();
        gameObject.AddComponent<Collider>();
    }

    public Transform partTransform => transform;

    public float GetResourceMass() => resourceMass;

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t) return t;
        return null;
    }

    // Adds a module (the start-up builds craft with it).
    public T AddModule<T>() where T : PartModule
    {
        T m = gameObject.AddComponent<T>();
        m.part = this;
        m.moduleName = typeof(T).Name;
        Modules.Add(m);
        return m;
    }

    // How much of the part is under the water (0..1), the part taken as halfSize either side of
    // its middle.
    public double submergedPortion
    {
        get
        {
            CelestialBody b = vessel != null ? vessel.mainBody : null;
            if (b == null || !b.ocean) return 0;
            Vector3d at = transform.position;
            if (b.TerrainAltitude(b.GetLatitude(at), b.GetLongitude(at), true) >= 0) return 0;
            return Math.Max(0, Math.Min(1, 0.5 - b.GetAltitude(at) / (2 * halfSize)));
        }
    }

    public bool WaterContact => submergedPortion > 0;

    // Forces (kN) put on the part in the latest physics step that had any.
    public Vector3d Force => forceStep == Time.fixedTime ? force : Vector3d.zero;

    public void AddForce(Vector3d f)
    {
        if (forceStep != Time.fixedTime) { forceStep = Time.fixedTime; force = Vector3d.zero; }
        force += f;
    }

    // The stand-in keeps no spin, so a force off the middle counts as the same push.
    public void AddForceAtPosition(Vector3d f, Vector3d at) => AddForce(f);
}

// What the part is, as the parts list gives it.
public class AvailablePart
{
    public string name = "";
    public string title = "";
}

public class PartModule : MonoBehaviour
{
    Part host;
    public string moduleName = "";
    public bool isEnabled = true;

    public Part part
    {
        get { if (host == null) host = GetComponent<Part>(); return host; }
        set => host = value;
    }

    public Vessel vessel => part != null ? part.vessel : null;
}

public class PartModuleList : List<PartModule> { }
