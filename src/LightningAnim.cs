/*
 * Animates, lights and draws the bolts each frame. Animate, called from Update, weighs each bolt
 * by Envelope and Lingers and drops spent ones. From the rest it picks the ambient light Lit
 * applies, the ground bolt Lamped puts the lamp on, and the settings of flashLight and nearLight.
 * It also fills live, which Live reads. Draw rebuilds each drawn bolt's two-submesh ribbon mesh
 * with Strip and Across; bolts marked Front are drawn instead by InFront into the clouds' command
 * buffer. SayLight passes the chosen light to Keystone, and Soft makes the strip texture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Keystone;

namespace NaturalWeather
{
    public sealed partial class Lightning : MonoBehaviour
    {
        /// <summary>
        /// Each stroke decays with an 18 ms time constant, and later strokes peak at 0.75. A 0.12
        /// floor holds until 80 ms after the last stroke and then decays over 50 ms. For one stroke
        /// at 0: 0.37 at 18 ms, 0.12 to 80 ms, about 0.044 at 130 ms, all times Brightness.
        /// </summary>
        private static float Envelope(Bolt b, float t)
        {
            float a = 0;
            for (int i = 0; i < b.Strokes.Length; i++)
            {
                float since = t - b.Strokes[i];
                if (since < 0) continue;
                a = Mathf.Max(a, Mathf.Exp(-since / 0.018f) * (i == 0 ? 1f : 0.75f));
            }
            float glowEnd = b.Strokes[b.Strokes.Length - 1] + 0.08f;
            if (t < glowEnd) a = Mathf.Max(a, 0.12f);
            else a = Mathf.Max(a, 0.12f * Mathf.Exp(-(t - glowEnd) / 0.05f));
            return a * b.F.Brightness;
        }

        // What the eye keeps of each stroke after it is gone.
        private static float Lingers(Bolt b, float t)
        {
            float a = 0;
            for (int i = 0; i < b.Strokes.Length; i++)
            {
                float since = t - b.Strokes[i];
                if (since < 0) continue;
                a = Mathf.Max(a, Mathf.Exp(-since / 0.09f) * (i == 0 ? 1f : 0.75f));
            }
            return a * b.F.Brightness;
        }

        // How much the daylight washes out the flash's light where the camera is.
        private static float ByDay(Camera cam)
        {
            CelestialBody body = FlightGlobals.currentMainBody;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            // Returns 1 with no camera, body or sun, on the sun itself, or when lightAllDay is
            // set.
            if (cam == null || body == null || sun == null || body == sun || lightAllDay) return dayShare = 1f;
            Vector3d at = (Vector3d)cam.transform.position;
            // facing is the dot product of the local up with the direction to the sun: 1 at noon,
            // -1 at midnight.
            float facing = (float)Vector3d.Dot((at - body.position).normalized, (sun.position - at).normalized);
            // 0.06 is raised to Noise.Smooth of facing between -0.14 and 0.07, so the result runs
            // from 1 at night down to 0.06 by day.
            return dayShare = Mathf.Pow(0.06f, Noise.Smooth(-0.14f, 0.07f, facing));
        }

        private void SayLight()
        {
            if (lightUnsaid) return;
            // Any exception turns telling off for good.
            try { SayLightToKeystone(); }
            catch (Exception) { lightUnsaid = true; }
        }

        /// <summary>
        /// Kept out of line so that the Keystone members are only touched inside this call, where
        /// SayLight's try can catch a failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SayLightToKeystone()
        {
            Keystone.Weather.FlashLight = flashColour * litNow;
            Keystone.Weather.FlashLightFrom = litFrom;
            Keystone.Weather.FlashLightRound = litRound;
            Keystone.Weather.FlashLightFrame = Time.frameCount;
        }

        private void Animate(Camera cam)
        {
            // The brightest flash, the nearest ground flash, the light on the scene, and the bolt that gets the lamp.
            float flash = 0, nearFlash = 0, lightFor = 0, lightAt = 0, evenBest = 0, evenEnv = 0, lampFor = 0;
            Vector3 dir = Vector3.up, lightDir = Vector3.up, litDir = Vector3.up, nearAt = Vector3.zero;
            Bolt lampBolt = null; float lampEnv = 0;
            live.Clear();

            // Walks backwards because spent bolts are removed in place.
            for (int i = bolts.Count - 1; i >= 0; i--)
            {
                Bolt b = bolts[i];
                float t = Time.realtimeSinceStartup - b.Born;
                float env = Envelope(b, t);
                float seen = Math.Max(env, Lingers(b, t));
                // A bolt is dropped only after 0.30 s and once even its lingering light is under
                // 0.004.
                if (t > 0.30f && seen < 0.004f) { Drop(b); bolts.RemoveAt(i); continue; }
                // With no camera or body the bolt is kept but neither lit nor drawn, and it stays
                // out of live.
                if (cam == null || b.Body == null) continue;

                b.Now = env; b.Seen = seen;
                live.Add(b);
                Vector3d foot = b.Body.GetWorldSurfacePosition(b.F.Latitude, b.F.Longitude, b.F.Bottom);
                Vector3 camPos = cam.transform.position;
                Vector3d e, n, u; Provider.Axes(b.Body, foot, out e, out n, out u);

                // The light's source: partway up the bolt.
                float lampHeight = b.F.Ground ? (b.F.Top - b.F.Bottom) * 0.35f : (b.F.Top - b.F.Bottom) * 0.8f;
                Vector3 lampAt = (Vector3)(foot + u * lampHeight);
                float lampLeast = 200f, lampD = Math.Max(lampLeast, (lampAt - camPos).magnitude);
                // Falls as 1 / (1 + (d / 4000)²), with d at least 200 m. For example a ground
                // stroke at env 1 and 4 km gives 1.6 / 2 = 0.8.
                float lightHere = env * (b.F.Ground ? 1.6f : 0.9f) / (1f + lampD / 4000f * (lampD / 4000f));
                Vector3 lampTo = lampAt - camPos;
                Vector3 litFromHere = lampTo.normalized;
                Vector3 nearPoint = b.OnCraft && b.Through.z > 30 ? (Vector3)(foot + e * b.Through.x + n * b.Through.y + u * b.Through.z)
                    : (Vector3)(foot) + (Vector3)u * 30f;
                if (lightHere > flash) { flash = lightHere; dir = litFromHere; }
                float litOne = lightHere * (b.F.Ground ? evenStroke : evenCloud);
                if (litOne > evenBest) { evenBest = litOne; evenEnv = env; litDir = litFromHere; }

                // The ground stroke that gets the lamp: by brightness and distance.
                if (b.F.Ground && b.Distance < 25000f)
                {
                    // Halves at 1 km (1 / (1 + 1)). Only ground strokes under 25 km compete for
                    // the lamp.
                    float captured = env / (1f + b.Distance * b.Distance / 1.0e6f);
                    if (captured > lampFor) { lampFor = captured; lampBolt = b; lampEnv = env; }
                }

                // A nearby ground flash lights the ground close by.
                if (b.F.Ground && lampD < 3000f && env > nearFlash)
                {
                    nearFlash = env; nearAt = nearPoint;
                }

                // A ground stroke pulls the light towards its foot, the more the nearer it is.
                if (b.F.Ground)
                {
                    Vector3 litTo = nearPoint - camPos; float litDist = litTo.magnitude;
                    // For example at 500 m the divisor is 1 + 25 × 0.04 = 2, so the pull is 3 ×
                    // env. It falls off fast beyond that.
                    float pull = env * 6f / (1f + 25f * litDist * litDist / 6.25e6f);
                    litFromHere = (litFromHere * lightHere + litTo.normalized * pull).normalized;
                    lightHere += pull;
                }
                if (lightHere > lightFor) { lightFor = lightHere; lightDir = litFromHere; lightAt = env; }

                // Whether it is drawn in front of the clouds.
                b.Front = Clouds.Drawing && (!Clouds.Split || b.Distance > 450)
                    && (b.Under >= 1e6f || b.Body.GetAltitude((Vector3d)camPos) < b.F.Bottom + b.Under);
                if (b.Drawn) Draw(b, cam, foot, e, n, u, seen);
            }
            bool raw = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // lightFor / lightAt, capped at 8, scales the winning bolt's envelope. In gamma space
            // the envelope is raised to 2.2 first, to match linear lighting.
            float litAll = lightAt > 0 ? Mathf.Min(8, lightFor / lightAt) * (raw ? lightAt : Mathf.Pow(lightAt, 2.2f)) : 0;
            float day = ByDay(cam), lite = Weather.Times(Weather.BoltBright) * lightGain * day;
            // The lamp's brightness uses daylight to the 1/2.2 power in gamma space, where the
            // ambient uses it as it is.
            float light = Weather.Times(Weather.BoltBright) * lightGain * (raw ? day : Mathf.Pow(day, 1 / 2.2f));
            bool can = !lightDark && Weather.Flashes;
            litNow = can && lightFor > 0.01f ? litAll * lite : 0;
            litFrom = lightDir; litRound = lightRound;
            // In mode 4 the ambient follows the best evenly weighted flash, with half of it from
            // all round, and the lamp goes on the chosen ground bolt.
            if (lightAs == 4)
            {
                float litEven = evenEnv > 0 ? evenBest / evenEnv * (raw ? evenEnv : Mathf.Pow(evenEnv, 2.2f)) : 0;
                litNow = can && evenBest > 2e-4f ? litEven * lite : 0;
                litFrom = litDir; litRound = 0.5f;
                Lamped(can ? lampBolt : null, lampEnv * light, cam);
            }
            else { if (lightAs != 3) litNow = 0; Lamped(null, 0, cam); }
            // Keystone is told the light as the mode leaves it.
            SayLight();

            if (flashLight != null)
            {
                // The directional flash light is on only in modes 0 to 2. Its intensity is capped
                // at 2.5 times the brightness setting.
                flashLight.enabled = lightAs < 3 && flash > 0.01f && Weather.Flashes;
                flashLight.intensity = (lightDark ? 0 : 1f) * Mathf.Min(2.5f, flash) * Weather.Times(Weather.BoltBright);
                if (flashLight.enabled) flashLight.transform.rotation = Quaternion.LookRotation(-dir);
                LightRenderMode mode = lightAs == 0 ? LightRenderMode.Auto : lightAs == 2 ? LightRenderMode.ForcePixel : LightRenderMode.ForceVertex;
                if (flashLight.renderMode != mode) flashLight.renderMode = mode;
            }
            if (nearLight != null)
            {
                nearLight.enabled = lightAs < 3 && nearFlash > 0.01f && Weather.Flashes;
                nearLight.intensity = 6f * nearFlash * Weather.Times(Weather.BoltBright);
                nearLight.transform.position = nearAt;
            }
        }

        // One bolt among them is lit by a real light; the rest light only the ambient.
        private void Lamped(Bolt b, float bright, Camera cam)
        {
            bool drawn = lamp != null && b != null && b.Body != null && bright > 0.004f;
            AtCamera = 0;
            if (!drawn)
            {
                if (lamp != null && lamp.enabled) lamp.enabled = false;
                // The pixel light count is lowered back only if it still stands at the raised
                // value, so a change made meanwhile by other code is kept.
                if (pixelWere >= 0) { if (QualitySettings.pixelLightCount == pixelWere + 1) QualitySettings.pixelLightCount = pixelWere; pixelWere = -1; }
                return;
            }
            Vector3d foot = b.Body.GetWorldSurfacePosition(b.F.Latitude, b.F.Longitude, b.F.Bottom);
            Vector3d e, n, u; Provider.Axes(b.Body, foot, out e, out n, out u);
            Vector3 pos = (Vector3)(foot + e * b.Lamp.x + n * b.Lamp.y + u * b.Lamp.z);
            lamp.transform.position = pos;
            lamp.range = lampRange; lamp.intensity = Mathf.Min(8f, lampGain * bright);
            LightShadows shad = lampShadows ? LightShadows.Hard : LightShadows.None;
            if (lamp.shadows != shad) lamp.shadows = shad;
            if (!lamp.enabled) lamp.enabled = true;
            if (pixelWere < 0) { pixelWere = QualitySettings.pixelLightCount; QualitySettings.pixelLightCount = pixelWere + 1; }
            if (cam != null)
            {
                float d = (pos - cam.transform.position).magnitude / lampRange;
                // d is the distance as a share of the range. For example d 0.5 gives intensity /
                // 7.25, and the last 20 % of the range fades to zero.
                AtCamera = d < 1 ? lamp.intensity / (1f + 25f * d * d) * Mathf.Clamp01((1f - d) * 5f) : 0;
            }
        }

        // Is a bolt of this flash lit in this frame, and how bright?
        internal static bool Live(Keystone.WeatherFlash f, out float bright, out float under)
        {
            bright = 0; under = 0;
            foreach (Bolt b in live) if (b.F.Id == f.Id && b.F.Seed == f.Seed && b.F.Time == f.Time)
            { bright = Mathf.Max(b.Now, 0.6f * b.Seen); under = b.F.Ground && !b.OnCraft && b.Under < 1e6f ? b.Under : 0; return true; }
            return false;
        }
        internal static bool Lamps { get { return lightAs == 4; } }

        // ---------------- drawing ----------------

        private void Draw(Bolt b, Camera cam, Vector3d foot, Vector3d e, Vector3d n, Vector3d u, float env)
        {
            verts.Clear(); uvs.Clear(); cols.Clear();
            tris0.Clear(); tris1.Clear();
            Vector3 camPos = cam.transform.position;
            Vector3 origin = (Vector3)foot;
            b.Go.transform.position = origin;
            // Points are laid out along the world east, north and up axes, so only a translation
            // is needed.
            b.Go.transform.rotation = Quaternion.identity;    // the mesh already carries the orientation
            b.Origin = origin;
            // A Front bolt's renderer is turned off because InFront draws it.
            if (b.Renderer != null) b.Renderer.enabled = !b.Front;

            // Where the bolt is cut at the cloud base.
            float cut = b.Front && b.Under < 1e6f ? b.Under : float.MaxValue;
            float fade = Mathf.Max(30f, 0.12f * b.Under);       // metres of bottom over which the cut softens

            // Each segment is a ribbon facing the camera; segments shorter than a few pixels are merged.
            Vector3 ex = (Vector3)e, ey = (Vector3)n, ez = (Vector3)u;
            // The world size of one screen pixel per metre of distance.
            float pixel = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, cam.pixelHeight);
            int count = b.Points.Count;
            bool ground = b.F.Ground && !b.OnCraft;

            placed.Clear(); sideIn.Clear(); hung.Clear(); onward.Clear(); kept.Clear(); hangs.Clear();
            for (int i = 0; i < count; i++)
            {
                Vector3 p = b.Points[i];
                placed.Add(ex * p.x + ey * p.y + ez * p.z);
                sideIn.Add(Vector3.zero); hung.Add(-1); onward.Add(-1); kept.Add(i); hangs.Add(0);
            }
            // hangs counts each point's children. Only a point with exactly one child may be
            // merged away.
            for (int i = 1; i < count; i++) if (b.From[i] >= 0) hangs[b.From[i]]++;

            for (int i = 1; i < count; i++)
            {
                int parent = b.From[i];
                if (parent < 0) continue;
                int keep = kept[parent];
                float minStep = (origin + placed[keep] - camPos).magnitude * pixel * 2.5f;
                // A segment shorter than 2.5 pixels folds into its kept ancestor, and kept[i]
                // points to that ancestor for i's children.
                if (hangs[i] == 1 && (placed[i] - placed[keep]).sqrMagnitude < minStep * minStep) { kept[i] = keep; continue; }
                hung[i] = keep;
                // The side is across both the segment and the line of sight, so the ribbon faces
                // the camera.
                Vector3 sideAll = Vector3.Cross(placed[i] - placed[keep], origin + (placed[i] + placed[keep]) * 0.5f - camPos);
                if (sideAll.sqrMagnitude >= 1e-8f) sideIn[i] = sideAll.normalized;
                if (onward[keep] >= 0) continue;
                // A point's onward segment is the one its ribbon bends into: the first child of a
                // segment start, or else a child at least as heavy (trunk over branch).
                if (hung[keep] < 0 || b.Weight[i] >= b.Weight[keep] * 0.99f) onward[keep] = i;
            }

            // At a bend the two ribbons meet on the bisector; free ends get a short cap.
            for (int i = 1; i < count; i++)
            {
                // Skips merged points and segments seen end on, whose side is zero.
                int keep = hung[i]; if (keep < 0 || sideIn[i] == Vector3.zero) continue;
                float zK = b.Points[keep].z, zI = b.Points[i].z;
                // Segments wholly above the cloud cut are not drawn.
                if (Mathf.Min(zK, zI) >= cut) continue;
                Vector3 pK = placed[keep], p = placed[i];
                Vector3 inK = sideIn[i], inI = sideIn[i];
                bool bentToK = onward[keep] == i && hung[keep] >= 0 && Across(sideIn[i], sideIn[keep], out inK);
                bool bentToI = onward[i] >= 0 && Across(sideIn[i], sideIn[onward[i]], out inI);
                // The end above the cut is moved to the cut and marked bent, so no cap is drawn
                // there.
                if (zK > cut) { pK = Vector3.Lerp(p, pK, (cut - zI) / (zK - zI)); zK = cut; inK = sideIn[i]; bentToK = true; }
                else if (zI > cut) { p = Vector3.Lerp(pK, p, (cut - zK) / (zI - zK)); zI = cut; inI = sideIn[i]; bentToI = true; }
                float wI = b.Weight[i];
                float keepFade = cut < float.MaxValue ? wI * Mathf.Clamp01((cut - zK) / fade) : wI;
                float mainFade = cut < float.MaxValue ? wI * Mathf.Clamp01((cut - zI) / fade) : wI;
                float keepCore = (origin + pK - camPos).magnitude * pixel;
                float mainCore = (origin + p - camPos).magnitude * pixel;
                // Ground strokes also fade to nothing within one core width of the ground.
                if (ground) { keepFade *= Mathf.Clamp01((zK - 0.5f) / Mathf.Max(1.5f, keepCore * coreWide)); mainFade *= Mathf.Clamp01((zI - 0.5f) / Mathf.Max(1.5f, mainCore * coreWide)); }
                // The core is at least 0.6 m wide and the glow at least 4 m, with the glow
                // narrowed on branches by 0.5 + 0.5 × weight.
                float keepHalf = Mathf.Max(0.6f, keepCore * coreWide), mainHalf = Mathf.Max(0.6f, mainCore * coreWide);
                float keepGlowHalf = Mathf.Max(4f, keepCore * glowWide) * (0.5f + 0.5f * wI), mainGlowHalf = Mathf.Max(4f, mainCore * glowWide) * (0.5f + 0.5f * wI);

                // tris1 is the core submesh 1 and tris0 the glow submesh 0, matching the material
                // order and the submeshes InFront draws.
                Strip(pK, inK * keepHalf, keepFade, p, inI * mainHalf, mainFade, tris1);
                Strip(pK, inK * keepGlowHalf, keepFade * 0.5f, p, inI * mainGlowHalf, mainFade * 0.5f, tris0);
                Vector3 along = (p - pK).normalized;
                // An end that does not join a bend gets a stub half a width long, fading to zero
                // alpha.
                if (!bentToK) { Strip(pK, inK * keepHalf, keepFade, pK - along * keepHalf, inK * keepHalf, 0, tris1); Strip(pK, inK * keepGlowHalf, keepFade * 0.5f, pK - along * keepGlowHalf, inK * keepGlowHalf, 0, tris0); }
                if (!bentToI) { Strip(p, inI * mainHalf, mainFade, p + along * mainHalf, inI * mainHalf, 0, tris1); Strip(p, inI * mainGlowHalf, mainFade * 0.5f, p + along * mainGlowHalf, inI * mainGlowHalf, 0, tris0); }
            }

            b.Mesh.Clear();
            b.Mesh.SetVertices(verts);
            b.Mesh.SetUVs(0, uvs);
            b.Mesh.SetColors(cols);
            b.Mesh.subMeshCount = 2;
            b.Mesh.SetTriangles(tris0, 0);
            b.Mesh.SetTriangles(tris1, 1);
            b.Mesh.RecalculateBounds();

            // Brightness set on the bolt's own materials.
            float br = Mathf.Clamp(env, 0, 4) * Weather.Times(Weather.BoltBright);
            b.Core.SetColor("_TintColor", new Color(0.475f * br * coreBright, 0.495f * br * coreBright, 0.535f * br * coreBright, 0.5f));
            b.Glow.SetColor("_TintColor", new Color(0.33f * br * glowBright, 0.37f * br * glowBright, 0.54f * br * glowBright, 0.5f));
        }

        // The side vector at a bend: along the bisector, lengthened to keep the width, unless the bend is too sharp.
        private static bool Across(Vector3 own, Vector3 other, out Vector3 across)
        {
            across = own;
            // A bend with a dot product under 0.2 (over about 78 degrees) gets no join.
            if (Vector3.Dot(own, other) < 0.2f) return false;
            Vector3 bisect = (own + other).normalized;
            // Dividing by the dot product keeps the ribbon's width across the bend. For example
            // two sides 60 degrees apart give a bisector dot of 0.866 and a length of 1.155.
            across = bisect / Vector3.Dot(bisect, own);
            return true;
        }

        // The bolts in front of the clouds are drawn with the cloud layer.
        private void InFront(CommandBuffer draw, Camera cam)
        {
            if (core == null) return;
            foreach (Bolt b in bolts)
            {
                if (!b.Drawn || !b.Front || b.Mesh == null) continue;
                Matrix4x4 m = Matrix4x4.Translate(b.Origin);
                draw.DrawMesh(b.Mesh, m, b.Glow, 0);
                draw.DrawMesh(b.Mesh, m, b.Core, 1);
            }
        }

        /// <summary>
        /// Metres from the flash's bottom up to the lowest base of a layer with over 5 % cover, at
        /// least 50.
        /// </summary>
        private static float CloudUnder(Keystone.WeatherFlash f)
        {
            if (f.Body == null) return float.MaxValue;
            Keystone.WeatherHere conditions = Model.Layers(World.Of(f.Body), f.Latitude, f.Longitude, Planetarium.GetUniversalTime());
            float top = float.MaxValue;
            foreach (Keystone.CloudLayer l in new Keystone.CloudLayer[] { conditions.Low, conditions.Middle, conditions.High })
                if (l.Cover > 0.05f && l.Base < top) top = l.Base;
            return top < float.MaxValue ? Mathf.Max(50f, top - f.Bottom) : float.MaxValue;
        }

        // One ribbon quad pair from p0 to p1, faded by the alphas at each end.
        private void Strip(Vector3 p0, Vector3 half0, float a0, Vector3 p1, Vector3 half1, float a1, List<int> tris)
        {
            // Six vertices: left, centre and right at each end. u runs 0, 0.5, 1 across and v runs
            // 0 to 1 along, making two quads of two triangles. Alpha travels in the vertex colour.
            int v = verts.Count;
            verts.Add(p0 - half0); verts.Add(p0); verts.Add(p0 + half0);
            verts.Add(p1 - half1); verts.Add(p1); verts.Add(p1 + half1);
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(0.5f, 0)); uvs.Add(new Vector2(1, 0));
            uvs.Add(new Vector2(0, 1)); uvs.Add(new Vector2(0.5f, 1)); uvs.Add(new Vector2(1, 1));
            Color cA = new Color(1, 1, 1, a0), cB = new Color(1, 1, 1, a1);
            cols.Add(cA); cols.Add(cA); cols.Add(cA); cols.Add(cB); cols.Add(cB); cols.Add(cB);
            tris.Add(v); tris.Add(v + 1); tris.Add(v + 4); tris.Add(v); tris.Add(v + 4); tris.Add(v + 3);
            tris.Add(v + 1); tris.Add(v + 2); tris.Add(v + 5); tris.Add(v + 1); tris.Add(v + 5); tris.Add(v + 4);
        }

        private void Drop(Bolt b)
        {
            if (b.Go != null) Destroy(b.Go);
            if (b.Mesh != null) Destroy(b.Mesh);
            if (b.Glow != null) Destroy(b.Glow);
            if (b.Core != null) Destroy(b.Core);
        }

        /// <summary>
        /// A 64 by 4 strip whose alpha follows sech(6u) across it. It is rescaled so the edges
        /// reach 0 and the middle 1; u = 0 gives a = 1.
        /// </summary>
        private static Texture2D Soft()
        {
            int W = 64;
            Texture2D t = new Texture2D(W, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "NaturalWeather bolt" };
            // A soft falloff across the strip, bright in the middle.
            float edge = 1f / (float)Math.Cosh(6.0);
            for (int x = 0; x < W; x++)
            {
                float u = (x + 0.5f) / W * 2 - 1;
                float a = Mathf.Clamp01((1f / (float)Math.Cosh(u * 6.0) - edge) / (1 - edge));
                for (int y = 0; y < 4; y++) t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
            // Uploaded without mipmaps and made no longer readable, so the CPU copy is freed.
            t.Apply(false, true);
            return t;
        }
    }
}
