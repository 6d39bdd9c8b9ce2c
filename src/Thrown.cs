using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather
{
    // Water that is not on the ground: what wheels and hulls throw up from a wet surface, and what an impact throws out of the water, followed until it falls back, and how much of it meets the lens.
    // A moving part is read from its own rigidbody plus the Krakensbane frame velocity.
    internal sealed class Thrown
    {
        /// <summary>
        /// When false, Step empties the air and stops scanning, Struck ignores strikes, and Meet
        /// reports zeros.
        /// </summary>
        public static bool On = true;

        // At most this many puffs in the air; past it a random one is overwritten.
        private const int Most = 4000;
        /// <summary>
        /// Only the first count entries are live. Removal moves the last live puff into the freed
        /// slot, so the order of puffs means nothing.
        /// </summary>
        private readonly Puff[] puffs = new Puff[Most];
        private int count;
        /// <summary>
        /// A fixed seed makes the choice of overwritten puffs repeat from run to run.
        /// </summary>
        private readonly System.Random random = new System.Random(20261107);
        /// <summary>
        /// Scratch space for Throw, refilled on every call. Its five shares always sum to one.
        /// </summary>
        private readonly float[] shares = new float[Sizes.Length];

        public int Count => count;

        // ---- the display ----
        public float WheelsKgs, HullKgs, Meeting;
        public int Wheels, Hulls;
        /// <summary>
        /// Set per Meet call. Landing counts the drops of each size that met the lens that frame.
        /// Hit holds their drop-weighted mean closing speed, or zero where none landed.
        /// </summary>
        public readonly float[] Landing = new float[Sizes.Length];
        public readonly float[] Hit = new float[Sizes.Length];
        public string LastBlow = "";

        // the wheels of each vessel, and whether a part was already in the water at the last scan.
        private readonly Dictionary<Guid, List<ModuleWheelBase>> wheelsOf = new Dictionary<Guid, List<ModuleWheelBase>>();
        private readonly Dictionary<Guid, int> wheelsCounted = new Dictionary<Guid, int>();
        private readonly Dictionary<uint, double> wetAt = new Dictionary<uint, double>();
        /// <summary>
        /// dry holds the parts that were out of the water at the previous Scan. The two sets swap
        /// every Scan, so neither is reallocated.
        /// </summary>
        private HashSet<uint> dry = new HashSet<uint>();
        private HashSet<uint> dryNow = new HashSet<uint>();
        private readonly List<uint> forget = new List<uint>();

        // ---- strikes on the water ----
        private readonly List<Blow> blows = new List<Blow>();
        private readonly Dictionary<uint, double> blewAt = new Dictionary<uint, double>();
        private CelestialBody lastBody;
        private float clock;
        private int scans;

        private struct Blow
        {
            public Vector3d At;     // where it went in (world, re the body)
            public Vector3 Going;   // its velocity, metres a second
            public float Energy;    // joules
            public float Floor;     // the surface there
            public double Born;
        }

        // Five sizes of drop.
        public static readonly float[] Sizes = { 0.12f, 0.30f, 0.70f, 1.50f, 3.20f };

        // The edges between the sizes.
        private static readonly float[] Edges = { 0.19f, 0.46f, 1.02f, 2.20f };

        // The fall speed of each size, in metres a second.
        private static readonly float[] Fall = new float[Sizes.Length];

        private struct Puff
        {
            public Vector3d At;      // world, relative to the body
            public Vector3 Moving;   // metres a second
            public Vector3 Carried;  // the part of the air it drags along, fading with age
            public float Drops;      // how many
            public float Wide;       // metres across
            public float Grows;      // metres a second
            public float Age, Life;  // seconds, and when to forget it
            public float Sheet;      // seconds before the air starts to slow it
            public float Floor;      // the surface it falls to, metres above this body
            public int Size;
        }

        /// <summary>
        /// Sizes are millimetres of diameter, since Throw counts one kilogram as 1e6 cubic
        /// millimetres. Below 0.5 mm the speed is linear: 0.12 gives 0.48 m/s and 0.30 gives 1.2.
        /// Above it, 0.70 gives about 2.9, 1.50 about 5.5 and 3.20 about 8.1. Step splits at 1.5
        /// m/s, so the two smallest settle on the surface and the rest sink.
        /// </summary>
        static Thrown()
        {
            // Derived, not carried: the fall speed of a droplet for its diameter.
            for (int i = 0; i < Sizes.Length; i++)
                Fall[i] = Sizes[i] < 0.5f ? 4.0f * Sizes[i]
                    : 9.65f - 10.3f * Mathf.Exp(-0.6f * Sizes[i]);
        }

        public void Clear()
        {
            count = 0;
            blows.Clear();
        }

        // A part that struck the water: its kinetic energy becomes a blow, crowned a moment later.
        public void Struck(CelestialBody body, Part p, Vector3 moving, double now)
        {
            // Strikes are taken only on the body Step last ran on.
            if (!On || body == null || p == null || body != lastBody) return;
            // A part strikes at most once in two seconds. A clock that ran backwards lets it
            // strike again.
            if (blewAt.TryGetValue(p.flightID, out double was) && now - was < 2.0 && now >= was) return;
            blewAt[p.flightID] = now;
            float tonnes = p.mass + p.GetResourceMass();
            // Part mass is in tonnes, hence the 1000. A 2 t part at 10 m/s carries 100 kJ.
            float energy = 0.5f * tonnes * 1000.0f * moving.sqrMagnitude;
            if (energy < 1e2f) return;
            Vector3 at = p.transform.position;
            float up = Wet.AboveWater(body, at);
            // An infinite height means no water surface was found, so there is nothing to crown.
            if (float.IsInfinity(up)) return;
            Vector3 r = FlightGlobals.getUpAxis(body, at);
            // The entry point is dropped onto the water surface and kept relative to the body
            // centre, as puffs are.
            Vector3d world = (Vector3d)(at - r * up) - body.position;
            float floor = (float)(world.magnitude - body.Radius);
            // Strikes close in place and time merge, and the crater takes both, instead of one overwriting the other.
            for (int j = 0; j < blows.Count; j++)
            {
                Blow c = blows[j];
                // Within 30 m and half a second, position, velocity and floor become
                // energy-weighted means. A 3 MJ and a 1 MJ strike 20 m apart merge 5 m from the
                // larger.
                if ((c.At - world).sqrMagnitude < 30.0 * 30.0 && now - c.Born < 0.5)
                {
                    float e = c.Energy + energy;
                    c.At = (c.At * c.Energy + world * energy) / e;
                    c.Going = (c.Going * c.Energy + moving * energy) / e;
                    c.Floor = (c.Floor * c.Energy + floor * energy) / e;
                    c.Energy = e;
                    blows[j] = c;
                    return;
                }
            }
            // At most 16 blows wait at once. Further ones are dropped unless they merge.
            if (blows.Count >= 16) return;
            blows.Add(new Blow { At = world, Going = moving, Energy = energy, Floor = floor, Born = now });
        }

        // A blow from elsewhere, crowned at the next step.
        public void BlowAt(CelestialBody body, Vector3d world, Vector3 going, float energy)
        {
            if (body == null) return;
            // A new body empties the puffs and the waiting blows before this one is queued.
            if (body != lastBody) { Clear(); lastBody = body; }
            Vector3d W = world - body.position;
            // Born a second back, so the next Step finds it past its 0.06 s delay and crowns it at
            // once.
            blows.Add(new Blow { At = W, Going = going, Energy = energy, Floor = (float)(W.magnitude - body.Radius), Born = Planetarium.GetUniversalTime() - 1.0 });
        }

        // The crater of a blow and the ring of water its crown throws, leaning with the direction the impactor came from.
        private void Crown(CelestialBody body, Blow b)
        {
            // GeeASL is in standard gravities, so this is surface gravity in m/s².
            float geeasl = (float)(body.GeeASL * 9.80665);
            // c grows with the fourth root of energy, clamped to 0.3–60 m. 1 MJ at 9.81 m/s² gives
            // about 2.25 m.
            float c = Mathf.Clamp(Mathf.Pow(b.Energy / (4000f * geeasl), 0.25f), 0.30f, 60.0f);
            float cover = Mathf.Min(1.5f * c, 150.0f);
            // 418.88 is a tenth of 4188.8, the mass in kg of a sphere of water 1 m in radius. So c
            // = 2.25 throws about 4.8 t.
            float all = 418.87997f * c * c * c; // in kilograms
            Vector3d spot = b.At.normalized * (body.Radius + b.Floor);
            Vector3 r = (Vector3)b.At.normalized;
            // Any vector across r will do. The fallback avoids a near-zero cross product when r
            // lies close to the x axis.
            Vector3 side = Vector3.Cross(r, Vector3.right);
            if (side.sqrMagnitude < 1e-2f) side = Vector3.Cross(r, Vector3.forward);
            side.Normalize();
            Vector3 lie = Vector3.Cross(r, side);
            Vector3 heading = Vector3.ProjectOnPlane(b.Going, r);
            float speed = b.Going.magnitude;
            // How grazing the strike was: zero straight down, one along the surface.
            float grazing = Mathf.Cos(Mathf.Clamp(speed > 1.0f ? Mathf.Atan2(-Vector3.Dot(b.Going, r), heading.magnitude) : 1.5708f, 0f, 1.5708f));
            Vector3 way = heading.sqrMagnitude > 1e-4f ? heading.normalized : side;
            // At least 12 directions, and 32 from c = 10 m up.
            int many = Mathf.Clamp(12 + (int)(2f * c), 12, 32);
            // The speed that lifts water to the height of cover against surface gravity. A cover
            // of 3.4 m at 9.81 m/s² needs about 8.1 m/s.
            float back = Mathf.Sqrt(2f * geeasl * cover);
            // The first pass sums the weights so the second can normalise them. Each weight lies
            // between 0.2 and 1.8, never negative.
            float weightSum = 0f;
            for (int k = 0; k < many; k++)
            {
                float angle = (k + 0.5f) * 6.2832f / many;
                weightSum += 1f + 0.8f * grazing * Vector3.Dot(side * Mathf.Cos(angle) + lie * Mathf.Sin(angle), way);
            }
            for (int k = 0; k < many; k++)
            {
                float angle = (k + 0.5f) * 6.2832f / many;
                Vector3 around = side * Mathf.Cos(angle) + lie * Mathf.Sin(angle);
                float aim = Vector3.Dot(around, way);
                // Sums to one over the circle, so the kilograms are wherever the ratio put them.
                float share = (1f + 0.8f * grazing * aim) / weightSum;
                // Launched 62° above the surface, falling to 37° on the downrange side of a full
                // graze.
                float theta = (62f - 25f * grazing * Mathf.Max(aim, 0f)) * Mathf.Deg2Rad;
                // Two bands of launch speed.
                for (int band = 0; band < 2; band++)
                {
                    // Each band takes half of this direction's share, at 0.55 and 0.95 of back.
                    float sheet = back * (band == 0 ? 0.55f : 0.95f);
                    // The sideways speed that makes the launch leave at angle theta.
                    float tangent = sheet / Mathf.Tan(theta);
                    Vector3 leave = r * sheet + around * tangent + way * (0.35f * grazing * sheet / Mathf.Sin(theta));
                    // sheet over gee is the time to the top of the arc. Drag stays off until then,
                    // and the puff lives that much longer.
                    Throw(spot + (Vector3d)(around * (0.9f * c) + r * 0.2f), leave, Vector3.zero, 0.5f * share * all, 2.2f, 0.9f, 0.25f * c + 0.2f, 0.1f * sheet + 0.2f, b.Floor, sheet / geeasl);
                }
            }
            // A fast strike also throws a spout straight up.
            if (speed > 20f)
                for (int k = 0; k < 8; k++)
                {
                    float angle = (k + 0.5f) * 6.2832f / 8f;
                    Vector3 around = side * Mathf.Cos(angle) + lie * Mathf.Sin(angle);
                    float rise = 0.2f * speed * (k % 2 == 0 ? 0.6f : 1.0f);
                    Throw(spot + (Vector3d)(r * 0.5f), r * rise + around * (0.04f * speed), Vector3.zero, 0.03f * all / 8f, 0.5f, 0.9f, 0.3f * c + 0.3f, 0.3f + 0.03f * speed, b.Floor, 0.5f * rise / geeasl);
                }
            LastBlow = "crater " + c.ToString("F1") + " m, crown " + cover.ToString("F1") + " m, " + (all / 1e3f).ToString("F1") + " t of water thrown, from " + (b.Energy / 1e6f).ToString("F2") + " MJ at " + speed.ToString("F0") + " m/s";
        }

        // Splits the kilograms of one ejection over the five sizes by a log-normal of the given median and spread.
        private void Throw(Vector3d at, Vector3 moving, Vector3 carried, float kg, float median, float spread,
            float wide, float grows, float floor, float sheet = 0f)
        {
            // Written this way so it also rejects NaN.
            if (!(kg > 0f)) return;
            float below = 0f;
            float med = Mathf.Log(median);
            // Each share is the mass fraction between two edges. The last size takes what lies
            // above the top edge.
            for (int s = 0; s < Edges.Length; s++)
            {
                float part = Normal((Mathf.Log(Edges[s]) - med) / spread);
                shares[s] = part - below; below = part;
            }
            shares[Edges.Length] = 1f - below;
            for (int s = 0; s < Sizes.Length; s++)
            {
                float size = Sizes[s];
                // 0.5236 is pi/6. One kilogram, all in 0.70 mm drops, is about 5.6 million drops.
                float n = kg * shares[s] * 1e6f / (0.5236f * size * size * size);
                // A size with under one drop adds no puff.
                if (n < 1f) continue;
                // When full, a random slot is overwritten, and it may hold a puff from this same
                // throw.
                int i = count < Most ? count++ : random.Next(Most);
                puffs[i] = new Puff { At = at, Moving = moving, Carried = carried, Drops = n, Wide = Mathf.Max(wide, 0.05f), Grows = grows,
                    Life = sheet + (s == 0 ? 8f : s == 1 ? 6f : 5f),
                    Sheet = sheet, Floor = floor, Size = s };
            }
        }

        private static float Normal(float x) => 0.5f * (1.0f + Erf(x * 0.70710678f));

        private static float Erf(float x)
        {
            // Erf is odd, so the fit is made for positive x and the sign restored after.
            float sign = x < 0.0f ? -1.0f : 1.0f;
            x = Mathf.Abs(x);
            // Abramowitz and Stegun's approximation.
            float t = 1.0f / (1.0f + 0.3275911f * x);
            float y = 1.0f - (((((1.0614054f * t - 1.4531521f) * t + 1.4214138f) * t - 0.28449672f) * t + 0.2548296f) * t) * Mathf.Exp(-x * x);
            return sign * y;
        }

        // How many drops of each size meet the lens this frame, and at what closing speed.
        public void Meet(Vector3d camAt, Vector3 camMoving, Vector3 forward, float area, float dt)
        {
            // Cleared first, so every early return leaves zeros.
            for (int s = 0; s < Sizes.Length; s++) { Landing[s] = 0f; Hit[s] = 0f; }
            Meeting = 0f;
            if (!On || count == 0 || dt <= 0f) return;
            float through = Weather.Times(Weather.GlassGather);
            for (int i = 0; i < count; i++)
            {
                ref Puff p = ref puffs[i];
                Vector3 W = (Vector3)(p.At - camAt);
                float w2 = p.Wide * p.Wide;
                float gate = W.sqrMagnitude;
                // Past four widths a puff adds under exp(-8) of its centre density, so it is
                // skipped.
                if (gate > 16f * w2) continue;
                // A 3D Gaussian with Wide as its standard deviation. 15.75 is (2 pi)^1.5, so the
                // density integrates to Drops.
                float dens = p.Drops * Mathf.Exp(-0.5f * gate / w2) / (15.75f * w2 * p.Wide);
                Vector3 relative = p.Moving - camMoving;
                // Positive when drops move against forward, towards the lens. Only that part
                // counts as closing.
                float along = -Vector3.Dot(relative, forward);
                float close = Mathf.Max(along, 0.0f);
                // relative + forward * along is the part of relative across forward.
                float speed = close + 0.02f * (relative + forward * along).magnitude + 0.2f; // a little from every direction, and a floor
                // Small, slow drops are carried around the lens rather than striking it.
                float size = Sizes[p.Size];
                // 0.12 mm drops at 1 m/s keep about 0.22 of their count, while 3.2 mm drops keep
                // nearly all.
                float jump = 31f * size * size * speed;
                float caught = jump / (jump + 0.5f);
                float n = dens * area * speed * caught * caught * through * dt;
                Landing[p.Size] += n;
                // Summed weighted by count, then divided below into a mean closing speed.
                Hit[p.Size] += n * close;
            }
            for (int s = 0; s < Sizes.Length; s++)
            {
                Meeting += Landing[s];
                Hit[s] = Landing[s] > 0f ? Hit[s] / Landing[s] : 0f;
            }
            // Meeting is per second, while Landing stays per frame.
            Meeting /= dt;
        }

        public string Says()
        {
            return count.ToString() + " puffs of thrown water in the air; "
                + (Wheels > 0 ? Wheels.ToString() + " wheels throwing " + WheelsKgs.ToString("F2") + " kg a second; " : "")
                + (Hulls > 0 ? Hulls.ToString() + " hulls throwing " + HullKgs.ToString("F2") + " kg a second; " : "")
                + "meeting the glass " + Meeting.ToString("F0") + " drops a second"
                + (LastBlow.Length > 0 ? "; the last splash: " + LastBlow : "")
                + (On ? "" : " (off)");
        }

        // Scans the parts, crowns the blows that are due, and moves every puff through the air until it lands.
        public void Step(float dt, CelestialBody body, Vector3 camPos, Vector3 wind, float film)
        {
            // A new body drops everything tied to the old one, including part ids and wheel lists.
            if (body != lastBody) { Clear(); lastBody = body; wetAt.Clear(); blewAt.Clear(); dry.Clear(); wheelsOf.Clear(); wheelsCounted.Clear(); }
            if (!On || body == null) { count = 0; blows.Clear(); WheelsKgs = HullKgs = 0; Wheels = Hulls = 0; return; }
            dt = Mathf.Min(dt, 0.1f); // a pause is not a frame of rain
            if (dt <= 0f) return;
            double now = Planetarium.GetUniversalTime();

            Scan(dt, body, camPos, film, now);

            // The crater throws its water a moment after the strike.
            for (int b = blows.Count - 1; b >= 0; b--)
            {
                // Crowned 0.06 s after the strike, or at once if the clock ran backwards.
                if (now - blows[b].Born >= 0.06 || now < blows[b].Born) { Crown(body, blows[b]); blows.RemoveAt(b); }
            }

            // Gravity at the camera stands in for every puff.
            Vector3 geeAt = (Vector3)FlightGlobals.getGeeForceAtPosition(camPos); // includes the planet's spin
            // The floor keeps some drag where gravity is near zero.
            float gee = Mathf.Max(geeAt.magnitude, 0.1f);
            float radius = (float)body.Radius;
            for (int i = count - 1; i >= 0; i--)
            {
                ref Puff p = ref puffs[i];
                p.Age += dt;
                float fall = Fall[p.Size];
                // Drag that settles each size at its fall speed, off while the puff is still a sheet.
                float mu = p.Age < p.Sheet ? 0f : gee / (fall * fall);
                // The air it moves through: the wind, plus what it drags along, fading with age.
                Vector3 air = wind + p.Carried * Mathf.Exp(-p.Age);
                p.Moving += geeAt * dt;
                Vector3 diff = p.Moving - air;
                // Implicit in the relative speed: dividing can never reverse it, however large
                // mu·|diff|·dt gets. A value of 4 leaves a fifth of diff.
                p.Moving = air + diff / (1f + mu * diff.magnitude * dt);
                p.At += (Vector3d)(p.Moving * dt);
                p.Wide += p.Grows * dt;

                double dist = p.At.magnitude;
                // Height above the body's radius, compared with Floor, not with terrain.
                float up = (float)(dist - radius);
                if (fall > 1.5f)
                {
                    // The large sizes are gone once they fall below the surface.
                    if (up < p.Floor - 2.0f * p.Wide) p.Drops = 0f;
                }
                else
                {
                    // The small sizes rest on the surface and thin out there.
                    float rise = p.Floor + 0.5f * p.Wide;
                    if (up < rise)
                    {
                        Vector3 outward = (Vector3)(p.At / dist);
                        p.At += (Vector3d)(outward * (rise - up));
                        float away = Vector3.Dot(p.Moving, outward);
                        if (away < 0f) p.Moving -= outward * away;
                        // Thins at fall over 1.25 widths. 0.12 mm drops in a 1 m puff lose about a
                        // third each second.
                        p.Drops *= Mathf.Exp(-dt * fall / (1.25f * p.Wide));
                    }
                }
                // Swapping in the last live puff works because the loop runs backwards, so that
                // puff has already moved this step.
                if (p.Age > p.Life || p.Drops < 1f) puffs[i] = puffs[--count];
            }
        }

        // The wheels and hulls near the camera, how much water each throws, and which parts just struck the water.
        private void Scan(float dt, CelestialBody body, Vector3 camPos, float film, double now)
        {
            // Rates are worked out every frame. Puffs are thrown only every 0.12 s, with the mass
            // of all the time since the last throw.
            clock += dt;
            float dtScan = clock;
            bool throwing = clock >= 0.12f;
            if (throwing) clock = 0f;
            WheelsKgs = HullKgs = 0f; Wheels = Hulls = 0;
            dryNow.Clear();

            // Rigidbody velocities are in the Krakensbane frame, so adding its frame velocity
            // gives the true velocity.
            Vector3 krak = (Vector3)Krakensbane.GetFrameVelocity();
            List<Vessel> vs = FlightGlobals.VesselsLoaded;
            for (int v = 0; v < vs.Count; v++)
            {
                Vessel vessel = vs[v];
                if (vessel == null || vessel.packed || vessel.mainBody != body || vessel.parts == null) continue;
                // Only vessels within 500 m of the camera throw water.
                if ((vessel.transform.position - camPos).sqrMagnitude > 500f * 500f) continue;

                List<ModuleWheelBase> ws = WheelsOf(vessel);
                for (int m = 0; m < ws.Count; m++)
                {
                    ModuleWheelBase wheel = ws[m];
                    if (wheel == null || wheel.part == null || !wheel.isGrounded) continue;
                    Rigidbody rb = wheel.part.rb;
                    if (rb == null) continue;
                    Vector3 velocity = rb.velocity + krak;
                    float r = wheel.radius;
                    float spinning = 0.0f;
                    Vector3 at = wheel.part.transform.position;
                    try
                    {
                        KSPWheelController control = wheel.Wheel;
                        if (control != null)
                        {
                            if (control.wheelCollider != null && control.wheelCollider.radius > 0.01f) r = control.wheelCollider.radius;
                            var state = control.currentState;
                            if (state != null)
                            {
                                if (state.grounded) at = state.hit.point;
                                spinning = Mathf.Abs(state.angularVelocity) * r; // the speed of the tread
                            }
                        }
                    }
                    catch (Exception) { } // the wheel controller is not always there: the rigidbody and the part remain
                    Vector3 up = FlightGlobals.getUpAxis(body, at);
                    // Only the speed along the surface throws water.
                    Vector3 speed = velocity - up * Vector3.Dot(velocity, up);
                    float going = speed.magnitude;
                    if (going < 2f) continue; // a creeping wheel throws nothing
                    // The water under the tire: the film of rain, or the depth it rolls through.
                    float wet = film;
                    float above = Wet.AboveWater(body, at);
                    // wet is kilograms per square metre: the water depth, capped at the wheel
                    // radius, times 1000.
                    if (above < 0.0f) wet = Mathf.Max(wet, Mathf.Min(-above, r) * 1000.0f);
                    if (wet < 0.01f) continue;
                    // The width of the contact patch.
                    float patch = Mathf.Clamp(0.6f * r, 0.08f, 1.2f);
                    // Half the water in the swept strip. A 1 kg/m² film under a 0.5 m wheel at 10
                    // m/s gives 1.5 kg a second.
                    float wheelKgs = 0.5f * wet * patch * going;
                    WheelsKgs += wheelKgs; Wheels++;
                    if (throwing)
                    {
                        float sweep = Mathf.Max(spinning, going);
                        Vector3 ahead = speed.normalized;
                        float thrownKg = wheelKgs * dtScan;
                        // median is the median drop diameter in millimetres, so 10 m/s gives 1.5
                        // mm.
                        float median = Mathf.Clamp(15f / sweep, 0.15f, 3f); // faster tires throw finer drops
                        Vector3 sideways = Vector3.Cross(up, ahead);
                        float floor = (float)(((Vector3d)at - body.position).magnitude - body.Radius);
                        Vector3d atV = (Vector3d)at - body.position;
                        // A rooster tail behind the tire and a spray to either side.
                        Throw(atV - (Vector3d)(ahead * (0.5f * r)) + (Vector3d)(up * (0.6f * r)),
                              speed - ahead * (0.82f * sweep) + up * (0.57f * sweep), speed * 0.4f, 0.6f * thrownKg, median, 0.9f, 0.5f * r + 0.10f, 0.25f + 0.012f * going, floor);
                        // The rooster tail takes 60 percent, leaving about 35° up and backwards.
                        // Each side takes 20.
                        for (int side = -1; side <= 1; side += 2)
                            Throw(atV + (Vector3d)(sideways * (side * 0.6f * patch)),
                                  speed * 0.3f + sideways * (side * 0.5f * going) + up * (0.2f * going), speed * 0.2f, 0.2f * thrownKg, 1.6f * median, 0.8f, 0.3f * r + 0.10f, 0.20f + 0.01f * going, floor, 0.05f);
                    }
                }

                for (int m = 0; m < vessel.parts.Count; m++)
                {
                    Part p = vessel.parts[m];
                    if (p == null) continue;
                    uint id = p.flightID;
                    // Dry parts go into this scan's set, which the next call reads as the previous
                    // scan's.
                    if (!p.WaterContact) { dryNow.Add(id); continue; }
                    Rigidbody rb = p.rb;
                    // Without a rigidbody the vessel's surface velocity stands in.
                    Vector3 velocity = rb != null ? rb.velocity + krak : (Vector3)vessel.srf_velocity;
                    // A strike: a part that was dry at the last scan and has not been wet in the last two seconds.
                    bool struck = dry.Contains(id) && (!wetAt.TryGetValue(id, out double last) || now - last >= 2.0);
                    wetAt[id] = now;
                    if (struck && velocity.magnitude > 2f) Struck(body, p, velocity, now);
                    double portion = p.submergedPortion;
                    if (portion <= 0.02 || portion >= 0.98) continue; // clear of either surface
                    Vector3 at = p.transform.position;
                    Vector3 up = FlightGlobals.getUpAxis(body, at);
                    Vector3 speed = velocity - up * Vector3.Dot(velocity, up);
                    float going = speed.magnitude;
                    // Below 3.5 m/s there is no spray, and the rate rises from zero above it.
                    if (going < 3.5f) continue;
                    // The bow spray of a hull cutting the surface.
                    float d = Mathf.Sqrt(Mathf.Max((float)p.radiativeArea, 0.2f) / 12.566f);
                    float submerged = (float)portion * 2.0f * d;
                    // Full at 0.4 m of draught. With d = 1 m, half under, at 13.5 m/s this gives
                    // 12 kg a second.
                    float kgs = 1.2f * d * Mathf.Clamp01(submerged / 0.4f) * (going - 3.5f);
                    HullKgs += kgs; Hulls++;
                    if (throwing)
                    {
                        float above = Wet.AboveWater(body, at);
                        // A throw skipped here still counts in HullKgs.
                        if (float.IsInfinity(above)) continue;
                        Vector3 ahead = speed / going;
                        Vector3 sideways = Vector3.Cross(up, ahead);
                        Vector3d surface = (Vector3d)(at - up * above) - body.position;
                        float floor = (float)(surface.magnitude - body.Radius);
                        // 10 m/s gives 1.6 mm, within 0.3 to 2.5.
                        float median = Mathf.Clamp(1.6f * Mathf.Sqrt(10f / going), 0.3f, 2.5f);
                        // Each side takes half, thrown out at most 14 m/s and rising at most 6.
                        for (int side = -1; side <= 1; side += 2)
                            Throw(surface + (Vector3d)(sideways * (side * d) + ahead * (0.5f * d)),
                                  velocity * 0.15f + sideways * (side * Mathf.Min(0.32f * going, 14f)) + up * Mathf.Min(0.15f * going, 6f),
                                  velocity * 0.2f, 0.5f * kgs * dtScan, median, 0.8f, 0.4f * d + 0.20f, 0.30f + 0.03f * going, floor, 0.1f);
                    }
                }
            }

            // The parts that were dry at this scan.
            HashSet<uint> swap = dry; dry = dryNow; dryNow = swap;
            // Every 600 scans, entries older than 60 s or from the future are dropped. Keys are
            // collected first because a Dictionary cannot change during foreach.
            if (++scans % 600 == 0)
            {
                forget.Clear();
                foreach (var pair in wetAt) if (now - pair.Value > 60.0 || now < pair.Value) forget.Add(pair.Key);
                for (int i = 0; i < forget.Count; i++) wetAt.Remove(forget[i]);
                forget.Clear();
                foreach (var pair in blewAt) if (now - pair.Value > 60.0 || now < pair.Value) forget.Add(pair.Key);
                for (int i = 0; i < forget.Count; i++) blewAt.Remove(forget[i]);
                wheelsOf.Clear(); wheelsCounted.Clear(); // rebuilt on the next scan
            }
        }

        // The parts that have wheel behaviour, found once per vessel and re-found when its part count changes.
        private List<ModuleWheelBase> WheelsOf(Vessel v)
        {
            // A cache hit needs an unchanged part count. A change that keeps the count is seen
            // only when the cache is dropped every 600 scans.
            if (wheelsOf.TryGetValue(v.id, out var ws) && wheelsCounted.TryGetValue(v.id, out int counted) && counted == v.parts.Count) return ws;
            if (ws == null) { ws = new List<ModuleWheelBase>(); wheelsOf[v.id] = ws; }
            ws.Clear();
            for (int m = 0; m < v.parts.Count; m++)
            {
                Part p = v.parts[m];
                if (p == null) continue;
                ModuleWheelBase w = p.FindModuleImplementing<ModuleWheelBase>();
                if (w != null && w.wheelType != WheelType.LEG) ws.Add(w); // landing legs throw no spray
            }
            wheelsCounted[v.id] = v.parts.Count;
            return ws;
        }
    }
}
