using System;
using System.Collections.Generic;
using System.Reflection;
using Keystone;
using UnityEngine;

namespace NaturalWeather {
    /// <summary>
    /// The clouds half of the Thermals: the nearest heaps of a cumulus deck
    /// around the camera, handed to Volumetric Explosions to be drawn as
    /// smoke. An optional companion: absent or too old, nothing here is
    /// active and the layers above stand unchanged.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Heaps : MonoBehaviour {
        static public string Report = "";
        internal static CelestialBody Body;
        internal static readonly List<Heap> Now = new List<Heap>();

        const double Square = 1100;
        const double Reach = 2400;
        const int Most = 3;

        static bool tried, there, hooked;

        void Update() {
            // Cleared every frame, so with weather off or no companion nothing stale reaches Feed.
            Now.Clear();
            if (!tried) {
                tried = true;
                // Probed once a session, the flag being static; the ExhaustKind.Thermal field
                // marks a version that has this kind.
                there = Installed();
            }
            bool on = Weather.On && (CloudsPage.On == null || (bool)CloudsPage.On) && CloudsPage.Heaps != null && (bool)CloudsPage.Heaps;
            CelestialBody body = FlightGlobals.currentMainBody;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            Body = body;
            if (on && there && body != null && cam != null && body.atmosphere && !MapView.MapIsEnabled) Choose(body, cam.transform.position);
            if (there) {
                try {
                    // Hooked only while there are heaps; an exception turns the companion off for
                    // the rest of the session.
                    Thermals.Hooked(Now.Count > 0, ref hooked);
                } catch (Exception e) {
                    there = false;
                    Weather.Log("the heaps made as smoke are off: " + e.Message);
                }
            }
            Report = !there ? "Heaps as smoke: needs Volumetric Explosions 0.6.3 or later."
                : Now.Count == 0 ? ""
                : Now.Count + " heap" + (Now.Count == 1 ? "" : "s") + " near you made as smoke is made";
        }

        void OnDestroy() {
            Now.Clear();
            // Unhooked so Feed is not called once this scene is gone.
            if (there && hooked) { try { Thermals.Hooked(false, ref hooked); } catch (Exception) { } }
        }

        static bool Installed() {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                Type t = a.GetType("VolumetricExplosions.ExhaustKind", false);
                if (t != null && t.GetField("Thermal", BindingFlags.Public | BindingFlags.Static) != null) return true;
            }
            return false;
        }

        // A small integer hash, so the same cell gives the same heap in
        // every frame.
        static uint Mixed(long i, long j, uint salt) {
            // The same cell and salt always give the same value; salts 77 and 911 give separate
            // numbers for placement and for shape.
            uint h = 2166136261u ^ salt ^ (uint)(i & 0xffffffffL);
            h *= 16777619u; h ^= (uint)(j & 0xffffffffL); h *= 16777619u;
            h = (h ^ (h >> 15)) * 2246822519u; h = (h ^ (h >> 13)) * 3266489917u; return h ^ (h >> 16);
        }

        // The ground is split into cells of a fixed size; some cells around
        // the camera hold a heap, more of them the more the deck covers.
        static void Choose(CelestialBody body, Vector3d camera) {
            double lat = body.GetLatitude(camera), lon = body.GetLongitude(camera), alt = body.GetAltitude(camera);
            CloudLayer deck = CloudSource.At(body, lat, lon, Planetarium.GetUniversalTime()).Low;
            // A deck whose top is well above its base: a stack.
            if (deck.Kind != CloudKind.Cumulus || deck.Cover < 0.04f || deck.Top - deck.Base < 250f) return;
            // Far above the tops there is nothing to draw.
            if (alt > deck.Top + 5000d) return;

            // A 1100 m cell on a 600 km radius is about 0.105° of latitude; longitude cells widen
            // by 1/cos(lat) of their own row to stay near 1100 m, with the cosine floored at 0.2 so
            // near the poles they stop widening.
            double db = Square / body.Radius * (180 / Math.PI);
            long i = (long)Math.Floor(lat / db);
            // Cover 0.25 keeps a cell whose hash is under 0.4; the share is clamped to 0.08 to
            // 0.85.
            float keep = Mathf.Clamp(deck.Cover * 1.6f, 0.08f, 0.85f);
            // A 7 × 7 block of 49 cells around the camera's own.
            for (long a = i - 3; a <= i + 3; a++) {
                double dl = db / Math.Max(0.2, Math.Cos((a + 0.5) * db * Math.PI / 180));
                long j = (long)Math.Floor(lon / dl);
                for (long b = j - 3; b <= j + 3; b++) {
                    uint h = Mixed(a, b, 77);
                    if (((h & 0xffffu) / 65535f) > keep) continue;
                    Heap here = new Heap { key = a * 1000003L + b };
                    // Each heap sits in the inner 60% of its cell, so heaps in neighbouring cells
                    // are at least 0.4 of a cell, 440 m, apart.
                    here.lat = (a + 0.2 + 0.6 * ((h >> 16) & 0xff) / 255) * db;
                    here.lon = (b + 0.2 + 0.6 * ((h >> 24) & 0xff) / 255) * dl;
                    // Flat distance in metres, close enough over these few kilometres.
                    double dn = (here.lat - lat) / db * Square, de = (here.lon - lon) / dl * Square;
                    here.distance = (float)Math.Sqrt(dn * dn + de * de);
                    bool was = kept.Contains(here.key);
                    // A heap already kept stays until 3600 m, while a new one comes in only within
                    // 2400 m, so a heap near the edge does not flicker in and out.
                    if (here.distance > (was ? 3600.0 : Reach)) continue;
                    // What was kept sorts ahead of a fresh nearer one, so the
                    // heaps do not turn over beneath the camera.
                    if (was) here.distance -= 100000f;
                    // Shape and phase depend on the cell alone, so they hold
                    // from one frame to another instead of being drawn fresh
                    // each time.
                    uint s = Mixed(a, b, 911);
                    float t = ((s & 0xff) / 255f);
                    // Squaring favours narrow heaps within 80 to 230 m.
                    here.wide = Mathf.Lerp(80f, 230f, t * t);
                    // Depth is 1.3 to 2.6 times the width, never more than the deck is thick.
                    here.deep = Mathf.Min(deck.Top - deck.Base, here.wide * Mathf.Lerp(1.3f, 2.6f, ((s >> 8) & 0xff) / 255f));
                    here.baseAt = deck.Base;
                    here.phase = ((s >> 16) & 0xffff) / 65535f;
                    Now.Add(here);
                }
            }
            Now.Sort((a, b) => a.distance.CompareTo(b.distance));
            // At most three heaps, nearest first.
            if (Now.Count > Most) Now.RemoveRange(Most, Now.Count - Most);
            kept.Clear();
            for (int k = 0; k < Now.Count; k++) {
                // Real distances are at most 3600 m, so any heap still below -50000 carries the
                // offset; it is added back before the heaps go out.
                if (Now[k].distance < -50000f) { var t = Now[k]; t.distance += 100000f; Now[k] = t; }
                kept.Add(Now[k].key);
            }
        }

        private static readonly HashSet<long> kept = new HashSet<long>();

        /// <summary>
        /// The heaps of this body's cumuliform decks, as live heads.
        /// </summary>
        private static class Thermals {
            public static void Hooked(bool want, ref bool hooked) {
                if (want == hooked) return;
                if (want) VolumetricExplosions.Sources.Asked += Feed;
                else VolumetricExplosions.Sources.Asked -= Feed;
                hooked = want;
            }

            private static void Feed() {
                // Volumetric Explosions calls this; it reads Body and Now as Update left them.
                CelestialBody body = Body;
                if (body == null) return;
                double now = Planetarium.GetUniversalTime();
                foreach (Heap h in Now) {
                    Vector3d at = body.GetWorldSurfacePosition(h.lat, h.lon, h.baseAt);
                    Vector3d along = (at - body.position).normalized;
                    Vector3d east = Vector3d.Cross(along, body.transform.up).normalized;
                    Vector3d north = Vector3d.Cross(east, along);
                    // Four sources: j = 0 in the centre, three round it 120° (2.0944 rad) apart at
                    // 0.95 of the width.
                    for (int j = 0; j < 4; j++) {
                        double theta = h.phase * Math.PI * 2 + j * 2.0944;
                        double off = j == 0 ? 0 : 0.95 * h.wide;
                        float wide = j == 0 ? 1f : 0.6f;
                        // Periods of 260 s in the centre and 195, 220 and 245 s around it.
                        float beat = 0.5f + 0.5f * Mathf.Sin((float)(now / (j == 0 ? 260.0 : 170 + 25.0 * j) * Math.PI * 2 + h.phase * 40 + j * 1.7));
                        // Heat runs 0.45 to 0.85 in the centre and 0.2 to 0.65 around it.
                        float heat = (j == 0 ? 0.45f : 0.2f) + (j == 0 ? 0.4f : 0.45f) * beat;
                        // The id keeps the low 24 bits of the key, shifted to leave two bits for
                        // j, so each source keeps the same id every frame.
                        var e = new VolumetricExplosions.Exhaust {
                            id = (int)(0x40000000u + ((h.key & 0xffffff) << 2) + j),
                            rim = at + north * (off * Math.Cos(theta)) + east * (off * Math.Sin(theta)),
                            along = along, going = Vector3d.zero,
                            nozzle = h.wide * wide, flame = h.deep * (j == 0 ? 1f : 0.62f),
                            running = heat, amount = 1f, shade = 1f, warm = 0f, lasts = 110f, tint = 0, fire = 0f, rides = null,
                            kind = 5, reach = 2.3f * h.wide,
                        };
                        VolumetricExplosions.Sources.Burning(ref e);
                    }
                }
            }
        }

        internal struct Heap {
            public long key;
            public double lat, lon;
            public float baseAt, deep, wide, phase, distance;
        }
    }
}
