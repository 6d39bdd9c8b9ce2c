// Stand-in for the game's double-precision math (Vector3d, Vector2d; global namespace): real math,
// only the members the plug-in and the other stand-ins use.
// Conversions: Vector3d and UnityEngine.Vector3 convert implicitly both ways (as the plug-in uses them);
// the mixed and float operators below keep expressions such as "Vector3d - Vector3" and
// "Vector3d * float" unambiguous, and they work in double.
using System;
using System.Globalization;
using UnityEngine;

public struct Vector3d : IEquatable<Vector3d>
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero => new Vector3d(0, 0, 0);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-15 ? this / m : zero; } }
    public void Normalize() { this = normalized; }

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) =>
        new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static Vector3d operator *(Vector3d a, float d) => a * (double)d;
    public static Vector3d operator *(float d, Vector3d a) => a * (double)d;
    public static Vector3d operator /(Vector3d a, float d) => a / (double)d;
    public static Vector3d operator +(Vector3d a, Vector3 b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator +(Vector3 a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3 b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3 a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static bool operator ==(Vector3d a, Vector3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public bool Equals(Vector3d o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
    public override bool Equals(object o) => o is Vector3d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => ToString("F1");
    public string ToString(string format) =>
        "[" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture)
        + ", " + z.ToString(format, CultureInfo.InvariantCulture) + "]";
}

public struct Vector2d : IEquatable<Vector2d>
{
    public double x, y;
    public Vector2d(double x, double y) { this.x = x; this.y = y; }

    public bool Equals(Vector2d o) => x.Equals(o.x) && y.Equals(o.y);
    public override bool Equals(object o) => o is Vector2d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "[" + x.ToString("F1", CultureInfo.InvariantCulture) + ", " + y.ToString("F1", CultureInfo.InvariantCulture) + "]";
}
