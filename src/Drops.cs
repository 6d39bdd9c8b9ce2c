/*
 * Simulates drops of water, snow and ice on a window pane and turns them into two pictures for the
 * glass shader. Surfaced, Thrown and Step add drops. Step then moves each drop against the grip of
 * the glass, dries it, thaws or freezes it, and removes it. Merge joins drops that touch. Step
 * also keeps three 112 by 64 grids up to date: wet tracks, mist and dried spots. Draw writes one
 * quad per drop into the Picture render texture, and MistPicture packs the three grids into a
 * small RGBA texture. A fixed noise grid made in the constructor sets how firmly each part of the
 * glass holds water.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalWeather
{
    // Water on a window pane, read back by the glass itself.
    //
    // Each drop keeps its own position, velocity and volume. Drops run under gravity and the wind
    // blowing over them, take in what they pass over and leave a wet trail behind. The plate the
    // glass reads holds mist in red, tracks in green and spots in blue.
    internal sealed class Drops
    {
        /// <summary>
        /// Height of the pane in drop units. The width is wide times this, so positions run from
        /// minus to plus half of each.
        /// </summary>
        public const float Tall = 60f;

        // The fullest the pane ever is.
        public const int Most = 900;

        public const float Stands = 0.7071f;

        /// <summary>
        /// Used twice: as the spacing of the noise lattice that builds hold, and as the size of a
        /// square bucket in Merge.
        /// </summary>
        const float Bucket = 4f;

        // The plate behind the glass: mist, tracks and spots.
        const int GridX = 112, GridY = 64;

        /// <summary>
        /// True while anything is still visible or pinned on: mist, spots or tracks above their
        /// thresholds, positive condensation, or tracks held at a fixed level.
        /// </summary>
        public bool Lingers
        {
            get { return MistMost > 0.003f || spotsMost > 0.02f || tracksMost > 0.02f || Condense > 0f || TracksHeld >= 0f; }
        }

        // snow or ice holds a drop where it is
        static bool Solid(in Drop d)
        {
            return d.Snow > 0.5f || d.Ice > 0.5f;
        }

        public int Count { get { return count; } }

        // how much of the pane the drops cover
        public float Covered { get; private set; }

        // how many of them are running
        public int Running { get; private set; }

        /// <summary>
        /// Set by Draw when any drop has more than a trace of snow or ice.
        /// </summary>
        public bool Whitened { get; private set; }

        /// <summary>
        /// Highest mist value in the grid, updated at the end of each Step.
        /// </summary>
        public float MistMost { get; private set; }

        /// <summary>
        /// Sign decides what happens to frozen drops in Step: above zero snow and ice thaw, below
        /// zero liquid drops freeze, and at zero nothing changes.
        /// </summary>
        public float GlassC = 10f;

        /// <summary>
        /// Positive values add mist each second and negative values clear it faster. See the mist
        /// update in Step.
        /// </summary>
        public float Condense;

        /// <summary>
        /// These switches are static, so every Drops instance shares them.
        /// </summary>
        public static bool SnowOn = true;
        public static bool Splats = true;

        public static bool MistOn = true;
        /// <summary>
        /// Negative means the mist evolves freely. Zero or more pins every mist cell to this value
        /// times the hold of that cell, and stops thrown mist building up.
        /// </summary>
        public static float MistHeld = -1f;
        public static bool SpotsOn = true;

        public static bool StreaksOn = true;
        /// <summary>
        /// Negative means off. Zero or more floors each wet cell at this value, scaled between half
        /// and full by the hold of that cell.
        /// </summary>
        public static float TracksHeld = -1f;

        /// <summary>
        /// Live drops sit in drops[0..count). Everything from count upward is stale and is never
        /// read as a drop.
        /// </summary>
        int count;

        readonly Drop[] drops = new Drop[Most];
        /// <summary>
        /// The seed is fixed, so a fresh instance always gets the same hold pattern and the same
        /// sequence of drop sizes and positions.
        /// </summary>
        readonly System.Random random = new System.Random(20261013);

        /// <summary>
        /// wet, hold, mist and spots share one layout: index y * GridX + x, with x running left to
        /// right and y from the bottom edge of the pane up. Cell converts pane positions into this
        /// layout.
        /// </summary>
        readonly float[] wet = new float[GridX * GridY];
        readonly float[] hold = new float[GridX * GridY];
        readonly float[] mist = new float[GridX * GridY];
        /// <summary>
        /// Four bytes per cell, RGBA, refilled by MistPicture.
        /// </summary>
        readonly byte[] mistBytes = new byte[GridX * GridY * 4];
        Texture2D mistPicture;
        readonly float[] spots = new float[GridX * GridY];
        float spotsMost, tracksMost;

        struct Drop
        {
            public float X, Y, Vx, Vy;
            public float Volume;
            public float Grip;
            public bool Moving;

            // the axis a merge stretched it along, and by how much
            public float AxisX, AxisY, Squash;

            // what it has run since it last shed a small drop behind it
            public float Travel;

            // which droplet shape it is drawn with
            public int Seed;

            // how flattened it landed, easing back as it runs
            public float Flat;

            // how much of it is snow and how much ice
            public float Snow, Ice;
        }

        /// <summary>
        /// Linked lists for each bucket, used by Merge. heads holds the first drop index in a
        /// bucket, or -1, and next chains on to the following drop. heads grows to fit wider panes
        /// and never shrinks.
        /// </summary>
        int[] heads = new int[1];
        int[] next = new int[Most];
        /// <summary>
        /// Marks drops that Merge has absorbed. They are compacted out at the end of the merge.
        /// </summary>
        readonly bool[] gone = new bool[Most];

        /// <summary>
        /// Four vertices per drop for the mesh. corners carries position plus packed data, and
        /// marks carries snow, ice and a size ratio as UV0.
        /// </summary>
        Vector3[] corners = new Vector3[Most * 4];
        Vector3[] marks = new Vector3[Most * 4];
        /// <summary>
        /// Fixed triangle indices, two triangles per possible quad, filled once in the constructor.
        /// </summary>
        int[] order = new int[Most * 6];
        CommandBuffer draw;
        Material material;

        Mesh mesh;

        public RenderTexture Picture;

        int bucketsX, bucketsY;

        /// <summary>
        /// A flake spreads as the square root of its volume, not the cube root that Foot uses for
        /// water.
        /// </summary>
        static float FlakeFoot(float volume)
        {
            return 2.5f * Mathf.Sqrt(Mathf.Max(volume, 1e-6f));
        }

        /// <summary>
        /// Footprint radius used for holding, merging and drawing. For liquid drops it is Foot
        /// widened by up to a quarter when the drop is flattened. For snow it blends toward
        /// FlakeFoot by the snow share. For example, Snow 0.5 gives halfway between the two.
        /// </summary>
        static float FootOf(in Drop d)
        {
            return d.Snow <= 0f ? Foot(d.Volume) * (1f + 0.25f * d.Flat)
                : Mathf.Lerp(Foot(d.Volume) * (1f + 0.25f * d.Flat), FlakeFoot(d.Volume), d.Snow);
        }

        public Drops()
        {
            // the hold of the glass is a coarse lattice of noise interpolated down, made once here
            var anchors = new float[30 * 18];
            // A 30 by 18 lattice of uniform randoms. Since x / 4 reaches at most 27 plus 1 and y /
            // 4 at most 15 plus 1, every grid cell has all four corners inside it.
            for (int i = 0; i < anchors.Length; i++)
            {
                anchors[i] = (float)random.NextDouble();
            }

            for (int y = 0; y < GridY; y++)
            {
                for (int x = 0; x < GridX; x++)
                {
                    // Each grid cell samples the lattice at a quarter of its index and
                    // interpolates the four surrounding anchors bilinearly. One lattice step
                    // therefore spans four cells.
                    float fx = x / Bucket;
                    float fy = y / Bucket;
                    int x0 = (int)fx, y0 = (int)fy;
                    float tx = fx - x0, ty = fy - y0;
                    int stride = 30;
                    float a0 = anchors[y0 * stride + x0], a1 = anchors[y0 * stride + x0 + 1];
                    float a2 = anchors[(y0 + 1) * stride + x0], a3 = anchors[(y0 + 1) * stride + x0 + 1];
                    float noise = Mathf.Lerp(Mathf.Lerp(a0, a1, tx), Mathf.Lerp(a2, a3, tx), ty);

                    // Per-cell jitter of plus or minus 25 percent on top of the smooth noise, so
                    // hold ranges from 0.6 to just under 1.6.
                    hold[y * GridX + x] = 0.6f + 0.8f * noise * (0.75f + 0.5f * (float)random.NextDouble());
                }
            }

            // Quad i uses vertices 4i to 4i+3 as the triangles (0,1,2) and (0,2,3). This matches
            // the corner order Draw writes.
            for (int i = 0; i < Most; i++)
            {
                order[i * 6 + 0] = i * 4 + 0; order[i * 6 + 1] = i * 4 + 1; order[i * 6 + 2] = i * 4 + 2;
                order[i * 6 + 3] = i * 4 + 0; order[i * 6 + 4] = i * 4 + 2; order[i * 6 + 5] = i * 4 + 3;
            }
        }

        /// <summary>
        /// Removes all drops and all tracks, mist and spots. hold and the drawn textures are left
        /// untouched.
        /// </summary>
        public void Clear()
        {
            count = 0;
            Covered = 0f;
            Array.Clear(wet, 0, wet.Length);
            Array.Clear(mist, 0, mist.Length);
            MistMost = 0f;
            Array.Clear(spots, 0, spots.Length);
            spotsMost = 0f;
        }

        // the pane comes up out of water: fully wet, with drops all over it
        public void Surfaced(float speed, float wide)
        {
            // Existing drops are discarded and every wet cell is set to full, so the whole pane
            // reads as tracked.
            count = 0;

            for (int i = 0; i < wet.Length; i++)
            {
                wet[i] = 1f;
            }

            Array.Clear(mist, 0, mist.Length);
            Array.Clear(spots, 0, spots.Length);

            float halfX = 0.5f * wide * Drops.Tall;
            float halfY = Drops.Tall * 0.5f;
            // Sets a water budget from speed, clamped to 0.05 to 20. For example, speed 1 gives
            // 0.001 / 0.072 ≈ 0.0139, to the power 2/3 ≈ 0.0578, times 2.538 ≈ 0.147. With wide 1
            // the pane area is 3600, so water ≈ 0.15 × 0.147 × 3600 ≈ 79 volume units.
            float through = 2.538f * Mathf.Pow((0.001f * Mathf.Clamp(speed, 0.05f, 20f)) / 0.072f, 2f / 3f);
            float water = 0.15f * through * 2f * halfX * 2f * halfY;

            // Places drops until the budget is spent or the pane holds Most. The last drop may
            // overshoot the budget.
            while (water > 0f && count < Drops.Most)
            {
                double u = random.NextDouble();
                // Diameter is 0.5 plus an exponential tail, with u capped at 0.98 so the log stays
                // finite. It is clamped to 0.4 to 3.2 before the size factor is applied. Volume is
                // that of a sphere of this diameter.
                float drop = Mathf.Clamp(0.5f + (float)(-Math.Log(1.0 - u * 0.98) * 0.7), 0.4f, 3.2f) * Weather.Times(Weather.GlassSize);
                float volume = Mathf.PI * drop * drop * drop / 6f;

                drops[count] = new Drop
                {
                    X = (float)(random.NextDouble() * 2.0 - 1.0) * halfX,
                    Y = (float)(random.NextDouble() * 2.0 - 1.0) * halfY,
                    Volume = volume,
                    Grip = 0.8f + 0.4f * (float)random.NextDouble(),
                    Seed = random.Next(128),
                };

                count++;
                water -= volume;
            }
        }

        /// <summary>
        /// Footprint radius grows as the cube root of volume. A drop of diameter 1 has volume π/6 ≈
        /// 0.524, and 0.524 / 0.688 ≈ 0.761, so Foot ≈ 0.913. The 1e-6 floor keeps zero or negative
        /// volumes from producing NaN.
        /// </summary>
        public static float Foot(float volume)
        {
            return Mathf.Pow(Mathf.Max(volume, 1e-6f) / 0.688f, 1f / 3f);
        }

        /// <summary>
        /// Maps a pane position to a grid index, clamping anything off the pane to the edge cells.
        /// With wide 1.5 the pane is 90 wide: x = 0 gives column (0 + 0.5) × 112 = 56, y = −30
        /// gives row 0, and y = +30 gives 64, clamped to 63.
        /// </summary>
        int Cell(float x, float y, float wide)
        {
            int cx = Mathf.Clamp((int)((x / (wide * Drops.Tall) + 0.5f) * GridX), 0, GridX - 1);
            int cy = Mathf.Clamp((int)((y / Drops.Tall + 0.5f) * GridY), 0, GridY - 1);
            return cy * GridX + cx;
        }

        /// <summary>
        /// Adds water to a drop. The snow and ice shares fall in proportion, since the added volume
        /// counts as pure water.
        /// </summary>
        static void Join(ref Drop on, float volume)
        {
            float kept = on.Volume;
            on.Volume = kept + volume;

            // what joins is water, so the snow and ice share thin out
            on.Snow *= kept / on.Volume;
            // A drop that is ice and not snow keeps at least 0.55 ice, so it stays above the 0.5
            // threshold in Solid and remains frozen.
            on.Ice = on.Ice > 0.5f && on.Snow <= 0.5f ? Mathf.Max(on.Ice * kept / on.Volume, 0.55f) : on.Ice * kept / on.Volume;
        }

        void Land(float across, float hit, float halfX, float halfY)
        {
            float volume = Mathf.PI * across * across * across / 6f;

            // When the pane is full, the falling water is not lost: it joins a random existing
            // drop.
            if (count >= Most)
            {
                // the pane is as full of drops as it holds and more falls: it goes into one already there
                Join(ref drops[random.Next(count)], volume);
                return;
            }

            // how hard it struck decides whether it lands as a drop or as a splat
            float energy = 13.9f * hit * hit * across;

            // For example, across 1 and hit 4 give energy 13.9 × 16 ≈ 222, so flatten ≈ 0.16 and
            // there is no ring. Across 2 and hit 5 give 695, so flatten clamps to 1 and the ring
            // has 4 + 1 = 5 droplets.
            float flatten = Splats ? Mathf.Clamp01((energy - 150f) / 450f) : 0f;
            float x = (float)(random.NextDouble() * 2.0 - 1.0) * halfX;
            float y = (float)(random.NextDouble() * 2.0 - 1.0) * halfY;

            drops[count] = new Drop { X = x, Y = y, Volume = volume, Grip = 0.8f + 0.4f * (float)random.NextDouble(), Seed = random.Next(128), Flat = flatten };
            count++;

            // Only drops flattened past 0.3 throw droplets. The rest simply land flatter.
            if (flatten > 0.3f)
            {
                // a splat throws a ring of little drops, more the harder it hit
                float scatter = Foot(volume) * (1f + 0.25f * flatten);
                // Ring size is 4 plus one for every 400 units of energy, capped at 10.
                int ring = Mathf.Min(4 + (int)(energy / 400f), 10);

                // The ring stops early once the drop count reaches 540. Ring droplets are diameter
                // 0.2 to 0.35 with a high fixed grip of 1.3, placed 1.5 to 2.5 splat radii out.
                for (int i = 0; i < ring && count < 540; i++)
                {
                    float angle = (float)(random.NextDouble() * 2.0 * Math.PI);
                    float away = scatter * (1.5f + (float)random.NextDouble());
                    float little = 0.2f + 0.15f * (float)random.NextDouble();

                    drops[count] = new Drop
                    {
                        X = x + Mathf.Cos(angle) * away,
                        Y = y + Mathf.Sin(angle) * away,
                        Volume = Mathf.PI * little * little * little / 6f,
                        Grip = 1.3f,
                        Seed = random.Next(128),
                    };

                    count++;
                }
            }
        }

        // water thrown onto the pane in sizes: the small ones go to the mist, the rest land as drops
        public void Thrown(float[] landing, float[] hit, float wide)
        {
            // landing[i] is how many drops of size class i arrived, and hit[i] how hard they
            // struck. Only indices present in both landing and the Sizes table are used.
            float halfX = 0.5f * wide * Drops.Tall, halfY = Drops.Tall * 0.5f, scale = Weather.Times(Weather.GlassSize);
            float area = 4f * halfX * halfY;
            float water = 0f;

            for (int i = 0; i < landing.Length && i < NaturalWeather.Thrown.Sizes.Length; i++)
            {
                float fell = landing[i];

                if (fell <= 0f)
                {
                    continue;
                }

                float drop = NaturalWeather.Thrown.Sizes[i] * scale;
                float volume = Mathf.PI * drop * drop * drop / 6f;

                // Drops under 0.25 across never become drops. Unless mist is pinned, they raise
                // every mist cell toward 1 in proportion to the area they would cover, weighted by
                // the hold of that cell.
                if (drop < 0.25f)
                {
                    if (MistOn && !(MistHeld >= 0f))
                    {
                        float across = Foot(volume);
                        // The share of the pane this size class covers, capped at 1 so one large
                        // batch cannot push mist past full in a single pass.
                        float misted = Mathf.Min((fell * Mathf.PI * across * across) / area, 1f);

                        for (int j = 0; j < mist.Length; j++)
                        {
                            mist[j] = Mathf.Clamp01(mist[j] + misted * hold[j] * (1f - mist[j]));
                        }
                    }

                    continue;
                }

                water += fell * volume;

                // Stochastic rounding of fractional counts. For example, fell 2.3 gives 2 drops,
                // plus a third 30 percent of the time. The million cap keeps the cast to int in
                // range.
                int amount = (int)Mathf.Min(fell, 1000000f);

                if (random.NextDouble() < fell - amount)
                {
                    amount++;
                }

                // only so many actual drops; the rest of the water goes into drops already there
                int thrown = Mathf.Min(amount, 40);

                for (int j = 0; j < thrown; j++)
                {
                    // Each landed drop varies in size by a log-normal factor of about exp(±0.35)
                    // around the class size.
                    Land(drop * Mathf.Exp(((float)random.NextDouble() - 0.5f) * 0.7f), hit[i], halfX, halfY);
                }

                // Water from drops beyond the 40 actually placed is split evenly among up to 30
                // random existing drops. If the pane is empty, it is dropped.
                float spare = (amount - thrown) * volume;

                if (spare > 0f && count > 0)
                {
                    for (int j = Mathf.Min(count, 30), at = 0; at < j; at++)
                    {
                        Join(ref drops[random.Next(count)], spare / j);
                    }
                }
            }

            // the pane wets with as much as the fall brought
            float covered = Mathf.Min((20f * water) / area, 1f);

            // Each wet cell moves toward 1 by the covered share, where covered is twenty times the
            // landed volume per pane area, capped at 1.
            if (covered > 0.001f)
            {
                for (int i = 0; i < wet.Length; i++)
                {
                    wet[i] = wet[i] + covered * (1f - wet[i]);
                }
            }
        }

        /// <summary>
        /// Flung is the outward pull that can throw drops off. FlungMost keeps the largest value
        /// seen, and FlungCount counts drops thrown off. Step never resets any of the three.
        /// </summary>
        public float Flung;
        internal int FlungCount;
        internal float FlungMost;

        // down is the direction the wet is to run off
        public void Step(float dt, Vector2 down, Vector2 air, float into, Vector2 shaken, float dense,
            float arrive, float lambda, float flakes, float flakeLambda, float dry, float wide)
        {
            if (dt <= 0f)
            {
                return;
            }

            // Longer frames are cut to 0.05 seconds, so one long frame cannot fling or move drops
            // too far in a single step.
            dt = Mathf.Min(dt, 0.05f);

            FlungMost = Mathf.Max(FlungMost, Flung);

            float halfX = 0.5f * wide * Drops.Tall;
            float halfY = Drops.Tall * 0.5f;
            float scale = Weather.Times(Weather.GlassSize);
            float baking = Weather.Times(Weather.GlassDry);

            // drops that fall in
            {
                float want = arrive * dt;
                // Stochastic rounding again: arrive drops per second times dt, with the fraction
                // becoming an extra drop by chance.
                int born = (int)want + (random.NextDouble() < want - (int)want ? 1 : 0);

                for (int i = 0; i < born; i++)
                {
                    double u = random.NextDouble();
                    // Larger lambda gives smaller drops. Lambda is floored at 1 and the diameter
                    // clamped to 0.25 to 3.5 before the size factor is applied.
                    float drop = Mathf.Clamp(0.25f + (float)(-Math.Log(1.0 - u * 0.985) / Mathf.Max(lambda, 1f)), 0.25f, 3.5f) * scale;

                    // how hard it struck rides its own falling speed on top of the speed into the rain
                    float fell = Mathf.Max(9.65f - 10.3f * Mathf.Exp(-0.6f * drop), 0.5f);
                    // For example, a drop 2 across gives fell = 9.65 − 10.3 × e^−1.2 ≈ 6.55, so it
                    // strikes with into plus about 3.27.
                    Land(drop, Mathf.Max(into, 0f) + 0.5f * fell, halfX, halfY);
                }
            }

            // and snow leaves its flakes on the glass, kept as drops like any other
            float flying = SnowOn ? flakes * dt : 0f;
            // Flakes arrive the same way as rain but go straight in as fully snow drops. They skip
            // Land, so they never splat, and they are only added while there is room.
            int lands = (int)flying + (random.NextDouble() < flying - (int)flying ? 1 : 0);

            for (int i = 0; i < lands && count < Most; i++)
            {
                double u = random.NextDouble();
                float flake = Mathf.Clamp(0.2f + (float)(-Math.Log(1.0 - u * 0.985) / Mathf.Max(flakeLambda, 0.3f)), 0.2f, 3.5f) * scale;

                drops[count] = new Drop
                {
                    X = (float)(random.NextDouble() * 2.0 - 1.0) * halfX,
                    Y = (float)(random.NextDouble() * 2.0 - 1.0) * halfY,
                    Volume = Mathf.PI * flake * flake * flake / 6f,
                    Grip = 0.8f + 0.4f * (float)random.NextDouble(),
                    Seed = random.Next(128),
                    Snow = 1f,
                };

                count++;
            }

            // every drop for itself
            float across = 1.2f * Mathf.Max(dense, 0f);
            int rolling = 0;
            float covered = 0f;

            // The loop reads count on every pass, so droplets shed in this loop are themselves
            // simulated in the same step.
            for (int n = 0; n < count; n++)
            {
                ref Drop d = ref drops[n];
                float footprint = FootOf(in d);
                float mass = d.Volume * 1e-6f;
                // The effective wind is the air plus an outward term that grows with distance from
                // the centre in proportion to into, then halved.
                float windX = air.x + into * 0.6f * d.X / halfY;
                float windY = air.y + into * 0.6f * d.Y / halfY;
                windX *= 0.5f;
                windY *= 0.5f;
                float speed = Mathf.Sqrt(windX * windX + windY * windY);

                // the wind pushes on the drop's cross-section, its weight on its mass
                float waterFoot = Foot(d.Volume);
                // The cross-section is built from the water footprint alone, scaled by 0.001. Drag
                // is proportional to speed here, which makes the wind force quadratic in wind
                // speed.
                float section = 2f * waterFoot * 0.001f * (waterFoot * 0.414f * 0.001f) * 0.7f;
                float drag = 0.5f * across * section * speed;
                float pullX = mass * (down.x - shaken.x) + drag * windX;
                float pullY = mass * (down.y - shaken.y) + drag * windY;

                // hold is what tries to keep it, more on a spot and less where wetter
                int at = Cell(d.X, d.Y, wide);
                // Grip of the glass: it rises with footprint, local hold, dried spots and the grip
                // of the drop itself, and falls by up to 65 percent on fully wet cells. Running
                // over earlier tracks therefore loosens it.
                float force = 3.528e-05f * footprint * hold[at] * (1f + 0.8f * spots[at]) * d.Grip * (1f - 0.65f * wet[at]);
                float pull = Mathf.Sqrt(pullX * pullX + pullY * pullY);

                // flung off the pane outright when the pull is well past what holds it
                if (Flung > 0f && d.Ice < 0.5f && mass * Flung > 2.5f * force)
                {
                    // A volume of −1 marks the drop for removal in the loop below, where the
                    // negative volume also stops it leaving a spot. Ice drops are never flung.
                    d.Volume = -1f;
                    FlungCount++;
                    continue;
                }

                // snow and ice do not run; a running drop needs less to keep going
                float capacity = Solid(in d) ? float.MaxValue : d.Moving ? 0.55f * force : force;

                // A drop already running only has to beat 55 percent of the hold to keep moving. A
                // drop that has stopped has to beat all of it. This hysteresis keeps drops from
                // flickering between the two states.
                if (pull <= capacity)
                {
                    d.Moving = false;
                    d.Vx = d.Vy = 0f;
                }
                else
                {
                    d.Moving = true;
                    rolling++;

                    // Only the part of the pull above the hold drives the drop, along the same
                    // direction as the pull.
                    float share = (pull - capacity) / pull;
                    float boundX = pullX * share, boundY = pullY * share;

                    // what it is already in motion along says which way is sideways
                    float alongX = d.Vx, alongY = d.Vy;
                    float alongSpeed = Mathf.Sqrt(alongX * alongX + alongY * alongY);
                    // Below a tiny speed there is no motion to go by, so the direction of the
                    // driving force stands in as the heading.
                    float alongUnitX = alongSpeed > 1e-3f ? alongX / alongSpeed : boundX / pull;
                    float alongUnitY = alongSpeed > 1e-3f ? alongY / alongSpeed : boundY / pull;
                    float sideX = -alongUnitY, sideY = alongUnitX;

                    // the hold read to either side sets the drop turning toward the side that holds less
                    int passingSide = Cell(d.X + (alongUnitX + sideX) * footprint, d.Y + (alongUnitY + sideY) * footprint, wide);
                    int passDipped = Cell(d.X + (alongUnitX - sideX) * footprint, d.Y + (alongUnitY - sideY) * footprint, wide);
                    float sideWet = hold[passingSide] * (1f - 0.65f * wet[passingSide]);
                    float dipWet = hold[passDipped] * (1f - 0.65f * wet[passDipped]);
                    // Compares the hold one footprint ahead, offset to either side. The drop is
                    // pushed toward the side that holds less, by 0.8 times the difference, limited
                    // to 60 percent of the pull. This gives the wandering runs.
                    float skewed = Mathf.Clamp((dipWet - sideWet) * 0.8f, -0.6f, 0.6f) * pull;

                    boundX += sideX * skewed;
                    boundY += sideY * skewed;

                    float stiction = 0.25f * footprint * 0.001f;
                    float vx = d.Vx * 0.001f, vy = d.Vy * 0.001f;

                    // Velocities are scaled by 0.001 for integration and back by 1000 after. The
                    // update is semi-implicit: force over mass times dt is added, then divided by
                    // 1 + k dt for a drag k proportional to footprint over mass. This stays stable
                    // for small drops whose mass is tiny.
                    vx = (vx + (boundX / mass) * dt) / (1f + (stiction / mass) * dt);
                    vy = (vy + (boundY / mass) * dt) / (1f + (stiction / mass) * dt);

                    float speedNow = Mathf.Sqrt(vx * vx + vy * vy);

                    // Caps speed at 1.5 in integration units, which is 1500 in stored Vx and Vy.
                    if (speedNow > 1.5f)
                    {
                        vx *= 1.5f / speedNow;
                        vy *= 1.5f / speedNow;
                        speedNow = 1.5f;
                    }

                    d.Vx = vx * 1000f;
                    d.Vy = vy * 1000f;

                    // writing the wet track it leaves behind as it passes, clearing the mist there
                    float runX = d.Vx * dt, runY = d.Vy * dt;
                    float traveled = Mathf.Sqrt(runX * runX + runY * runY);
                    // One wet stamp roughly every 0.8 units travelled, between 1 and 24 per step.
                    // For example, moving 2 units writes 3 stamps along the path. Each stamp sets
                    // the cell fully wet and clears its mist.
                    int leaving = Mathf.Clamp((int)(traveled / 0.8f) + 1, 1, 24);

                    for (int k = 1; k <= leaving; k++)
                    {
                        int stamp = Cell(d.X + runX * k / leaving, d.Y + runY * k / leaving, wide);
                        wet[stamp] = 1f;
                        mist[stamp] = 0f;
                    }

                    d.X += runX;
                    d.Y += runY;
                    d.Travel += traveled;

                    // now and then it sheds a small drop behind it as it runs
                    float laid = Mathf.Max(0.6f, 2.6f * footprint / (1f + speedNow * 4f));
                    // A slow, large drop sheds less often and loses a smaller share: 0.8 percent
                    // at rest, rising to 3 percent once the scaled speed reaches a third.
                    float fraction = Mathf.Lerp(0.008f, 0.03f, Mathf.Clamp01(speedNow * 3f));

                    // Shedding also needs a drop large enough that the shed part itself survives
                    // the 0.004 removal threshold, free room on the pane, and a 70 percent chance.
                    if (d.Travel > laid && d.Volume > 0.15f && d.Volume * fraction >= 0.004f && count < Most && random.NextDouble() < 0.7)
                    {
                        d.Travel = 0f;
                        float shed = d.Volume * fraction;
                        d.Volume -= shed;

                        float storedSpeed = Mathf.Max(Mathf.Sqrt(d.Vx * d.Vx + d.Vy * d.Vy), 1e-3f);
                        float behind = footprint * 0.8f;

                        // The new droplet starts still, one footprint times 0.8 behind along the
                        // direction of motion, with the high fixed grip 1.3 so it tends to stay
                        // put.
                        drops[count] = new Drop
                        {
                            X = d.X - d.Vx / storedSpeed * behind,
                            Y = d.Y - d.Vy / storedSpeed * behind,
                            Volume = shed,
                            Grip = 1.3f,
                            Seed = random.Next(128),
                        };

                        count++;
                    }
                }

                // the drop dries, except for what of it is snow or ice
                d.Volume -= (0.0006f + 0.006f * dry) * footprint * dt * baking * (1f - Mathf.Max(d.Snow, d.Ice));

                // Drying runs just before this, and the frozen share of a drop does not dry. With
                // snow switched off, all snow and ice turns instantly to water.
                if (!SnowOn)
                {
                    d.Snow = d.Ice = 0f;
                }
                else if (GlassC > 0f)
                {
                    // a warm pane thaws it, the smaller the faster
                    float thaw = dt * GlassC / (20f * Mathf.Pow(Mathf.Max(d.Volume, 0.05f), 1f / 3f));
                    // Thaw scales with glass temperature and inversely with the cube root of
                    // volume, floored at 0.05. GlassC 10 on a drop of volume 1 removes 0.5 of the
                    // share each second.
                    d.Snow = Mathf.Max(0f, d.Snow - thaw);
                    d.Ice = Mathf.Max(0f, d.Ice - thaw);
                }
                else if (GlassC < 0f && d.Snow < 0.5f)
                {
                    // A cold pane freezes liquid drops. −dt × GlassC is positive, so ice grows up
                    // to 1, faster for small drops. Snow over half stays snow.
                    d.Ice = Mathf.Min(1f, d.Ice - dt * GlassC / (8f * Mathf.Pow(Mathf.Max(d.Volume / 4f, 0.01f), 1f / 3f)));
                }

                // Merge stretching relaxes with a 35 ms time constant. Landing flatness fades only
                // while running, with a 0.3 s time constant.
                d.Squash *= Mathf.Exp(-dt / 0.035f);

                if (d.Moving)
                {
                    d.Flat *= Mathf.Exp(-dt / 0.3f);
                }

                // Footprint areas are summed even where drops overlap, so Covered can
                // overestimate. It is capped at 1.
                covered += Mathf.PI * footprint * footprint;
            }

            Covered = Mathf.Clamp01(covered / (4f * halfX * halfY));

            for (int n = 0; n < count; n++)
            {
                ref Drop d = ref drops[n];

                float fringing = Foot(d.Volume);
                // A drop counts as off the pane only once its whole footprint is past an edge.
                bool outside = Mathf.Abs(d.X) > halfX + fringing || Mathf.Abs(d.Y) > halfY + fringing;

                // a drop dried to nothing, flung off, or run off the pane is no longer there
                if (d.Volume < 0.004f || outside)
                {
                    // one that dried where it stood leaves a spot behind
                    if (!outside && d.Volume >= 0f && !d.Moving && SpotsOn)
                    {
                        // A spot builds by 0.2 for each drop that dries in place, up to 1. Drops
                        // that dried while running leave none.
                        int cell = Cell(d.X, d.Y, wide);
                        spots[cell] = Mathf.Min(1f, spots[cell] + 0.2f);
                    }

                    // Swap-remove: the last drop fills the slot and n steps back so that drop is
                    // checked too. Drop order is not preserved.
                    drops[n] = drops[count - 1];
                    count--;
                    n--;
                }
            }

            // Merge runs after removal, so it only sees live drops, and it runs before Running is
            // counted.
            Merge(wide);

            int moving = 0;

            for (int n = 0; n < count; n++)
            {
                if (drops[n].Moving)
                {
                    moving++;
                }
            }

            // how many are in motion
            Running = moving;

            // the wet tracks dry off
            float hung = Mathf.Exp(-(dt * baking) / (40f + 200f * (1f - dry)));

            // Tracks decay each step. The time constant is 40 seconds on a fully dry setting and
            // up to 240 on a damp one, stretched or shortened by the drying factor.
            for (int at = 0; at < wet.Length; at++)
            {
                wet[at] *= hung;
            }

            // Applied after the decay, so held tracks never fall below their floor.
            if (TracksHeld >= 0f)
            {
                for (int at = 0; at < wet.Length; at++)
                {
                    wet[at] = Mathf.Max(wet[at], TracksHeld * (0.5f + 0.5f * hold[at]));
                }
            }

            // the mist gathers with the rain and the condensing, and fades as the glass dries
            float mistMost = 0f;

            if (!MistOn)
            {
                Array.Clear(mist, 0, mist.Length);
            }
            else if (MistHeld >= 0f)
            {
                // Pinned mist overrides everything, including wet stamps cleared earlier in this
                // step.
                for (int at = 0; at < mist.Length; at++)
                {
                    mist[at] = Mathf.Clamp01(MistHeld * hold[at]);
                }
            }
            else
            {
                // Mist gathers with the rain rate (arrive / 30) and with drop size through lambda,
                // at between 10 and 100 percent of the full rate. Positive Condense adds to this.
                // It fades with drying and with negative Condense.
                float gathering = 0.012f * (arrive / 30f) * Mathf.Clamp((lambda - 2f) / 4f, 0.1f, 1f) * dt + Mathf.Max(Condense, 0f) * dt;
                float lasting = Mathf.Exp(-dt * (baking * (0.004f + 0.03f * dry) + Mathf.Max(-Condense, 0f)));

                for (int at = 0; at < mist.Length; at++)
                {
                    // Each cell approaches 1 weighted by its hold, then the whole value is
                    // multiplied by the fade factor, so a steady state sits below 1.
                    mist[at] = Mathf.Clamp01((mist[at] + gathering * hold[at] * (1f - mist[at])) * lasting);
                }
            }

            for (int at = 0; at < mist.Length; at++)
            {
                mistMost = Mathf.Max(mistMost, mist[at]);
            }

            MistMost = mistMost;

            float wetMost = 0f;

            for (int at = 0; at < wet.Length; at++)
            {
                wetMost = Mathf.Max(wetMost, wet[at]);
            }

            float spotMost = 0f;

            // Spots are cleared here only when switched off. With spots on they never fade.
            if (!SpotsOn)
            {
                Array.Clear(spots, 0, spots.Length);
            }

            for (int at = 0; at < spots.Length; at++)
            {
                spotMost = Mathf.Max(spotMost, spots[at]);
            }

            spotsMost = spotMost;

            // With streaks off, tracks still exist in wet, but they are reported as absent.
            tracksMost = StreaksOn ? wetMost : 0f;
        }

        // drops that touch run together; the buckets keep the search to near neighbours
        void Merge(float wide)
        {
            // Drops are sorted into square buckets of side Bucket, with one padding bucket on each
            // side of the pane. Each drop then searches the buckets its footprint can reach for
            // touching partners.
            float halfX = 0.5f * wide * Drops.Tall;
            float halfY = Drops.Tall * 0.5f;

            // The extra two buckets hold the padding. Together with the +1 offset in BucketOf,
            // this gives drops just off the pane their own edge buckets.
            bucketsX = Mathf.CeilToInt((2f * halfX) / Bucket) + 2;
            bucketsY = Mathf.CeilToInt((2f * halfY) / Bucket) + 2;

            if (heads.Length < bucketsX * bucketsY)
            {
                heads = new int[bucketsX * bucketsY];
            }

            for (int i = 0; i < bucketsX * bucketsY; i++)
            {
                heads[i] = -1;
            }

            // The lists are built from positions before any merge in this pass. A drop moved by a
            // merge is still found where it was.
            for (int n = 0; n < count; n++)
            {
                int b = BucketOf(drops[n].X, drops[n].Y, halfX, halfY);
                next[n] = heads[b];
                heads[b] = n;
            }

            // Only the live range is cleared. gone is read only for indices below count.
            Array.Clear(gone, 0, count);

            bool any = false;

            for (int n = 0; n < count; n++)
            {
                // Snow and ice drops never take others in as n. A liquid n can still be taken in
                // by an ice drop below.
                if (gone[n] || Solid(in drops[n]))
                {
                    continue;
                }

                float footN = FootOf(in drops[n]);

                // the bucket the drop is in and every bucket its footprint can reach from there
                int bucketX = Mathf.Clamp((int)((drops[n].X + halfX) / Bucket) + 1, 0, bucketsX - 1);
                int bucketY = Mathf.Clamp((int)((drops[n].Y + halfY) / Bucket) + 1, 0, bucketsY - 1);
                // The search reaches footN plus 3.5 out. For example, footN 1 gives ceil(4.5 / 4)
                // = 2 buckets in each direction.
                int reach = Mathf.CeilToInt((footN + 3.5f) / Bucket);

                for (int by = Mathf.Max(0, bucketY - reach); by <= Mathf.Min(bucketsY - 1, bucketY + reach); by++)
                {
                    for (int bx = Mathf.Max(0, bucketX - reach); bx <= Mathf.Min(bucketsX - 1, bucketX + reach); bx++)
                    {
                        int o = heads[by * bucketsX + bx];

                        while (o >= 0)
                        {
                            // Once n has been absorbed, the remaining candidates are skipped
                            // through without merging.
                            if (o != n && !gone[o] && !gone[n])
                            {
                                // an ice drop takes in what meets it; snow passes through what is there
                                bool freezes = drops[o].Ice > 0.5f && drops[o].Snow <= 0.5f;

                                // Snow never merges. A drop that is ice but not snow is the only
                                // solid that takes part.
                                if (Solid(in drops[o]) && !freezes)
                                {
                                    o = next[o];
                                    continue;
                                }

                                float footO = FootOf(in drops[o]);
                                float dx = drops[o].X - drops[n].X, dy = drops[o].Y - drops[n].Y;

                                // Drops join slightly before their footprints fully overlap the
                                // sum, at 96 percent of the summed radii.
                                float touching = (footN + footO) * 0.96f;

                                if (dx * dx + dy * dy > touching * touching)
                                {
                                    o = next[o];
                                    continue;
                                }

                                // The frozen drop o absorbs n in place, without moving. Ice never
                                // falls below 0.55, so the result stays frozen.
                                if (freezes)
                                {
                                    // the frozen drop takes the other in by volume, where it stands
                                    ref Drop dropO = ref drops[o];
                                    ref Drop dropN = ref drops[n];
                                    float a = dropO.Volume, b = dropN.Volume, r = a + b;

                                    dropO.Ice = Mathf.Max((dropO.Ice * a + dropN.Ice * b) / r, 0.55f);
                                    dropO.Flat = (dropO.Flat * a + dropN.Flat * b) / r;
                                    dropO.Volume = r;
                                    gone[n] = true;
                                    any = true;
                                }
                                else
                                {
                                    // n takes o in, everything weighed by volume, and is stretched
                                    // along the line between them
                                    ref Drop dropN = ref drops[n];
                                    ref Drop dropO = ref drops[o];
                                    float vn = dropN.Volume, vo = dropO.Volume, v = vn + vo;
                                    float distance = Mathf.Sqrt(dx * dx + dy * dy);

                                    // The merged drop sits at the volume-weighted centre and
                                    // carries the volume-weighted velocity and shares. It is
                                    // running if either part was.
                                    dropN.X = (dropN.X * vn + dropO.X * vo) / v;
                                    dropN.Y = (dropN.Y * vn + dropO.Y * vo) / v;
                                    dropN.Vx = (dropN.Vx * vn + dropO.Vx * vo) / v;
                                    dropN.Vy = (dropN.Vy * vn + dropO.Vy * vo) / v;
                                    dropN.Moving = dropN.Moving || dropO.Moving;
                                    dropN.Grip = (dropN.Grip * vn + dropO.Grip * vo) / v;
                                    dropN.Flat = (dropN.Flat * vn + dropO.Flat * vo) / v;
                                    dropN.Snow = (dropN.Snow * vn + dropO.Snow * vo) / v;
                                    dropN.Ice = (dropN.Ice * vn + dropO.Ice * vo) / v;
                                    dropN.Volume = v;

                                    if (distance > 1e-4f)
                                    {
                                        dropN.AxisX = dx / distance;
                                        dropN.AxisY = dy / distance;
                                        // Squash grows with how far apart the two centres were
                                        // relative to the new footprint, capped at 0.6. For
                                        // example, 1 apart with Foot(v) 1.2 gives 1 / 1.2 × 0.45 ≈
                                        // 0.375.
                                        dropN.Squash = Mathf.Min(0.6f, distance / Mathf.Max(Foot(v), 0.05f) * 0.45f);
                                    }

                                    // the bigger of the two keeps its own shape
                                    if (vo > vn)
                                    {
                                        dropN.Seed = dropO.Seed;
                                    }

                                    gone[o] = true;
                                    any = true;
                                    // The footprint is recomputed so that further candidates in
                                    // the same search are tested against the grown drop.
                                    footN = FootOf(in dropN);
                                }
                            }

                            o = next[o];
                        }
                    }
                }
            }

            // When nothing merged, the array is already compact.
            if (!any)
            {
                return;
            }

            int kept = 0;

            // Stable compaction: surviving drops keep their relative order.
            for (int n = 0; n < count; n++)
            {
                if (!gone[n])
                {
                    drops[kept++] = drops[n];
                }
            }

            count = kept;
        }

        /// <summary>
        /// Same mapping as the search in Merge: a +1 padding offset, clamped so any position lands
        /// in some bucket.
        /// </summary>
        int BucketOf(float x, float y, float halfX, float halfY)
        {
            int bucketX = Mathf.Clamp((int)((x + halfX) / Bucket) + 1, 0, bucketsX - 1);
            int bucketY = Mathf.Clamp((int)((y + halfY) / Bucket) + 1, 0, bucketsY - 1);
            return bucketY * bucketsX + bucketX;
        }

        public void Draw(CommandBuffer c, Material drawn, float wide, int high, float shutter)
        {
            // The render texture is height high and width high × wide, each at least 16, in two
            // half-float channels. It is recreated whenever the size or format differs.
            int width = Mathf.Max(16, Mathf.RoundToInt(high * wide));
            int height = Mathf.Max(16, high);

            // The old texture is released and destroyed before the new one is made, so resizing
            // each frame does not leak GPU memory.
            if (Picture == null || Picture.width != width || Picture.height != height || Picture.format != RenderTextureFormat.RGHalf)
            {
                if (Picture != null)
                {
                    Picture.Release();
                    UnityEngine.Object.Destroy(Picture);
                }

                Picture = new RenderTexture(width, height, 16, RenderTextureFormat.RGHalf, RenderTextureReadWrite.Linear);
                Picture.name = "Natural Weather: water on the glass";
                Picture.filterMode = FilterMode.Bilinear;
                Picture.wrapMode = TextureWrapMode.Clamp;
                Picture.useMipMap = true;
                Picture.autoGenerateMips = false;
                Picture.Create();
            }

            // The mesh is created once and then rewritten every call, so it is marked dynamic.
            if (mesh == null)
            {
                mesh = new Mesh { name = "Natural Weather: drops on the glass" };
                mesh.MarkDynamic();
            }

            float halfY = Drops.Tall * 0.5f;
            int quads = 0;
            bool snows = false;

            // Each drop becomes one oriented quad in pane coordinates, 4 percent larger than its
            // footprint.
            for (int n = 0; n < count; n++)
            {
                Drop d = drops[n];
                snows = snows || d.Snow > 0.01f || d.Ice > 0.01f;

                float radius = FootOf(in d) * 1.04f;

                // a running drop is stretched along its motion and by what the shutter sweeps
                float speed = Mathf.Sqrt(d.Vx * d.Vx + d.Vy * d.Vy);
                float halfLong, halfCross, centerX = d.X, centerY = d.Y;
                float alongX, alongY;

                // Only drops running faster than 0.5 are stretched along their motion. Other drops
                // use their merge squash if it exceeds 0.02, or else a plain square.
                if (d.Moving && speed > 0.5f)
                {
                    alongX = d.Vx / speed;
                    alongY = d.Vy / speed;

                    float stretched = speed * shutter;
                    // The long half grows with speed, by at most 80 percent, and the cross half
                    // shrinks by the same factor. The shutter sweep speed × shutter is then added
                    // to the long half. For example, radius 1, speed 30, shutter 0.02 gives long
                    // 1.5 + 0.3 = 1.8 and cross ≈ 0.667.
                    halfLong = radius * (1f + Mathf.Min(speed / Drops.Tall, 0.8f)) + 0.5f * stretched;
                    halfCross = radius * radius / (radius * (1f + Mathf.Min(speed / Drops.Tall, 0.8f)));
                    // The centre moves back by half the sweep, so the streak trails behind the
                    // current position.
                    centerX = d.X - alongX * 0.5f * stretched;
                    centerY = d.Y - alongY * 0.5f * stretched;
                }
                else if (d.Squash > 0.02f)
                {
                    alongX = d.AxisX;
                    alongY = d.AxisY;
                    halfLong = radius * (1f + d.Squash);
                    halfCross = radius / (1f + d.Squash);
                }
                else
                {
                    alongX = 1f;
                    alongY = 0f;
                    halfLong = halfCross = radius;
                }

                float acrossX = -alongY, acrossY = alongX;
                // Dividing by halfY and then by wide maps the pane onto −1 to 1 on both axes,
                // since halfX equals wide × halfY.
                float scale = 1f / halfY;

                // footprint, flatness and shape seed packed into the corner's third coordinate
                int packed = (Mathf.Clamp(Mathf.RoundToInt(FootOf(in d) / 0.02f), 1, 1023) * 8 + Mathf.Clamp(Mathf.RoundToInt(d.Flat * 7f), 0, 7)) * 128 + (d.Seed & 127);
                // UV0 carries the snow share, the ice share and, for snowy drops, the ratio of the
                // water footprint to the drawn footprint.
                Vector3 flake = new Vector3(d.Snow, d.Ice, d.Snow > 0f ? Foot(d.Volume) * (1f + 0.25f * d.Flat) / Mathf.Max(FootOf(in d), 1e-4f) : 1f);

                for (int corner = 0; corner < 4; corner++)
                {
                    // s and t go around the quad as (−1,−1), (1,−1), (1,1), (−1,1), matching the
                    // triangle order set in the constructor.
                    float s = corner == 1 || corner == 2 ? 1f : -1f;
                    float t = corner >= 2 ? 1f : -1f;

                    float x = centerX + alongX * s * halfLong + acrossX * t * halfCross;
                    float y = centerY + alongY * s * halfLong + acrossY * t * halfCross;

                    // The z coordinate is corner + 4 × packed. packed is footprint in 0.02 steps
                    // (1 to 1023) times 8, plus flatness in eighths (0 to 7), all times 128, plus
                    // the 7-bit seed. Its largest value is 2^20 − 1, so z stays below 2^24 and is
                    // exact in a float. For example, footprint 0.9, flat 0 and seed 5 give packed
                    // (45 × 8) × 128 + 5 = 46085.
                    corners[quads * 4 + corner] = new Vector3(x * scale / wide, y * scale, corner + 4f * packed);
                    marks[quads * 4 + corner] = flake;
                }

                quads++;
            }

            // the quad after the last drawn one is zeroed
            for (int at = quads * 4; at < System.Math.Min(corners.Length, (quads + 1) * 4); at++)
            {
                // Only the four vertices straight after the last drawn quad are cleared. Vertices
                // beyond them keep values from earlier frames.
                corners[at] = Vector3.zero;
                marks[at] = Vector3.zero;
            }

            Whitened = snows;
            // The full vertex arrays are uploaded every time, but the index count limits the
            // triangles to the quads written this frame.
            mesh.Clear(false);
            mesh.vertices = corners;
            mesh.SetUVs(0, marks);
            mesh.SetIndices(order, 0, quads * 6, MeshTopology.Triangles, 0, false);
            // Huge bounds, so the mesh is never culled.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 10000f);

            // The texture is cleared to zero on both color and depth before drawing, so an empty
            // pane reads as all zero.
            c.SetRenderTarget(Picture);
            c.ClearRenderTarget(true, true, Color.clear);

            if (quads > 0)
            {
                c.DrawMesh(mesh, Matrix4x4.identity, drawn, 0, 0);
            }

            // Mips are built explicitly because automatic generation was turned off when the
            // texture was created.
            c.GenerateMips(Picture);
        }

        // mist in red, tracks in green, spots in blue; black while there is none of them
        public Texture MistPicture()
        {
            // Uses the same thresholds as Lingers. Below all of them the shared black texture is
            // returned and no upload happens.
            if (MistMost < 0.003f && tracksMost < 0.02f && spotsMost < 0.02f)
            {
                return Texture2D.blackTexture;
            }

            if (mistPicture == null)
            {
                mistPicture = new Texture2D(GridX, GridY, TextureFormat.RGBA32, false, true)
                {
                    name = "Natural Weather: mist, tracks and spots on the glass",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
            }

            // With streaks off, the green channel is written as zero while wet itself is left
            // unchanged.
            float tracked = StreaksOn ? 255f : 0f;

            for (int at = 0; at < mist.Length; at++)
            {
                // Each grid value from 0 to 1 is rounded to a byte. Alpha is always opaque.
                mistBytes[4 * at] = (byte)Mathf.RoundToInt(255f * mist[at]);
                mistBytes[4 * at + 1] = (byte)Mathf.RoundToInt(tracked * wet[at]);
                mistBytes[4 * at + 2] = (byte)Mathf.RoundToInt(255f * spots[at]);
                mistBytes[4 * at + 3] = 255;
            }

            // Uploads the bytes in grid order, bottom row first, without building mips.
            mistPicture.SetPixelData(mistBytes, 0);
            mistPicture.Apply(false);
            return mistPicture;
        }

        public void Dispose()
        {
            // Frees the three Unity objects this instance created and clears their references, so
            // a second call does nothing.
            if (mistPicture != null) { UnityEngine.Object.Destroy(mistPicture); mistPicture = null; }
            if (Picture != null) { Picture.Release(); UnityEngine.Object.Destroy(Picture); Picture = null; }
            if (mesh != null) { UnityEngine.Object.Destroy(mesh); mesh = null; }
        }
    }
}
