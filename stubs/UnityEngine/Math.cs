// Stand-in for Unity's vectors, rotations, colours and maths helpers.
using System;

namespace UnityEngine;

public record struct Vector2(float x, float y)
{
    public static Vector2 zero => default;
}

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => default;
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);

    public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;

    public float sqrMagnitude => x * x + y * y + z * z;

    public float magnitude => MathF.Sqrt(sqrMagnitude);

    /// <summary>
    /// A zero vector gives NaN components here, while Unity returns the zero vector for one that is
    /// too short to normalise.
    /// </summary>
    public Vector3 normalized => this / magnitude;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    /// <summary>
    /// t is not clamped here, so values outside 0 to 1 extrapolate; Unity's Vector3.Lerp clamps t
    /// to that range.
    /// </summary>
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public record struct Quaternion(float x, float y, float z, float w)
{
    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>
    /// Degrees about z, then x, then y, as in Unity.
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    private static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        float half = degrees * MathF.PI / 360f, s = MathF.Sin(half);
        Vector3 n = axis.normalized;
        return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
    }

    public Vector3 eulerAngles
    {
        get
        {
            Vector3 f = this * Vector3.forward;
            float ex = MathF.Asin(Math.Clamp(-f.y, -1f, 1f)) * 180f / MathF.PI, ey = MathF.Atan2(f.x, f.z) * 180f / MathF.PI;
            Quaternion roll = Inverse(Euler(ex, ey, 0f)) * this;
            float ez = 2f * MathF.Atan2(roll.z, roll.w) * 180f / MathF.PI;
            return new Vector3(Mathf.Repeat(ex, 360f), Mathf.Repeat(ey, 360f), Mathf.Repeat(ez, 360f));
        }
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
        return new Vector3(r.x, r.y, r.z);
    }
}

public record struct Color(float r, float g, float b, float a = 1f)
{
    public float maxColorComponent => MathF.Max(r, MathF.Max(g, b));

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
}

public record struct Color32(byte r, byte g, byte b, byte a)
{
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public static class Mathf
{
    public static float Max(float a, float b) => MathF.Max(a, b);

    public static float Repeat(float t, float length) => t - MathF.Floor(t / length) * length;
}
