// Stand-in for the smoke mod "Volumetric Explosions" (namespace VolumetricExplosions): the part of it
// other mods talk to. Each frame, after the scene's Updates, it asks the mods that listen on
// Sources.Asked for their smoke sources (they hand each one over with Sources.Burning), lets every
// burning source give off a puff, and moves the puffs in the wind that Sources.Wind supplies (the
// game's still air when no one set it), rising as warm as they are and lasting longer in damp air
// (Sources.Damp). Burned and Puffs are kept so that a test can see what was handed over.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions
{
    // Kinds of source, as Exhaust.kind numbers.
    public enum ExhaustKind { Plume = 0, Streamer = 4, Thermal = 5 }

    public static class Source
    {
        public const int Streamer = (int)ExhaustKind.Streamer;
    }

    // One smoke source, handed over fresh each frame.
    public struct Exhaust
    {
        public int id;                 // the same source keeps its id from frame to frame
        public Vector3d rim;           // world position of the mouth
        public Vector3d along;         // which way the smoke leaves (unit)
        public Vector3d going;         // how the source itself moves, m/s
        public float nozzle;           // radius of the mouth, m
        public float flame;            // height of the column, m
        public float running;          // 0..1, how hard it burns now
        public float amount, shade, warm, lasts, tint, fire, reach;
        public Transform rides;        // what it is carried by, or null for the ground
        public int kind;               // an ExhaustKind number
    }

    // A puff of smoke given off by a source.
    public struct Puff
    {
        public int id, kind;
        public Vector3d at, moving;
        public float size, thick, shade, age, life;
    }

    public static class Sources
    {
        // The feature level: 5 brought streamers (dust devils), 6 the thermals (heaps).
        public static int Level => 6;

        public struct Breeze
        {
            public Vector3d wind;      // mean wind at the point, m/s
            public float gusts;        // spread of the gusts about it, m/s
        }

        // Set by another mod to give the wind at a world point and universal time; null is still air.
        public static Func<Vector3d, double, Breeze> Wind;
        // Set by another mod to give how damp the air is, 0..1; null counts as dry.
        public static Func<Vector3d, double, float> Damp;

        // Raised once a frame; listeners hand over their sources with Burning.
        public static event Action Asked;

        public static readonly List<Exhaust> Burned = new List<Exhaust>();
        public static readonly List<Puff> Puffs = new List<Puff>();
        public static string Trouble = "";       // the last listener's failure, if any
        public const int MostPuffs = 4000;

        public static void Burning(ref Exhaust e)
        {
            for (int i = 0; i < Burned.Count; i++)
                if (Burned[i].id == e.id) { Burned[i] = e; return; }
            Burned.Add(e);
        }

        // One frame of smoke: gathers this frame's sources, gives off puffs and moves them.
        public static void Step(double ut, float dt)
        {
            Burned.Clear();
            Action asked = Asked;
            if (asked != null)
                foreach (Action listener in asked.GetInvocationList())
                {
                    try { listener(); }
                    catch (Exception x) { Trouble = x.GetType().Name + ": " + x.Message; }
                }

            foreach (Exhaust e in Burned)
            {
                if (e.running <= 0f || e.amount <= 0f || Puffs.Count >= MostPuffs) continue;
                float damp = Damp != null ? Mathf.Clamp01(Damp(e.rim, ut)) : 0f;
                Puffs.Add(new Puff
                {
                    id = e.id, kind = e.kind,
                    at = e.rim + e.along * (0.5 * e.flame * e.running),
                    // Warm smoke climbs along its source's axis, faster the harder it burns.
                    moving = e.going + e.along * (e.warm * e.running * 3.0),
                    size = Math.Max(0.1f, e.nozzle),
                    thick = e.amount * e.running,
                    // Damp air makes the smoke whiter and lets it linger.
                    shade = Mathf.Lerp(e.shade, 1f, 0.5f * damp),
                    life = Math.Max(0.1f, e.lasts) * (1f + damp),
                });
            }

            for (int i = Puffs.Count - 1; i >= 0; i--)
            {
                Puff p = Puffs[i];
                p.age += dt;
                if (p.age >= p.life) { Puffs.RemoveAt(i); continue; }
                Breeze b = Wind != null ? Wind(p.at, ut) : new Breeze();
                // The puff is carried by the wind plus what it still has of its own motion, which it
                // loses over a few seconds; the gusts tear it wider.
                float keep = (float)Math.Exp(-dt / 3.0);
                p.moving *= keep;
                p.at += (b.wind + p.moving) * dt;
                p.size += (0.2f + b.gusts) * dt;
                Puffs[i] = p;
            }
        }
    }

    // Runs the smoke in flight, after the scene's Updates so the sources are as they left them.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Smoke : MonoBehaviour
    {
        private void LateUpdate() { Sources.Step(Planetarium.GetUniversalTime(), Time.deltaTime); }

        private void OnDestroy() { Sources.Burned.Clear(); Sources.Puffs.Clear(); }
    }
}
