/*
 * Keeps a W by H grid of colours and draws anti-aliased lines, dashed polylines, discs, half
 * discs, rings and triangles into it. Each primitive scans the clamped bounding box of its shape,
 * turns the distance from each pixel centre to the shape's edge into a coverage between 0 and 1,
 * and hands that to Put, which blends toward the colour. Pixel arrays come from a small static
 * pool matched by exact length, and Free returns them. Rows copies the grid, flipped vertically,
 * into a Color32 array from a second pool, which the static Free takes back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather
{
    // drawing surface for a slate and the tiny anti-aliased drawing primitives it needs
    internal sealed class Canvas
    {
        public readonly int W, H;
        /// <summary>
        /// Row-major, index y * W + x, with row 0 at the top, since Rows flips it into Unity's
        /// bottom-up order.
        /// </summary>
        public readonly Color[] Px;

        // canvases are made and dropped often, so the colours and the pixel rows are kept in small
        // pools and reused instead of being handed to the garbage collector each time
        private static readonly List<Color[]> spareColours = new List<Color[]>();
        /// <summary>
        /// Holds arrays made by Rows once they are handed back through the static Free.
        /// </summary>
        private static readonly List<Color32[]> spareRows = new List<Color32[]>();

        public Canvas(int w, int h)
        {
            W = w;
            H = h;
            // A reused array keeps the pixels of the canvas that last owned it, so a blank start
            // needs Fill.
            Px = Take(w * h);
        }

        private static Color[] Take(int n)
        {
            lock (spareColours)
            {
                // Only an exact length matches, so a 256 by 128 canvas takes only a 32768-long
                // array, and scanning from the end makes the removal cheap.
                for (int i = spareColours.Count - 1; i >= 0; i--)
                    if (spareColours[i].Length == n) { Color[] c = spareColours[i]; spareColours.RemoveAt(i); return c; }
            }
            return new Color[n];
        }

        /// <summary>
        /// At most three arrays are kept; others go to the garbage collector. After this call Px
        /// may be given to a new canvas, so this canvas must not be drawn on again.
        /// </summary>
        public void Free() { lock (spareColours) { if (spareColours.Count < 3) spareColours.Add(Px); } }
        /// <summary>
        /// A null argument is ignored.
        /// </summary>
        public static void Free(Color32[] rows) { if (rows != null) lock (spareRows) { if (spareRows.Count < 3) spareRows.Add(rows); } }

        public void Fill(Color c) { for (int i = 0; i < Px.Length; i++) Px[i] = c; }
        public void Put(int x, int y, Color c, float much)
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            // Coverage is scaled by the colour's alpha: much 0.5 with alpha 0.8 moves the pixel
            // 40% of the way toward c.
            float a = Mathf.Clamp01(much * c.a);
            if (a <= 0f) return;
            int i = y * W + x;
            Color d = Px[i];
            // The stored alpha is always 1, so the canvas stays opaque whatever alpha is drawn.
            Px[i] = new Color(d.r + (c.r - d.r) * a, d.g + (c.g - d.g) * a, d.b + (c.b - d.b) * a, 1f);
        }

        public void Line(float x0, float y0, float x1, float y1, Color c, float width)
        {
            float half = 0.5f * width;
            // The box is padded by half the width plus one pixel so the soft edge is not cut off.
            int x0i = Mathf.FloorToInt(Mathf.Min(x0, x1) - half - 1f), x1i = Mathf.CeilToInt(Mathf.Max(x0, x1) + half + 1f);
            int y0i = Mathf.FloorToInt(Mathf.Min(y0, y1) - half - 1f), y1i = Mathf.CeilToInt(Mathf.Max(y0, y1) + half + 1f);
            // A line wholly off the canvas returns before the box is clamped.
            if (x1i < 0 || y1i < 0 || x0i >= W || y0i >= H) return;
            x0i = Math.Max(x0i, 0); y0i = Math.Max(y0i, 0); x1i = Math.Min(x1i, W - 1); y1i = Math.Min(y1i, H - 1);
            float vx = x1 - x0, vy = y1 - y0, len2 = vx * vx + vy * vy;
            for (int py = y0i; py <= y1i; py++)
                for (int px = x0i; px <= x1i; px++)
                {
                    float qx = px + 0.5f - x0, qy = py + 0.5f - y0;
                    // s is the projection onto the segment clamped to 0..1, giving the nearest
                    // point on it and so rounded ends; a zero-length segment uses s = 0 and draws
                    // a dot.
                    float s = len2 > 1e-6f ? Mathf.Clamp01((qx * vx + qy * vy) / len2) : 0f;
                    float dx = qx - s * vx, dy = qy - s * vy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Coverage ramps over one pixel: width 2 gives full cover up to distance 0.5,
                    // half at 1 and none from 1.5.
                    float cover = Mathf.Clamp01(half + 0.5f - dist);
                    if (cover > 0f) Put(px, py, c, cover);
                }
        }

        public void Lines(IList<Vector2> p, Color c, float width, float dash = 0f, float gap = 0f)
        {
            // Fewer than two points draw nothing.
            if (p.Count < 2) return;
            if (dash <= 0f)
            {
                for (int i = 0; i + 1 < p.Count; i++) Line(p[i].x, p[i].y, p[i + 1].x, p[i + 1].y, c, width);
                return;
            }
            float travelled = 0f;     // distance along the whole line, so the dashes carry across joints
            float period = dash + gap;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                Vector2 a = p[i], b = p[i + 1];
                float length = (b - a).magnitude, at = 0f;
                // A zero-length segment skips this loop, so the Lerp below never divides by zero.
                while (at < length)
                {
                    // With dash 4 and gap 2, a point 5 along the line has phase 5, falls in the
                    // gap, and stays there for 1 more unit.
                    float phase = (travelled + at) % period;
                    float stay = phase < dash ? dash - phase : period - phase;
                    float to = Mathf.Min(length, at + stay);
                    if (phase < dash)
                    {
                        Vector2 u = Vector2.Lerp(a, b, at / length), v = Vector2.Lerp(a, b, to / length);
                        Line(u.x, u.y, v.x, v.y, c, width);
                    }
                    // The small step keeps at growing each pass even when rounding leaves stay
                    // close to zero.
                    at = to + 1e-3f;
                }
                travelled += length;
            }
        }

        public void Disc(float cx, float cy, float r, Color c)
        {
            int x0 = Mathf.FloorToInt(cx - r - 1f), x1 = Mathf.CeilToInt(cx + r + 1f), y0 = Mathf.FloorToInt(cy - r - 1f), y1 = Mathf.CeilToInt(cy + r + 1f);
            for (int py = Math.Max(y0, 0); py <= Math.Min(y1, H - 1); py++)
                for (int px = Math.Max(x0, 0); px <= Math.Min(x1, W - 1); px++)
                {
                    float dx = px + 0.5f - cx, dy = py + 0.5f - cy;
                    // The same one-pixel ramp as Line, measured from the centre against radius r.
                    float cover = Mathf.Clamp01(r + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    if (cover > 0f) Put(px, py, c, cover);
                }
        }

        // the part of a disc on one side of the line through its centre
        public void HalfDisc(Vector2 centre, float r, Vector2 side, Color c)
        {
            int x0 = Mathf.FloorToInt(centre.x - r - 1f), x1 = Mathf.CeilToInt(centre.x + r + 1f);
            int y0 = Mathf.FloorToInt(centre.y - r - 1f), y1 = Mathf.CeilToInt(centre.y + r + 1f);
            float len = side.magnitude;
            // A zero side vector gives no direction, so nothing is drawn.
            if (len < 1e-6f) return;
            side /= len;
            for (int py = Math.Max(y0, 0); py <= Math.Min(y1, H - 1); py++)
                for (int px = Math.Max(x0, 0); px <= Math.Min(x1, W - 1); px++)
                {
                    float dx = px + 0.5f - centre.x, dy = py + 0.5f - centre.y;
                    float round = Mathf.Clamp01(r + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Signed distance from the dividing line, positive toward side, ramped across
                    // one pixel.
                    float across = Mathf.Clamp01(dx * side.x + dy * side.y + 0.5f);
                    float cover = Mathf.Min(round, across);    // inside the circle and on this side of the line
                    if (cover > 0f) Put(px, py, c, cover);
                }
        }

        public void Ring(float cx, float cy, float r, Color c, float width)
        {
            float half = 0.5f * width;
            int x0 = Mathf.FloorToInt(cx - r - half - 1f), x1 = Mathf.CeilToInt(cx + r + half + 1f), y0 = Mathf.FloorToInt(cy - r - half - 1f), y1 = Mathf.CeilToInt(cy + r + half + 1f);
            for (int py = Math.Max(y0, 0); py <= Math.Min(y1, H - 1); py++)
                for (int px = Math.Max(x0, 0); px <= Math.Min(x1, W - 1); px++)
                {
                    float dx = px + 0.5f - cx, dy = py + 0.5f - cy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Distance from the circle of radius r, so the stroke is centred on that
                    // circle.
                    float cover = Mathf.Clamp01(half + 0.5f - Mathf.Abs(dist - r));
                    if (cover > 0f) Put(px, py, c, cover);
                }
        }

        // a filled triangle
        public void Triangle(Vector2 a, Vector2 b, Vector2 c, Color col)
        {
            int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))) - 1, x1 = Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))) + 1;
            int y0 = Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))) - 1, y1 = Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))) + 1;
            // Twice the signed area; its sign gives the winding, and a near-flat triangle is
            // skipped.
            float area = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            if (Mathf.Abs(area) < 1e-4f) return;
            for (int py = Math.Max(y0, 0); py <= Math.Min(y1, H - 1); py++)
                for (int px = Math.Max(x0, 0); px <= Math.Min(x1, W - 1); px++)
                {
                    Vector2 q = new Vector2(px + 0.5f, py + 0.5f);
                    float e0 = Edge(a, b, q, area), e1 = Edge(b, c, q, area), e2 = Edge(c, a, q, area);
                    // The smallest of the three edge distances is positive only inside all of
                    // them, and adding 0.5 softens the border over one pixel.
                    float cover = Mathf.Clamp01(Mathf.Min(e0, Mathf.Min(e1, e2)) + 0.5f);
                    if (cover > 0f) Put(px, py, col, cover);
                }
        }

        private static float Edge(Vector2 a, Vector2 b, Vector2 p, float area)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 1e-6f) return 0f;
            float cross = d.x * (p.y - a.y) - d.y * (p.x - a.x);
            return Mathf.Sign(area) * cross / len;     // distance from the edge, positive inside
        }

        // Unity's texture rows are bottom to top, so the canvas is copied flipped into 32-bit
        // colours, taken from the same kind of pool as the canvases themselves
        public Color32[] Rows()
        {
            Color32[] rows = null;
            // Uses the same exact-length rule as Take.
            lock (spareRows) for (int i = spareRows.Count - 1; i >= 0; i--) if (spareRows[i].Length == W * H) { rows = spareRows[i]; spareRows.RemoveAt(i); break; }
            if (rows == null) rows = new Color32[W * H];
            for (int y = 0; y < H; y++)
            {
                // With H = 4, canvas row 0 goes to texture row 3.
                int from = y * W, to = (H - 1 - y) * W;
                // The Color32 cast turns each 0..1 channel into a byte.
                for (int x = 0; x < W; x++) rows[to + x] = (Color32)Px[from + x];
            }
            return rows;
        }
    }
}
