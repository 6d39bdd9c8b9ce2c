using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather
{
    /// <summary>
    /// The active craft's wake through the cloud deck. While the craft flies fast enough within the
    /// deck's heights, its path is kept as up to eight places in the deck's own drifting frame. The
    /// newest place moves along with the craft, and a new one is set each time the craft is far
    /// enough from the last. Each place is forgotten once it is too old. The wake's width, and how
    /// clear it cuts, follow the craft's size and the thrust of its lit engines. All of it is
    /// forgotten when the craft or the world changes.
    /// </summary>
    internal static class CloudsWake
    {
        private struct Place
        {
            public Vector3d At;
            public double When;
        }
        private static readonly List<Place> places = new List<Place>();
        private static string world = "";
        private static Guid craft;
        private const int Most = 8;
        private const double Apart = 240d, Life = 240d;     // how far apart places are set, and how long they last
        private static float wide = 20f, hole = 0.4f;

        /// <summary>What the wake last handed to the clouds, said, or nothing where there was no wake.</summary>
        public static string Said = "";

        private static readonly int[] ids = { Shader.PropertyToID("_CloudWake0"), Shader.PropertyToID("_CloudWake1"),
            Shader.PropertyToID("_CloudWake2"), Shader.PropertyToID("_CloudWake3"), Shader.PropertyToID("_CloudWake4"),
            Shader.PropertyToID("_CloudWake5"), Shader.PropertyToID("_CloudWake6"), Shader.PropertyToID("_CloudWake7") };
        private static readonly int idLook = Shader.PropertyToID("_CloudWakeLook");
        private static readonly int idMid = Shader.PropertyToID("_CloudWakeMid");

        public static void Forget() { places.Clear(); Said = ""; }

        /// <summary>
        /// Hands the wake to the cloud material. This covers its places, taken relative to the noise
        /// origin and wrapped, with their ages, plus its width, its clearing and its middle. A wake
        /// whose ends lie too close together is handed as none.
        /// </summary>
        public static void Hand(Material m, double ut, Vector3d noiseAt, double wrap, bool wanted)
        {
            // An unwanted wake is handed as none, and at most eight places go to the shader.
            int count = wanted ? Math.Min(places.Count, Most) : 0;
            // 900 is 30 m squared: a wake whose newest and oldest places lie within 30 m of each
            // other is handed as none.
            if (count >= 2 && ApartSquared(places[0].At, places[count - 1].At, wrap) < 900d) count = 0;
            Vector3d mid = Vector3d.zero;
            double oldest = 0d;
            // All eight slots are written each call, so slots past the count are zeroed.
            for (int i = 0; i < Most; i++)
            {
                Vector4 v = Vector4.zero;
                if (i < count)
                {
                    Vector3d d = places[i].At - noiseAt;
                    // Each axis goes to its nearest wrapped copy, within half a wrap; with a wrap
                    // of 1000, an offset of 700 becomes -300.
                    d.x -= wrap * Math.Round(d.x / wrap); d.y -= wrap * Math.Round(d.y / wrap); d.z -= wrap * Math.Round(d.z / wrap);
                    double age = Math.Max(0d, ut - places[i].When);
                    v = new Vector4((float)d.x, (float)d.y, (float)d.z, (float)age);
                    mid += d / count;
                    if (age > oldest) oldest = age;
                }
                m.SetVector(ids[i], v);
            }
            float far = 0f;
            for (int i = 0; i < count; i++)
            {
                Vector3d d = places[i].At - noiseAt;
                d.x -= wrap * Math.Round(d.x / wrap); d.y -= wrap * Math.Round(d.y / wrap); d.z -= wrap * Math.Round(d.z / wrap);
                far = Mathf.Max(far, (float)(d - mid).magnitude);
            }
            // The bound grows with the oldest age: 6.4 widths at 0 s, which is 128 m for a 20 m
            // wake, and 16 widths at 6 s.
            float reach = wide * (1f + 1.5f * Mathf.Pow((float)oldest / 6f, 0.4f)) * 2f * 3.2f;
            m.SetVector(idLook, new Vector4(count, wide, hole, far + reach));
            m.SetVector(idMid, new Vector4((float)mid.x, (float)mid.y, (float)mid.z, 0f));
            Said = count >= 2 ? "a wake of " + count + " places, " + wide.ToString("F0") + " m wide at first, the oldest " + oldest.ToString("F0") + " s old" : "";
        }

        private static double ApartSquared(Vector3d a, Vector3d b, double wrap)
        {
            Vector3d d = a - b;
            d.x -= wrap * Math.Round(d.x / wrap); d.y -= wrap * Math.Round(d.y / wrap); d.z -= wrap * Math.Round(d.z / wrap);
            return d.sqrMagnitude;
        }

        /// <summary>
        /// Follows the active craft over a body. It moves the newest place along, sets a new one when
        /// the craft is far enough from the last, and drops the old ones. It also eases the width and
        /// clearing towards what the craft's size and thrust make them.
        /// </summary>
        public static void Follow(CelestialBody body, double ut, Vector3d drift, Vector3d fx, Vector3d fy, Vector3d fz, float lowest, float highest, double wrap)
        {
            Vessel v = HighLogic.LoadedSceneIsFlight ? FlightGlobals.ActiveVessel : null;
            // With no craft over this body, the places are only forgotten when the body differs
            // from the one they were set over.
            if (v == null || v.mainBody != body) { if (world != (body != null ? body.bodyName : "")) Forget(); return; }
            if (world != body.bodyName || craft != v.id) { Forget(); world = body.bodyName; craft = v.id; }
            while (places.Count > 0 && (ut - places[places.Count - 1].When > Life || ut < places[places.Count - 1].When - 1d)) places.RemoveAt(places.Count - 1);
            double alt = v.altitude;
            if (!(alt > lowest - 400d && alt < highest + 700d && v.srfSpeed > 12d)) return;
            Vector3d rel = v.GetWorldPos3D() - body.position;
            // On the deck's axes and less its drift, a place stays put in the drifting deck.
            Vector3d inDeck = new Vector3d(Vector3d.Dot(rel, fx), Vector3d.Dot(rel, fy), Vector3d.Dot(rel, fz)) - drift;
            Place p = new Place { At = inDeck, When = ut };
            // Index 0 follows the craft and index 1 is the anchor it is measured from. Inserting
            // at 1 keeps newest first, so the cap drops the oldest.
            if (places.Count == 0) { places.Add(p); places.Add(p); }
            else { places[0] = p; if (ApartSquared(places[0].At, places[1].At, wrap) > Apart * Apart) { places.Insert(1, p); if (places.Count > Most) places.RemoveAt(places.Count - 1); } }
            float thr = 0f;
            foreach (Part part in v.parts) foreach (PartModule m in part.Modules) { ModuleEngines e = m as ModuleEngines; if (e != null && e.EngineIgnited) thr += e.finalThrust; }
            Vector3 sz = v.vesselSize;
            float across = Mathf.Clamp(Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z)), 1f, 30f);
            // A craft 4 m across at 600 or more thrust gets 6 + 10 + 35 = 51 m; an unpowered 1 m
            // craft gets 8.5 m.
            float wideTo = Mathf.Clamp(6f + 2.5f * across + 35f * Mathf.Sqrt(Mathf.Clamp01(thr / 600f)), 8f, 90f);
            float holeTo = Mathf.Lerp(.35f, .95f, Mathf.Clamp01(thr / 600f));
            // Each call closes 5% of the gap, so the width and clearing change smoothly as engines
            // light or cut.
            wide = Mathf.Lerp(wide, wideTo, .05f);
            hole = Mathf.Lerp(hole, holeTo, .05f);
        }
    }
}
