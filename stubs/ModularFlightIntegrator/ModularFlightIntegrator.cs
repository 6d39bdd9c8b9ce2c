// Stand-in for ModularFlightIntegrator, the mod through which other mods take over parts of the
// game's flight integrator: its integrator replaces the game's on every craft, and one mod at a time
// may put its own aerodynamics (updateAerodynamicsOverride) in place of the game's for each part.
using System;
using UnityEngine;

namespace ModularFI
{
    public class ModularFlightIntegrator : FlightIntegrator
    {
        // The one override of each part's aerodynamics; null: the game's own.
        public static Action<ModularFlightIntegrator, Part> updateAerodynamicsOverride;

        // The first mod to ask gets the slot; a later one is refused.
        public static bool RegisterUpdateAerodynamicsOverride(Action<ModularFlightIntegrator, Part> action)
        {
            if (updateAerodynamicsOverride != null) return false;
            updateAerodynamicsOverride = action;
            return true;
        }

        protected override void UpdateAerodynamics(Part part)
        {
            if (updateAerodynamicsOverride != null) updateAerodynamicsOverride(this, part);
            else base.UpdateAerodynamics(part);
        }
    }

    // Puts this integrator in place of the game's on each craft in flight.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class ModularFlightIntegratorSwap : MonoBehaviour
    {
        void Start() => Swap();
        void Update() => Swap();

        static void Swap()
        {
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                FlightIntegrator fi = v != null ? v.GetComponent<FlightIntegrator>() : null;
                if (fi == null || fi is ModularFlightIntegrator) continue;
                GameObject go = fi.gameObject;
                DestroyImmediate(fi);
                go.AddComponent<ModularFlightIntegrator>();
            }
        }
    }
}
