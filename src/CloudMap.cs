/*
 * Builds three 256×128 textures that cover a whole body in latitude and longitude, with cloud
 * cover, kinds, heights, water, rain and storm packed into their colour channels. It also sums up
 * the clouds near one spot: highest top, lowest base, fog bounds and the mean height of high
 * cloud. Update runs on the main thread: it takes up a finished Make, copies the next* fields into
 * the public ones and uploads the pixels, then decides whether to start another Make with
 * Task.Run. Make writes only the next* fields, and Update reads them only after the task
 * completes, so only one Make is in flight at a time.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Keystone;

namespace NaturalWeather
{
    internal sealed class CloudMap
    {
        /// <summary>
        /// Width covers 360 degrees of longitude and height covers 180 of latitude, so each pixel
        /// is about 1.4 degrees square.
        /// </summary>
        public const int Wide = 256;
        public const int High = 128;
        public Texture2D A, B, C;
        public CelestialBody Body;
        /// <summary>
        /// Highest cloud top and lowest cloud base, fog aside, among samples within reach of the
        /// spot given to the last Make; LowestBase falls back to 1000 when none was near.
        /// </summary>
        public float HighestTop;
        public float LowestBase;
        /// <summary>
        /// Cover-weighted mean of the middle heights of near high cloud; 8000 until a map is taken
        /// up, or when none is near.
        /// </summary>
        public float HighCloud = 8000f;
        public bool AnyCloud;
        public float FogTop;
        public float FogBase;
        public float FogTopLowest;
        /// <summary>
        /// Game time the current pictures were made for; NaN means none, and the next Update then
        /// starts a remake.
        /// </summary>
        public double MadeFor = Double.NaN;
        /// <summary>
        /// Counts the maps taken up; Took is how many real seconds the last Make ran.
        /// </summary>
        public int Made;
        public float Took;
        /// <summary>
        /// Pixels per sample along each side: with 2, each sample fills a 2×2 block.
        /// </summary>
        public int Stride = 1;
        /// <summary>
        /// Results of the Make in flight, written on its worker thread and read only in Update once
        /// the task has completed.
        /// </summary>
        private Color32[] nextA, nextB, nextC;
        private float nextTop, nextBase, nextHigh, nextTook;
        private float nextFogTop, nextFogBase, nextFogTopLowest;
        private bool nextAny;
        private bool nextSettled;
        private double nextFor;
        private CelestialBody nextBody;
        /// <summary>
        /// False when the last map was made before CloudSource.Settled held for its body, which
        /// lets Update remake it early.
        /// </summary>
        private bool settled = true;
        private int nextStride = 1;
        /// <summary>
        /// Above zero forces that stride; below zero picks 2 when the last Make took over a second;
        /// zero picks 2 under time warp above ten times.
        /// </summary>
        public static int HeldStride;
        /// <summary>
        /// Real time of the last start; -100 makes every time gate in Update pass at once.
        /// </summary>
        private float askedAt = -100f;
        /// <summary>
        /// The Make in flight, or null when none is.
        /// </summary>
        private Task working;

        /// <summary>Clears what it was made for, so the next update remakes it (a
        /// page's setting changed).  Until then the last picture is shown.</summary>
        public void Forget()
        {
            MadeFor = Double.NaN;
            // With askedAt far back, the two- and twenty-second waits in Update count as already
            // passed.
            askedAt = -100f;
        }

        /// <summary>
        /// Destroys the textures and clears Body and MadeFor, so the next Update starts a remake; a
        /// Make still running is taken up later into newly made textures.
        /// </summary>
        public void Release()
        {
            foreach (var t in new[] { A, B, C }) if (t != null) UnityEngine.Object.Destroy(t);
            A = B = C = null; Body = null; MadeFor = Double.NaN;
        }

        private static Texture2D Picture(string name)
        {
            // Passing true for linear colour, with no mipmaps, means the bytes reach the shader as
            // written and are not treated as sRGB.
            var t = new Texture2D(Wide, High, TextureFormat.RGBA32, false, true);
            t.wrapModeU = TextureWrapMode.Repeat;     // the sky goes all the way round
            t.wrapModeV = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = name;
            return t;
        }

        /// <summary>Takes up a finished map, and starts a remake on another
        /// thread for a different body, when asked now, when nothing is made, or
        /// when the map is old (after two seconds if half a minute of game time
        /// has passed, after twenty if half a second has).  Returns true when the
        /// pictures are for this body.</summary>
        public bool Update(CelestialBody body, double ut, double latitude,
                double longitude, double reach, bool now)
        {
            // A finished task is taken up here on the main thread, because the textures are made
            // and uploaded only here.
            if (working != null && working.IsCompleted)
            {
                // On failure the last pictures and MadeFor stay, and working is cleared so the
                // rules below can start another try.
                if (working.IsFaulted)
                    UnityEngine.Debug.Log("[Natural Weather] the clouds' map could not be made: "
                        + working.Exception?.GetBaseException().Message);
                else if (nextA != null)
                {
                    // Textures are made for the first map only and reused after that; Release sets
                    // them back to null.
                    if (A == null)
                    {
                        A = Picture("Natural Weather: low clouds over the planet");
                        B = Picture("Natural Weather: rain, high and middle cloud over the planet");
                        C = Picture("Natural Weather: middle clouds over the planet");
                    }
                    // Apply(false, false) uploads without building mipmaps and keeps the pixels
                    // readable.
                    A.SetPixels32(nextA); A.Apply(false, false);
                    B.SetPixels32(nextB); B.Apply(false, false);
                    C.SetPixels32(nextC); C.Apply(false, false);
                    HighestTop = nextTop;
                    LowestBase = nextBase;
                    HighCloud = nextHigh;
                    AnyCloud = nextAny;
                    // The pictures are of the body the map was made for, which may be the one before.
                    Body = nextBody;
                    MadeFor = nextFor;
                    Took = nextTook;
                    settled = nextSettled;
                    Stride = nextStride;
                    Made++;
                    FogTop = nextFogTop;
                    FogBase = nextFogBase;
                    FogTopLowest = nextFogTopLowest;
                }
                working = null;
            }
            // A new body clears MadeFor so a remake starts at once, and the return value stays
            // false until a map for that body is taken up.
            bool replaced = body != Body;
            if (replaced) MadeFor = Double.NaN;
            float sinceAsked = Time.realtimeSinceStartup - askedAt;
            // Besides the rules in the summary, an unsettled map is remade once a second has
            // passed since the last start and the source reports settled.
            if (working == null && (replaced || now || Double.IsNaN(MadeFor)
                || (sinceAsked > 2f && Math.Abs(ut - MadeFor) > 30.0)
                || (sinceAsked > 20f && Math.Abs(ut - MadeFor) > 0.5)
                || (!settled && A != null && sinceAsked > 1f && CloudSource.Settled(body))))
            {
                askedAt = Time.realtimeSinceStartup;
                CelestialBody b = body;
                // Copies for the closure, taken before the task starts.
                double t = ut, lat = latitude, lon = longitude, within = reach;
                // For example, HeldStride 0 at 50× warp gives stride 2, so Make samples 64×128
                // points instead of 128×256.
                int stride = HeldStride > 0 ? HeldStride
                    : HeldStride < 0 ? (Took > 1f ? 2 : 1)
                    : (TimeWarp.CurrentRate > 10f ? 2 : 1);
                working = Task.Run(() => Make(b, t, lat, lon, within, stride));
            }
            return A != null && Body == body;
        }

        /// <summary>
        /// Samples the weather once per stride×stride block, packs the results into the three
        /// arrays and gathers figures for cloud near (latNear, lonNear); it runs on a worker thread
        /// and touches no texture.
        /// </summary>
        private void Make(CelestialBody body, double ut, double latNear, double lonNear, double reach, int stride)
        {
            var timer = Stopwatch.StartNew();
            // Read at the start, so a source that settles partway through still marks this map as
            // unsettled.
            bool settled = CloudSource.Settled(body);
            var a = new Color32[Wide * High];
            var b = new Color32[Wide * High];
            var c = new Color32[Wide * High];
            // 99999 stands for none found and is replaced when the values are stored.
            float highest = 0f, lowest = 99999f;
            float highW = 0f, highN = 0f;
            float fTop = 0f, fBase = 99999f, fTopLow = 99999f;
            bool any = false;
            // One lookup function for this body and time, used for every sample.
            Func<double, double, WeatherHere> weatherAt = CloudSource.Many(body, ut);
            bool formTwo = Clouds.FormTwo;
            float deckDeep = Clouds.DeckDeep2;
            for (int row = 0; row < High; row += stride)
            {
                // Latitude at the block's centre: row 0 gives (0.5/128)·180−90 ≈ −89.3 with stride
                // 1, and (1/128)·180−90 ≈ −88.6 with stride 2.
                double lat = (row + 0.5 * stride) / High * 180.0 - 90.0;
                for (int col = 0; col < Wide; col += stride)
                {
                    // Longitude at the block's centre in the same way: column 0 with stride 1
                    // gives ≈ −179.3.
                    double lon = (col + 0.5 * stride) / Wide * 360.0 - 180.0;
                    WeatherHere w = weatherAt(lat, lon);
                    // A negative kind means the layer is not drawn, so both its cover and its kind
                    // byte are zero.
                    float lowKind = CloudSource.Kind(w.Low);
                    float midKind = CloudSource.Kind(w.Middle);
                    float low = lowKind < 0f ? 0f : Mathf.Clamp01(w.Low.Cover);
                    float mid = midKind < 0f ? 0f : Mathf.Clamp01(w.Middle.Cover);
                    // Only these two high kinds count as high cover; any other kind leaves the
                    // high channel at zero.
                    float high = w.High.Kind == CloudKind.Streaky || w.High.Kind == CloudKind.Altostratus
                        ? Mathf.Clamp01(w.High.Cover) : 0f;
                    float top = w.Low.Top;
                    // With FormTwo, a nimbostratus or sheet deck is deepened to its base plus
                    // DeckDeep2, but kept 300 below any middle layer present. Base 600, DeckDeep2
                    // 1500 and a middle base of 3000 give min(2100, 2700) = 2100, which raises a
                    // 1700 top to 2100.
                    if (formTwo && deckDeep > 0f && low > 0.01f)
                    {
                        if (w.Low.Kind == CloudKind.Nimbostratus || w.Low.Kind == CloudKind.Sheet)
                            top = Mathf.Max(top, Mathf.Min(w.Low.Base + deckDeep,
                                mid > 0.01f ? w.Middle.Base - 300f : float.MaxValue));
                    }
                    // A holds low cover, low kind, base over 8000 and top over 16000, and heights
                    // past those scales clamp to 255; a base of 1000 packs as round(0.125·255) =
                    // 32.
                    var pa = new Color32(Byte(low), Byte(Mathf.Max(0f, lowKind)),
                        Byte(w.Low.Base / 8000f), Byte(top / 16000f));
                    // B holds the larger of low water and rain, then high cover, storm and middle
                    // cover.
                    var pb = new Color32(Byte(Mathf.Max(w.Low.Water, w.Rain)), Byte(high),
                        Byte(w.Storm), Byte(mid));
                    // C holds middle kind, middle base over 12000, middle top over 16000 and
                    // middle water.
                    var pc = new Color32(Byte(Mathf.Max(0f, midKind)), Byte(w.Middle.Base / 12000f),
                        Byte(w.Middle.Top / 16000f), Byte(w.Middle.Water));
                    // Copies the sample to its whole block, clipped at the texture's edges.
                    for (int y = row; y < Math.Min(High, row + stride); y++)
                    {
                        for (int x = col; x < Math.Min(Wide, col + stride); x++)
                        {
                            int i = x + y * Wide;
                            a[i] = pa; b[i] = pb; c[i] = pc;
                        }
                    }
                    // Nearness is a box reach degrees wide, not a circle. The longitude difference
                    // is taken the short way round (170 and −170 give 20) and scaled by the cosine
                    // of the sample's latitude.
                    double dLat = Math.Abs(lat - latNear);
                    double dLon = Math.Abs(lon - lonNear);
                    if (dLon > 180.0) dLon = 360.0 - dLon;
                    if (dLat < reach && dLon * Math.Cos(lat * Math.PI / 180.0) < reach)
                    {
                        // Fog goes to its own figures, so it neither lowers LowestBase nor sets
                        // AnyCloud.
                        if (low > 0.01f && w.Low.Kind == CloudKind.Fog)
                        {
                            fTop = Math.Max(fTop, w.Low.Top);
                            fBase = Math.Min(fBase, w.Low.Base);
                            fTopLow = Math.Min(fTopLow, w.Low.Top);
                        }
                        else if (low > 0.01f)
                        {
                            highest = Math.Max(highest, top);
                            lowest = Math.Min(lowest, w.Low.Base);
                            any = true;
                        }
                        if (mid > 0.01f)
                        {
                            highest = Math.Max(highest, w.Middle.Top);
                            lowest = Math.Min(lowest, w.Middle.Base);
                            any = true;
                        }
                        if (high > 0.01f)
                        {
                            // Accumulates cover-weighted middle heights: a 7500–8500 layer adds
                            // 8000 × cover.
                            highW += 0.5f * (w.High.Base + w.High.Top) * high;
                            highN += high;
                            any = true;
                        }
                    }
                }
            }
            nextA = a; nextB = b; nextC = c;
            // When nothing was near, LowestBase falls back to 1000 and FogBase to 0, while
            // FogTopLowest stays 99999.
            nextTop = highest; nextBase = lowest > 99000f ? 1000f : lowest;
            nextAny = any;
            nextFogTop = fTop; nextFogBase = fBase > 99000f ? 0f : fBase; nextFogTopLowest = fTopLow;
            nextHigh = highN > 0.01f ? highW / highN : 8000f;
            nextSettled = settled; nextFor = ut; nextBody = body;
            nextTook = (float)timer.Elapsed.TotalSeconds;
            nextStride = stride;
        }

        /// <summary>
        /// Maps 0..1 to a byte with rounding and clamping: 0.5 gives 128, negatives give 0, and
        /// anything above 1 gives 255.
        /// </summary>
        private static byte Byte(float x)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(x * 255f), 0, 255);
        }
    }
}
