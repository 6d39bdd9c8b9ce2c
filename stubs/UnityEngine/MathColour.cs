// Stand-in for the engine's colour value types (UnityEngine.Color, Color32, Gradient and
// UnityEngine.Rendering.SphericalHarmonicsL2): real colour math, only the members used.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        // sRGB to linear on the colour channels; alpha unchanged.
        public Color linear => new Color(Mathf.GammaToLinearSpace(r), Mathf.GammaToLinearSpace(g), Mathf.GammaToLinearSpace(b), a);

        public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return x + (y - x) * t; }

        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static Color operator *(float d, Color x) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static Color operator /(Color x, float d) => new Color(x.r / d, x.g / d, x.b / d, x.a / d);
        public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y;
        public static bool operator !=(Color x, Color y) => !(x == y);

        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => ToString("F3");
        public string ToString(string format) => "RGBA(" + r.ToString(format, CultureInfo.InvariantCulture) + ", "
            + g.ToString(format, CultureInfo.InvariantCulture) + ", " + b.ToString(format, CultureInfo.InvariantCulture) + ", "
            + a.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    // A colour in bytes; converting from Color clamps to 0..1 and rounds.
    public struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        static byte B(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour and alpha keys over 0..1, blended linearly between keys.
    public class Gradient
    {
        /// <summary>
        /// Here these are public arrays that the gradient keeps and reads as they stand, so writing
        /// into them changes the gradient; in Unity, colorKeys and alphaKeys are properties that
        /// hand out copies.
        /// </summary>
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colours, GradientAlphaKey[] alphas)
        {
            colorKeys = (GradientColorKey[])colours.Clone(); alphaKeys = (GradientAlphaKey[])alphas.Clone();
            Array.Sort(colorKeys, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(alphaKeys, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float t)
        {
            Color c = Color.white;
            if (colorKeys.Length > 0)
            {
                int i = 0;
                while (i < colorKeys.Length - 1 && colorKeys[i + 1].time < t) i++;
                if (t <= colorKeys[0].time || i == colorKeys.Length - 1) c = colorKeys[t <= colorKeys[0].time ? 0 : i].color;
                else c = Color.Lerp(colorKeys[i].color, colorKeys[i + 1].color,
                    Mathf.InverseLerp(colorKeys[i].time, colorKeys[i + 1].time, t));
            }
            float al = 1f;
            if (alphaKeys.Length > 0)
            {
                int i = 0;
                while (i < alphaKeys.Length - 1 && alphaKeys[i + 1].time < t) i++;
                if (t <= alphaKeys[0].time || i == alphaKeys.Length - 1) al = alphaKeys[t <= alphaKeys[0].time ? 0 : i].alpha;
                else al = Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[i + 1].alpha,
                    Mathf.InverseLerp(alphaKeys[i].time, alphaKeys[i + 1].time, t));
            }
            c.a = al;
            return c;
        }
    }
}

namespace UnityEngine.Rendering
{
    // Ambient light as second-order spherical harmonics, nine coefficients per colour channel.
    // Stored already convolved with the cosine lobe, so Evaluate gives the diffuse light a surface
    // facing that way receives: an ambient colour everywhere, a directional light about
    // intensity * max(0, n . direction), where direction points toward the light.
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        float[] k;   // [channel * 9 + coefficient]; null while all zero

        float[] K => k ?? (k = new float[27]);

        /// <summary>
        /// Only the flat index rgb * 9 + coefficient is checked here, by the array, and not at all
        /// while k is null, when any pair reads 0. So a pair such as 0, 9 reads the green channel's
        /// first coefficient. Unity throws IndexOutOfRangeException when rgb is outside 0..2 or
        /// coefficient is outside 0..8.
        /// </summary>
        public float this[int rgb, int coefficient]
        {
            get => k == null ? 0f : k[rgb * 9 + coefficient];
            set { Own(); K[rgb * 9 + coefficient] = value; }
        }

        // Copies the array before writing, so copies of the struct stay separate values.
        void Own() { if (k != null) k = (float[])k.Clone(); }

        static void Basis(Vector3 n, float[] y)
        {
            n = n.normalized;
            y[0] = 0.2820948f;
            y[1] = 0.4886025f * n.y; y[2] = 0.4886025f * n.z; y[3] = 0.4886025f * n.x;
            y[4] = 1.0925484f * n.x * n.y; y[5] = 1.0925484f * n.y * n.z;
            y[6] = 0.3153916f * (3f * n.z * n.z - 1f);
            y[7] = 1.0925484f * n.x * n.z; y[8] = 0.5462742f * (n.x * n.x - n.y * n.y);
        }

        public void AddAmbientLight(Color color)
        {
            Own();
            float s = 1f / 0.2820948f;
            K[0] += color.r * s; K[9] += color.g * s; K[18] += color.b * s;
        }

        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            Own();
            float[] y = new float[9];
            Basis(direction, y);
            // Cosine-lobe factors per band: pi, 2pi/3, pi/4.
            for (int i = 0; i < 9; i++)
            {
                float band = i == 0 ? Mathf.PI : i < 4 ? 2f * Mathf.PI / 3f : Mathf.PI / 4f;
                float w = y[i] * band * intensity;
                K[i] += color.r * w; K[9 + i] += color.g * w; K[18 + i] += color.b * w;
            }
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            float[] y = new float[9];
            int n = Math.Min(directions.Length, results.Length);
            for (int d = 0; d < n; d++)
            {
                Basis(directions[d], y);
                float r = 0f, g = 0f, b = 0f;
                if (k != null)
                    for (int i = 0; i < 9; i++) { r += k[i] * y[i]; g += k[9 + i] * y[i]; b += k[18 + i] * y[i]; }
                results[d] = new Color(r, g, b, 1f);
            }
        }

        public bool Equals(SphericalHarmonicsL2 o)
        {
            for (int i = 0; i < 27; i++) if (this[i / 9, i % 9] != o[i / 9, i % 9]) return false;
            return true;
        }
        public override bool Equals(object o) => o is SphericalHarmonicsL2 s && Equals(s);
        public override int GetHashCode() => k == null ? 0 : HashCode.Combine(k[0], k[9], k[18]);
        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.Equals(b);
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !a.Equals(b);
    }
}
