using System;
using Keystone;
using UnityEngine;

namespace NaturalWeather
{
    // A rainbow ring drawn in the sky, 2400 m out on the line from the sun
    // through the camera, when it rains over there and the sun shines. The
    // texture holds the primary bow (violet at 40.6 deg, red at 42.3) and a
    // fainter secondary with its colours reversed (red at 50.4, violet at 53.4).
    public sealed class Rainbow : MonoBehaviour
    {
        GameObject bow;
        Mesh mesh;
        Material mat;
        Texture2D bands;
        float strength, lookAt, want;

        const float Far = 2400f;

        void Start()
        {
            // Falls back to the older shader name. If neither shader exists the component disables
            // itself, so LateUpdate never runs and nothing is drawn.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
            if (shader == null) { enabled = false; return; }

            bands = Bands();
            // Queue 2990 is just below Unity's Transparent queue (3000), so the ring draws before
            // ordinary transparent geometry.
            mat = new Material(shader)
            {
                mainTexture = bands,
                renderQueue = 2990
            };

            bow = new GameObject("NaturalWeather rainbow");
            bow.layer = 0;   // Default
            mesh = Ring();
            bow.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = bow.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // no shadows on the ring, or a rainbow would cast one.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Hidden until LateUpdate finds rain opposite a low sun.
            bow.SetActive(false);
        }

        /// <summary>
        /// The mesh, material and texture were made at runtime. Destroying the GameObject does not
        /// free them, so each goes separately.
        /// </summary>
        void OnDestroy()
        {
            if (bow != null) Destroy(bow);
            if (mesh != null) Destroy(mesh);
            if (mat != null) Destroy(mat);
            if (bands != null) Destroy(bands);
        }

        void LateUpdate()
        {
            if (bow == null) return;

            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            CelestialBody body = FlightGlobals.currentMainBody;
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (cam == null || body == null || sun == null
                || !body.atmosphere || !Weather.On || !Weather.Rain
                || !Weather.Shown(Weather.Rainbows)
                || !Model.Allowed(body) || MapView.MapIsEnabled)
            {
                // Zeroing strength, rather than letting it fade, means the bow fades in from
                // nothing when conditions return.
                strength = 0f;
                bow.SetActive(false);
                return;
            }

            Vector3 pos = cam.transform.position;
            // Subtract in double precision before narrowing, since world positions are too large
            // for float.
            Vector3 toSun = (Vector3)(sun.position - (Vector3d)pos).normalized;
            Vector3 outward = (Vector3)((Vector3d)pos - body.position).normalized;

            // The bow is opposite the sun, so the sun has to be up, but low
            // enough that the bow still rises over the horizon.
            float mu = Vector3.Dot(toSun, outward);
            // Weather is sampled every half second of real time. In between, strength keeps easing
            // towards the last `want`. Because lookAt starts at 0, the first frame samples.
            if (Time.realtimeSinceStartup > lookAt)
            {
                lookAt = Time.realtimeSinceStartup + 0.5f;
                want = 0f;
                // mu is the sine of the sun's elevation. Above 0.67 (about 42 deg) the primary
                // bow's top is below the horizon. Below 0.02 (about 1 deg) the sun is effectively
                // set.
                if (mu > 0.02f && mu < 0.67f)
                {
                    // away from the sun, flattened to the horizontal
                    Vector3 behind = -toSun;
                    behind -= outward * Vector3.Dot(behind, outward);
                    behind.Normalize();

                    World world = World.Of(body);
                    double ut = Planetarium.GetUniversalTime();
                    // The sample point is 3500 m out, beyond the ring's 2400 m, in the horizontal
                    // direction where the bow appears.
                    Vector3d q = (Vector3d)pos + (Vector3d)behind * 3500.0;
                    WeatherHere here = Model.Here(world, body.GetLatitude(q), body.GetLongitude(q), ut);
                    WeatherShade sky = Provider.Last;

                    // rain over there, not snow, and sunshine.
                    float p = Mathf.Clamp01(here.Rain * 3f) * (1f - here.Snow);
                    // Sun of about 0.83 or more counts in full. The Smooth factors taper `want`
                    // near both ends of the mu window.
                    want = p * Mathf.Clamp01(sky.Sun * 1.2f)
                         * Noise.Smooth(0.67f, 0.45f, mu) * Noise.Smooth(0.02f, 0.08f, mu);
                }
            }
            // At 0.15 a second, a full fade takes about 6.7 s. Unscaled time keeps it independent
            // of time warp.
            strength = Mathf.MoveTowards(strength, want, Time.unscaledDeltaTime * 0.15f);

            if (strength < 0.01f)
            {
                bow.SetActive(false);
                return;
            }

            bow.SetActive(true);
            // The ring is centred on the antisolar point at Far, the distance Ring() assumed. That
            // way its radii subtend 38 and 54 degrees.
            bow.transform.position = pos - toSun * Far;
            // mu < 0.67 keeps -toSun away from `outward`, so LookRotation always has a usable up.
            bow.transform.rotation = Quaternion.LookRotation(-toSun, outward); // forward = bow axis, up = vertical
            // Peak tint is 0.2, keeping the bow faint even at full strength.
            float s = 0.2f * strength;
            mat.SetColor("_TintColor", new Color(s, s, s, 0.5f));
        }

        // -------------------------------------------------------------------

        // A flat ring, Far out along its axis, from 38 to 54 degrees off the
        // axis - room for both bows.
        static Mesh Ring()
        {
            // 160 segments of 2.25 degrees each, giving 322 vertices and 320 triangles.
            const int n = 160;
            Vector3[] v = new Vector3[(n + 1) * 2];
            Vector2[] uv = new Vector2[(n + 1) * 2];
            int[] tri = new int[n * 6];

            // Inner radius is about 1875 m and outer about 3303 m. At Far these subtend 38 and 54
            // degrees.
            float inner = Rainbow.Far * Mathf.Tan(38f * Mathf.Deg2Rad);
            float outer = Rainbow.Far * Mathf.Tan(54f * Mathf.Deg2Rad);

            // i runs to n inclusive, repeating the first vertex pair at 2π, so the last quad
            // closes the ring.
            for (int i = 0; i <= n; i++)
            {
                float a = i * 2f * Mathf.PI / n;
                Vector3 d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                v[i * 2] = d * inner;
                v[i * 2 + 1] = d * outer;
                // u is 0 at the inner edge and 1 at the outer. v = 0.5 samples the texture's
                // single row.
                uv[i * 2] = new Vector2(0f, 0.5f);
                uv[i * 2 + 1] = new Vector2(1f, 0.5f);
                if (i < n)
                {
                    int t = i * 6, j = i * 2;
                    // Quad j, j+1, j+3, j+2, split into two triangles.
                    tri[t + 0] = j; tri[t + 1] = j + 1; tri[t + 2] = j + 3;
                    tri[t + 3] = j; tri[t + 4] = j + 3; tri[t + 5] = j + 2;
                }
            }

            Mesh m = new Mesh
            {
                name = "rainbow",
                vertices = v,
                uv = uv,
                triangles = tri
            };
            // Generous bounds, so the camera never culls the ring at the edge of view.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * Rainbow.Far * 4f);
            return m;
        }

        // The spectrum across the ring, from its inner edge at 38 degrees to its
        // outer edge at 54: the primary bow, red outside, and a fainter
        // secondary with its colours reversed.
        static Texture2D Bands()
        {
            Texture2D t = new Texture2D(256, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "NaturalWeather rainbow"
            };

            float inner = Mathf.Tan(38f * Mathf.Deg2Rad);
            float outer = Mathf.Tan(54f * Mathf.Deg2Rad);
            for (int i = 0; i < 256; i++)
            {
                float u = (i + 0.5f) / 256f;
                // u is linear in radius across the ring, so a texel's angle is atan of its radius
                // over Far. u = 0 gives 38 deg and u = 1 gives 54.
                float angle = Mathf.Atan(inner + (outer - inner) * u) * Mathf.Rad2Deg;
                Color c = Hue(angle, 40.6f, 42.3f) * 1f
                    + Hue(angle, 53.4f, 50.4f) * 0.42f;
                t.SetPixel(i, 0, new Color(c.r, c.g, c.b, 1f));
            }
            // No mipmaps, and the CPU copy is released, so the texture is read-only from here on.
            t.Apply(false, true);
            return t;
        }

        // One bow's colour at this angle: a trapezium of weight over its span
        // from violet to red, fading out a quarter of the span either side.
        static Color Hue(float angle, float violet, float red)
        {
            // Works either way round, because a reversed span flips the sign. For the secondary,
            // angle 51.9 gives (51.9-53.4)/(50.4-53.4) = 0.5.
            float u = (angle - violet) / (red - violet);
            if (u < -0.25f || u > 1.25f) return Color.black;
            // Weight is 1 over u 0.25..0.75, 0.5 at u = 0 or 1, and 0 at -0.25 or 1.25.
            float a = Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) * 2f + 0.5f);
            return BandColour(u, a);
        }

        // The colour at `t` along the band, violet (0) to red (1), greyed a
        // little and scaled by the square of the weight.
        static Color BandColour(float t, float weight)
        {
            float a = t;
            // At a = 0 this gives r = 0.21; at a = 1, r = 1.
            float r = Mathf.Clamp01(1.6f * a - 0.4f) + 0.35f * Mathf.Clamp01(0.3f - a) * 2f;   // a little red again at the violet end
            float g = Mathf.Clamp01(1.4f - Mathf.Abs(a - 0.55f) * 3f);
            float b = Mathf.Clamp01(1.2f - 1.8f * a);
            // Squaring the weight makes a half-weight edge a quarter as bright.
            return Color.Lerp(new Color(r, g, b), new Color(0.5f, 0.5f, 0.5f), 0.35f) * weight * weight;
        }
    }
}
