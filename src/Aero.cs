using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace NaturalWeather
{
    // Lets the weather's wind act on craft: the air velocity the game's drag and lift work with has
    // the local wind taken off, and FAR, where it is installed, is handed the wind as well. Nothing
    // happens while the weather is off or its wind is not to push craft.
    internal static class Aero
    {
        public static string Report = "";
        // What FAR said when it was offered the weather's wind.
        public static string FarReport = "";
        private static bool started;

        // Whether another mod puts its own wind into the game's aerodynamics (through
        // ModularFlightIntegrator); looked up again at most every five seconds.
        private static bool others;
        private static float othersAt = -1f;
        private static bool saidOthers;

        public static void Start()
        {
            // FAR is handed the wind first; that needs no Harmony. The drag and lift patches below
            // need the Harmony library and are only tried when it is loaded.
            if (started) return; started = true; Far();
            if (!HarmonyThere()) { Report = "Wind cannot move craft here: the Harmony mod (HarmonyKSP) is not installed."; Weather.Log(Report); return; }
            try { Report = Patches.Apply(); Weather.Log(Report); }
            catch (Exception e) { Report = "Wind cannot move craft: the game's aerodynamics could not be changed (" + e.GetType().Name + ")."; Weather.Log(Report + " " + e); }
        }

        // FerramAerospaceResearch, if it is there: hands its aerodynamics the weather's wind through
        // FARAtmosphere.SetWindFunction.
        private static void Far()
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (var i = 0; i < assemblies.Length; i++)
                {
                    // Returns null rather than throwing when FAR is not loaded.
                    var type = assemblies[i].GetType("FerramAerospaceResearch.FARAtmosphere", false);
                    if (type == null) continue;
                    var method = type.GetMethod("SetWindFunction", BindingFlags.Public | BindingFlags.Static);
                    if (method == null) continue;
                    Func<CelestialBody, Part, Vector3, Vector3> wind = FarWind;
                    method.Invoke(null, new object[] { wind });
                    FarReport = " FAR is installed: its aerodynamics take the weather's wind.";
                    Weather.Log("FAR found: the weather's wind handed to FARAtmosphere.SetWindFunction");
                    return;
                }
            }
            catch (Exception e) { FarReport = " FAR is installed, but would not take the weather's wind (" + e.GetType().Name + ")."; }
        }

        // The wind FAR asks for: at a part, the same wind the patched parts get; without a part, the
        // weather's wind at the position.
        private static Vector3 FarWind(CelestialBody body, Part part, Vector3 position)
        {
            // A part gets exactly what the patched parts get, so FAR and the game agree.
            if (part != null) return WindOn(part, position);
            if (Weather.On == null || !Weather.On || !Weather.Push) return Vector3.zero;
            if (body == null || !body.atmosphere || !Model.Allowed(body)) return Vector3.zero;
            return (Vector3)Keystone.Weather.Wind(body, (Vector3d)position, Planetarium.GetUniversalTime());
        }

        // Not this mod's business, while another hands the craft its own wind through ModularFlightIntegrator
        // (which has an aerodynamics override of its own: whatever sets it is seen there).
        private static bool OthersPush()
        {
            // Cached for five seconds of real time, since the scan walks every loaded assembly.
            if (Time.realtimeSinceStartup < othersAt) return others;
            // Cleared before the scan, so a failing scan counts as no other mod.
            othersAt = Time.realtimeSinceStartup + 5f; others = false;
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (var i = 0; i < assemblies.Length; i++)
                {
                    var type = assemblies[i].GetType("ModularFI.ModularFlightIntegrator", false);
                    var field = type != null ? type.GetField("updateAerodynamicsOverride", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
                    var value = field != null ? field.GetValue(null) as Delegate : null;
                    // FAR's own override does not count: FAR takes the weather's wind itself (Far, above).
                    if (value != null && value.Method.DeclaringType.Assembly.GetName().Name != "FerramAerospaceResearch") { others = true; break; }
                }
            }
            catch (Exception) { }
            // Logged once only, however often the scan finds it again.
            if (others && !saidOthers) { saidOthers = true; Report = "Another mod puts its own wind into the game's aerodynamics (through ModularFlightIntegrator): this one stands aside, and draws in its own wind only."; Weather.Log(Report); }
            return others;
        }

        // Whether the Harmony library is loaded; a missing one must never crash the game, so the
        // patches are only tried when it is.
        private static bool HarmonyThere()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // HarmonyLib's assembly is named 0Harmony.
            for (var i = 0; i < assemblies.Length; i++) if (assemblies[i].GetName().Name == "0Harmony") return true;
            return false;
        }

        // A velocity in a part's drag sum, less the wind at the part.
        public static Vector3 Dragged(Vector3 velocity, Part part)
        {
            // Without a part there is no vessel to take the wind from, so the velocity is left as
            // it was.
            if (part == null) return velocity;
            return velocity - WindOn(part, part.transform.position);
        }

        // A lifting surface's, the same.
        public static Vector3 Lifted(Vector3 velocity, PartModule module)
        {
            // The same for a module not on a part.
            if (module == null || module.part == null) return velocity;
            return velocity - WindOn(module.part, module.part.transform.position);
        }

        // The wind at a point of the part's vessel: 0 where the weather is off or not to push craft,
        // another mod supplies wind, or the vessel is packed, landed (unless Tip), or out of the air.
        private static Vector3 WindOn(Part part, Vector3 at)
        {
            if (Weather.On == null || !Weather.On || !Weather.Push || OthersPush()) return Vector3.zero;
            var v = part.vessel;
            if (v == null || v.packed || v.mainBody == null || !v.mainBody.atmosphere) return Vector3.zero;
            // Landed or splashed craft only feel the wind when Tip is set.
            if (!Weather.Tip && v.LandedOrSplashed) return Vector3.zero;
            // Above the atmosphere's depth the wind is always zero.
            if (v.altitude > v.mainBody.atmosphereDepth || !Model.Allowed(v.mainBody)) return Vector3.zero;
            return Sampler.Of(v).At(at);
        }

        // The wind at a vessel's centre of mass, with fewer checks than WindOn: whether or not it
        // is pushing the craft.
        public static Vector3 OnCraft(Vessel v)
        {
            if (v == null || v.mainBody == null || !v.mainBody.atmosphere || !Model.Allowed(v.mainBody)) return Vector3.zero;
            // Unlike WindOn, this ignores Push, packed, landed and altitude.
            return Sampler.Of(v).At((Vector3)v.CoMD);
        }

        // The wind pushing the vessel, for Weather's report: the same wind WindOn gives its parts.
        public static Vector3 Pushing(Vessel v)
        {
            // The root part stands for the vessel, so every check WindOn makes applies.
            return v == null || v.rootPart == null ? Vector3.zero : WindOn(v.rootPart, (Vector3)v.CoMD);
        }

        // The wind around one vessel, sampled once per physics step: the wind at its centre of mass
        // and, for the active vessel, how it changes per metre east, north and up.
        private sealed class Sampler
        {
            private static readonly Dictionary<Guid, Sampler> all = new Dictionary<Guid, Sampler>();
            private static float tidied;
            private Vessel vessel;
            private float stamp = -1f;
            // The point the samples are taken around, the wind there, and its change per metre
            // east, north and up.
            private Vector3d middle;
            private Vector3 w0, ge, gn, gu;
            // The east, north and up directions at the middle.
            private Vector3 east, north, up;

            public static Sampler Of(Vessel v)
            {
                Sampler s;
                // One sampler per vessel id, shared by all of its parts.
                if (!all.TryGetValue(v.id, out s)) { s = new Sampler { vessel = v }; all[v.id] = s; }
                // Holds the latest Vessel object for the id; Tidy checks this one's loaded state.
                s.vessel = v;
                // Sampled at most once per physics step: every part asking in the same step reads
                // the same samples.
                if (s.stamp != Time.fixedTime) s.Work();
                // Every thirty seconds of real time, samplers of vessels gone or unloaded are
                // dropped.
                if (Time.realtimeSinceStartup - tidied > 30f) { tidied = Time.realtimeSinceStartup; Tidy(); }
                return s;
            }

            private static void Tidy()
            {
                var gone = new List<Guid>();
                foreach (var kv in all) if (kv.Value.vessel == null || !kv.Value.vessel.loaded) gone.Add(kv.Key);
                foreach (var g in gone) all.Remove(g);
            }

            // The wind at the vessel's middle and, for the active vessel, samples to either side of it
            // east, north and up, turned into gradients.
            private void Work()
            {
                stamp = Time.fixedTime;
                var v = vessel; var b = v.mainBody; var w = World.Of(b);
                var ut = Planetarium.GetUniversalTime();
                middle = v.CoMD;
                var lat = b.GetLatitude(middle); var lon = b.GetLongitude(middle);
                var alt = b.GetAltitude(middle);
                var ground = v.terrainAltitude;
                // On an ocean world, ground below sea level counts as zero, so height above ground
                // is taken above the water.
                if (b.ocean && ground < 0) ground = 0;
                var above = (float)Math.Max(0.0, alt - ground);
                Provider.Axes(b, middle, out var e, out var n, out var u);
                east = (Vector3)e; north = (Vector3)n; up = (Vector3)u;
                // Half the vessel's largest size, between 2 and 20 metres, to either side.
                var size = v.vesselSize;
                // For a largest size of 50 m: 0.5 * 50 = 25, clamped to 20 m; a 1 m craft gets 2
                // m.
                var reach = Mathf.Clamp(0.5f * Mathf.Max(size.x, Mathf.Max(size.y, size.z)), 2f, 20f);
                // Metres turned into degrees of arc: on a 600000 m radius, 10 m is 10 / 600000 *
                // 180 / π ≈ 0.00095°.
                var dArc = reach / b.Radius * 180.0 / Math.PI;
                // A degree of longitude shrinks with the cosine of latitude; the 0.05 floor keeps
                // the step finite near the poles, where the cosine goes to zero.
                var dLon = dArc / Math.Max(0.05, Math.Cos(lat * Math.PI / 180.0));
                var dLat = reach / b.Radius * 180.0 / Math.PI;
                w0 = Sample(w, lat, lon, alt, above, ut);
                // Other vessels get no gradients, so At gives them the middle's wind at every
                // point.
                if (v != FlightGlobals.ActiveVessel) { ge = gn = gu = Vector3.zero; return; }
                var eE = Sample(w, lat, lon + dLon, alt, above, ut);
                var eW = Sample(w, lat, lon - dLon, alt, above, ut);
                var eN = Sample(w, lat + dLat, lon, alt, above, ut);
                var eS = Sample(w, lat - dLat, lon, alt, above, ut);
                var eU = Sample(w, lat, lon, alt + reach, above + reach, ut);
                // Height above ground never goes below zero for the lower sample.
                var eD = Sample(w, lat, lon, alt - reach, Mathf.Max(0f, above - reach), ut);
                // Central differences: the wind across 2 * reach metres, as change per metre.
                ge = (eE - eW) / (2 * reach);
                gn = (eN - eS) / (2 * reach);
                gu = (eU - eD) / (2 * reach);
            }

            // The local wind (east, north, up) at a point, turned into world directions.
            private Vector3 Sample(World w, double lat, double lon, double alt, float agl, double ut)
            {
                var wind = Provider.Local(w, lat, lon, alt, agl, ut, true);
                // The local wind's x, y and z are taken as east, north and up.
                return east * wind.x + north * wind.y + up * wind.z;
            }

            public Vector3 At(Vector3 p)
            {
                var d = p - (Vector3)middle;
                // The middle's wind plus the gradients times the point's offset east, north and
                // up: a linear estimate that costs no new sample per part.
                return w0 + ge * Vector3.Dot(d, east) + gn * Vector3.Dot(d, north) + gu * Vector3.Dot(d, up);
            }
        }
    }

    // The Harmony patches. Three methods change: the game's aerodynamics for every part
    // (FlightIntegrator.UpdateAerodynamics, where the drag vector is stored), and the update of a
    // wing and of a control surface (ModuleLiftingSurface, ModuleControlSurface).
    internal static class Patches
    {
        public const string Id = "naturalweather.aero";

        public static string Apply()
        {
            var harmony = new HarmonyLib.Harmony(Id);
            // Removes this mod's earlier patches first, so applying again does not wrap the same
            // values twice.
            try { harmony.UnpatchAll(Id); } catch (Exception) { }
            // The counts are filled in by the transpilers as Harmony runs them in the Patch calls
            // below.
            dragSites = surfaceSites = liftSites = 0;
            var drag = AccessTools.DeclaredMethod(typeof(FlightIntegrator), "UpdateAerodynamics", new[] { typeof(Part) });
            var lift = AccessTools.DeclaredMethod(typeof(ModuleLiftingSurface), "FixedUpdate");
            var surface = AccessTools.DeclaredMethod(typeof(ModuleControlSurface), "FixedUpdate");
            if (drag != null) harmony.Patch(drag, transpiler: new HarmonyMethod(typeof(Patches), "DragIL"));
            if (lift != null) harmony.Patch(lift, transpiler: new HarmonyMethod(typeof(Patches), "LiftIL"));
            if (surface != null) harmony.Patch(surface, transpiler: new HarmonyMethod(typeof(Patches), "SurfaceIL"));
            var state = "wind moves craft: the drag sums changed in " + dragSites + " place(s), wings in " + liftSites + ", control surfaces in " + surfaceSites + ".";
            // Any of the three left at zero gives the partial report.
            if (dragSites == 0 || liftSites == 0 || surfaceSites == 0) state = "wind moves craft only in part: the game's code was not as expected (drag " + dragSites + ", wings " + liftSites + ", control surfaces " + surfaceSites + ").";
            return state;
        }

        // Each store into dragVector whose value was made with Krakensbane's frame velocity in the
        // few instructions before it: the value is passed through Dragged with the part first.
        private static int dragSites;
        private static readonly MethodInfo frame = AccessTools.Method(typeof(Krakensbane), "GetFrameVelocity");
        private static readonly MethodInfo frameV3f = AccessTools.Method(typeof(Krakensbane), "GetFrameVelocityV3f");
        private static readonly FieldInfo dragVector = AccessTools.Field(typeof(Part), "dragVector");
        private static readonly MethodInfo dragged = AccessTools.Method(typeof(Aero), "Dragged");
        private static IEnumerable<CodeInstruction> DragIL(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(code);
            for (var i = 0; i < list.Count; i++)
            {
                // Look for the frame velocity (Krakensbane's method, or a field read of it) within the
                // twelve instructions before the store. A store without it is logged once, with those
                // instructions, while no site has been found.
                if (!(list[i].operand is FieldInfo f) || f.Name != "dragVector" || list[i].opcode.Name != "stfld") continue;
                var sawFrame = false;
                var sb = new System.Text.StringBuilder();
                // At most twelve instructions before the store, and never before the start of the
                // method.
                for (var j = Math.Max(0, i - 12); j < i; j++)
                {
                    sb.Append(list[j].opcode.Name).Append(' ')
                      .Append(list[j].operand is MemberInfo m ? m.Name : list[j].operand != null ? list[j].operand.ToString() : "").Append("; ");
                    if (list[j].operand is MethodBase mb && mb.Name == "GetFrameVelocity") sawFrame = true;
                    if (list[j].operand is FieldInfo fi && fi.Name.IndexOf("FrameVelocity", StringComparison.OrdinalIgnoreCase) >= 0 && list[j].opcode.Name.StartsWith("ldfld", StringComparison.Ordinal)) sawFrame = true;
                }
                // Only the first store without the frame velocity is logged while no site has been
                // found, so the log names what the game's code looked like.
                if (!sawFrame) { if (dragSites == 0) Weather.Log("a store to dragVector without the frame's velocity before it: " + sb); continue; }
                // The stack holds the part and the new drag vector here; pushing the method's Part
                // argument and calling Dragged(Vector3, Part) swaps the value for one with the
                // wind taken off, so the store keeps its shape.
                list.Insert(i, new CodeInstruction(OpCodes.Ldarg_1));
                list.Insert(i + 1, new CodeInstruction(OpCodes.Call, dragged));
                // Steps past the two inserted instructions onto the store, so the loop's own step
                // moves beyond it and each store is changed once.
                i += 2;
                dragSites++;
            }
            if (dragSites == 0) Tell("the drag sums", list);
            return list;
        }

        private static void Tell(string what, List<CodeInstruction> list)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in list) if (c.operand is MemberInfo m && (m.Name.IndexOf("Frame", StringComparison.Ordinal) >= 0 || m.Name.IndexOf("drag", StringComparison.OrdinalIgnoreCase) >= 0 || m.Name.IndexOf("Point", StringComparison.Ordinal) >= 0)) sb.Append(c.opcode).Append(' ').Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name).Append("; ");
            Weather.Log("in " + what + " (" + list.Count + " instructions) nothing was found to change; it uses: " + sb);
        }

        // In a wing's and a control surface's update, every read of Krakensbane's frame velocity
        // (GetFrameVelocityV3f) is passed through Lifted with the module.
        private static int liftSites;
        private static int surfaceSites;
        private static readonly MethodInfo lifted = AccessTools.Method(typeof(Aero), "Lifted");
        private static IEnumerable<CodeInstruction> LiftIL(IEnumerable<CodeInstruction> code) { return Points(code, ref liftSites); }
        private static IEnumerable<CodeInstruction> SurfaceIL(IEnumerable<CodeInstruction> code) { return Points(code, ref surfaceSites); }
        private static IEnumerable<CodeInstruction> Points(IEnumerable<CodeInstruction> code, ref int sites)
        {
            var list = new List<CodeInstruction>(code);
            // The last instruction is never checked, so there is always a next slot to insert
            // after a match.
            for (var i = 0; i + 1 < list.Count; i++)
            {
                if (!(list[i].operand is MethodBase b) || b.Name != "GetFrameVelocityV3f") continue;
                // The frame velocity is on the stack; this pushes the module (the instance the
                // update runs on), and Lifted(Vector3, PartModule) returns it less the wind.
                list.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                list.Insert(i + 2, new CodeInstruction(OpCodes.Call, lifted));
                // Skips the two inserted instructions, so one read is never wrapped twice.
                i += 2;
                sites++;
            }
            if (sites == 0) Tell("a wing's update", list);
            return list;
        }
    }
}
