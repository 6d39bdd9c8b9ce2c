// Stand-in for Ferram Aerospace Research (FAR), the aerodynamics mod: FARAtmosphere, where another
// mod sets the wind function, and FAR's own drag, which replaces the game's for every part through
// ModularFlightIntegrator's aerodynamics override and works with the part's velocity less that wind.
using System;
using ModularFI;
using UnityEngine;

namespace FerramAerospaceResearch
{
    public static class FARAtmosphere
    {
        static Func<CelestialBody, Part, Vector3, Vector3> wind;

        // The wind (world axes, m/s) at a part or a point; still air until a function is set.
        public static void SetWindFunction(Func<CelestialBody, Part, Vector3, Vector3> function) { wind = function; }

        public static Vector3 GetWind(CelestialBody body, Part part, Vector3 position) =>
            wind != null ? wind(body, part, position) : Vector3.zero;
    }

    // FAR's start: takes over the parts' aerodynamics.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class FARLoad : MonoBehaviour
    {
        void Awake() { ModularFlightIntegrator.RegisterUpdateAerodynamicsOverride(FARAero.UpdateAerodynamics); }
    }

    public static class FARAero
    {
        // Each part's drag: its velocity through the air (the rigidbody's plus the frame's, less the
        // wind there) into dragVector, and q·CdA with a drag coefficient that rises through Mach 1.
        public static void UpdateAerodynamics(ModularFlightIntegrator fi, Part part)
        {
            Vessel v = part.vessel;
            if (part.rb == null || v == null || v.mainBody == null) return;
            CelestialBody b = v.mainBody;
            Vector3 at = part.transform.position;
            Vector3 air = part.rb.velocity + Krakensbane.GetFrameVelocityV3f() - FARAtmosphere.GetWind(b, part, at);
            float speed = air.magnitude;
            part.dragVector = air;
            part.dragVectorDir = speed > 1e-4f ? air / speed : Vector3.zero;
            double alt = b.GetAltitude(at), p = b.GetPressure(alt);
            double rho = p > 0 ? b.GetDensity(p, b.GetTemperature(alt)) : 0;
            double sound = b.GetSpeedOfSound(p, rho), mach = sound > 0 ? speed / sound : 0;
            double cd = 0.8 + 0.7 * Math.Exp(-(mach - 1) * (mach - 1) / 0.08);
            part.dragScalar = (float)(0.5 * rho * speed * speed / 1000.0 * part.dragArea * cd);
            if (part.dragScalar > 0f)
                part.AddForceAtPosition(-part.dragVectorDir * part.dragScalar, part.partTransform.TransformPoint(part.CoPOffset));
        }
    }
}
