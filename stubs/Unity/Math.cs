// Stand-in for Unity's math types (UnityEngine.CoreModule): Unity's left-handed axes, +z forward
// and +y up; the work is handed to System.Numerics where it fits.
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine;

/// <summary>
/// Value types for positions, directions, rotations, colours and screen rects; the vector and
/// quaternion operators convert to their System.Numerics twins through Num and return through the
/// internal constructors.
/// </summary>
public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
    internal N.Vector3 Num => new(x, y, z);

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    // As in Unity, a vector too short to have a direction normalizes to zero.
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.Num + b.Num);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.Num - b.Num);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.Num * d);
    public static Vector3 operator *(float d, Vector3 a) => new(a.Num * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.Num / d);

    public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a.Num, b.Num);
    // The same formula as in a right-handed system: in Unity's axes Cross(up, forward) is right.
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(N.Vector3.Cross(a.Num, b.Num));
    public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a.Num, b.Num);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => new(N.Vector3.Lerp(a.Num, b.Num, Math.Clamp(t, 0f, 1f)));

    // The angle in degrees between two directions, 0 when either has none.
    public static float Angle(Vector3 from, Vector3 to)
    {
        var d = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        return d < 1e-15f ? 0f : MathF.Acos(Math.Clamp(Dot(from, to) / d, -1f, 1f)) * 180f / MathF.PI;
    }

    // Turns the direction and blends the length, as Unity's spherical interpolation does.
    public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        float length = a.magnitude + (b.magnitude - a.magnitude) * t;
        var (ua, ub) = (a.normalized, b.normalized);
        float angle = MathF.Acos(Math.Clamp(Dot(ua, ub), -1f, 1f));
        if (angle < 1e-4f)
            return Lerp(a, b, t);
        var dir = (ua * MathF.Sin((1 - t) * angle) + ub * MathF.Sin(t * angle)) / MathF.Sin(angle);
        return dir.normalized * length;
    }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    public float x, y, z, w;
    internal Quaternion(N.Quaternion q) { x = q.X; y = q.Y; z = q.Z; w = q.W; }
    internal N.Quaternion Num => new(x, y, z, w);
    public static Quaternion identity => new(N.Quaternion.Identity);

    // Unity's a * b turns by b first, then by a: the Hamilton product.
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.Num * b.Num);
    public static Vector3 operator *(Quaternion q, Vector3 v) => new(N.Vector3.Transform(v.Num, q.Num));
    public static Quaternion Inverse(Quaternion q) => new(N.Quaternion.Inverse(q.Num));

    // Degrees about x (positive looks down), then y (positive turns right), z applied first.
    public static Quaternion Euler(float x, float y, float z)
    {
        static N.Quaternion About(N.Vector3 axis, float degrees) => N.Quaternion.CreateFromAxisAngle(axis, degrees * MathF.PI / 180f);
        return new(About(N.Vector3.UnitY, y) * About(N.Vector3.UnitX, x) * About(N.Vector3.UnitZ, z));
    }

    // The rotation whose +z looks along forward with +y as near to upwards as it can be.
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        var f = forward.normalized;
        if (f.sqrMagnitude < 0.5f)
            return identity;
        var r = Vector3.Cross(upwards, f).normalized;
        if (r.sqrMagnitude < 0.5f)
            r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f).normalized;
        var u = Vector3.Cross(f, r);
        var m = new N.Matrix4x4(r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1);
        return new(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(m)));
    }

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new(N.Quaternion.Slerp(a.Num, b.Num, Math.Clamp(t, 0f, 1f)));
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color black => new(0, 0, 0);
    public static Color white => new(1, 1, 1);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public static class ColorUtility
{
    // Reads #RRGGBB and #RRGGBBAA.
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
        color = default;
        var hex = htmlString?.Trim() ?? "";
        // This stub accepts only #RRGGBB and #RRGGBBAA and returns false for anything else, unlike
        // Unity, which also reads the short #RGB and #RGBA forms and colour names such as red.
        if (!hex.StartsWith('#') || (hex.Length != 7 && hex.Length != 9)
            || !uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
            return false;
        if (hex.Length == 7)
            v = v << 8 | 0xFF;
        color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
        return true;
    }
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
}

public struct LayerMask
{
    public int value;
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    /// <summary>
    /// A Rect prints here as x 0, y 0, 100x50, unlike Unity, which prints (x:0.00, y:0.00,
    /// width:100.00, height:50.00), so text compared against this output differs from the game's.
    /// </summary>
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "x {0:F0}, y {1:F0}, {2:F0}x{3:F0}", x, y, width, height);
}
