/*
 * Managed math types used throughout the mod in place of Unity's Vector3, Vector2, Color, Rect,
 * Mathf and Random. They mean the same as Unity's: normalized of a vector shorter than 1e-5 is
 * zero, Lerp clamps its t, RoundToInt rounds halves to even, int Range excludes its max and float
 * Range includes it. PerlinNoise is this file's own 2D gradient noise, continuous and about 0..1
 * around 0.5; it does not reproduce Unity's values. V3, V2 and Col convert implicitly both ways
 * with Vector3, Vector2 and Color and have no other operators with them, so arithmetic that mixes
 * V3 and Vector3 is ambiguous and call sites cast one side first. Only the members the mod uses
 * are written.
 */
using System;

namespace BetterBlood.FastMath;

public struct V3
{
    public float x, y, z;

    public V3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static V3 zero => new(0f, 0f, 0f);
    public static V3 one => new(1f, 1f, 1f);
    public static V3 up => new(0f, 1f, 0f);
    public static V3 down => new(0f, -1f, 0f);
    public static V3 right => new(1f, 0f, 0f);
    public static V3 forward => new(0f, 0f, 1f);
    public static V3 back => new(0f, 0f, -1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

    public V3 normalized
    {
        get
        {
            float m = magnitude;
            return m > 1e-5f ? new V3(x / m, y / m, z / m) : zero;
        }
    }

    public static V3 operator +(V3 a, V3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static V3 operator -(V3 a, V3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static V3 operator -(V3 a) => new(-a.x, -a.y, -a.z);
    public static V3 operator *(V3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static V3 operator /(V3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    public static float Dot(V3 a, V3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static V3 Cross(V3 a, V3 b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    /// <summary>Removes the part of v along planeNormal; a near-zero normal returns v unchanged.</summary>
    public static V3 ProjectOnPlane(V3 v, V3 planeNormal)
    {
        float sq = Dot(planeNormal, planeNormal);
        if (sq < float.Epsilon) return v;
        float k = Dot(v, planeNormal) / sq;
        return new V3(v.x - planeNormal.x * k, v.y - planeNormal.y * k, v.z - planeNormal.z * k);
    }

    public static V3 Lerp(V3 a, V3 b, float t)
    {
        t = MathfM.Clamp01(t);
        return new V3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static V3 Min(V3 a, V3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static V3 Max(V3 a, V3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));

    public static implicit operator UnityEngine.Vector3(V3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
    public static implicit operator V3(UnityEngine.Vector3 v) => new V3(v.x, v.y, v.z);
}

public struct V2
{
    public float x, y;

    public V2(float x, float y) { this.x = x; this.y = y; }

    public static V2 zero => new(0f, 0f);
    public static V2 down => new(0f, -1f);

    public V2 normalized
    {
        get
        {
            float m = MathF.Sqrt(x * x + y * y);
            return m > 1e-5f ? new V2(x / m, y / m) : zero;
        }
    }

    public static V2 operator +(V2 a, V2 b) => new(a.x + b.x, a.y + b.y);
    public static V2 operator -(V2 a, V2 b) => new(a.x - b.x, a.y - b.y);
    public static V2 operator *(V2 a, float d) => new(a.x * d, a.y * d);

    public static float Dot(V2 a, V2 b) => a.x * b.x + a.y * b.y;

    public static float Distance(V2 a, V2 b)
    {
        float dx = a.x - b.x, dy = a.y - b.y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    public static implicit operator UnityEngine.Vector2(V2 v) => new UnityEngine.Vector2(v.x, v.y);
    public static implicit operator V2(UnityEngine.Vector2 v) => new V2(v.x, v.y);
}

public struct Col
{
    public float r, g, b, a;

    public Col(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Col white => new(1f, 1f, 1f, 1f);

    // Like Unity, scales alpha too.
    public static Col operator *(Col c, float k) => new(c.r * k, c.g * k, c.b * k, c.a * k);

    public static implicit operator UnityEngine.Color(Col c) => new UnityEngine.Color(c.r, c.g, c.b, c.a);
    public static implicit operator Col(UnityEngine.Color c) => new Col(c.r, c.g, c.b, c.a);
}

public struct RectM
{
    public float x, y, width, height;

    public RectM(float x, float y, float width, float height)
    {
        this.x = x; this.y = y; this.width = width; this.height = height;
    }

    public float xMin => x;
    public float xMax => x + width;
    public V2 center => new(x + width * 0.5f, y + height * 0.5f);
}

public static class MathfM
{
    public const float PI = 3.14159274f;

    public static float Abs(float f) => MathF.Abs(f);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Tan(float f) => MathF.Tan(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Exp(float f) => MathF.Exp(f);
    public static float Log(float f) => MathF.Log(f);
    public static float Pow(float f, float p) => MathF.Pow(f, p);

    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;

    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

    public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;

    public static float MoveTowards(float current, float target, float maxDelta) =>
        MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;

    /// <summary>Wraps t into [0, length]: Repeat(-0.5, 2) = 1.5.</summary>
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f); // halves to even, as Unity

    // 256-entry permutation, doubled so Perlin's corner hashes never need a wrap. Built once by a
    // Fisher-Yates shuffle driven by a fixed xorshift seed, so the noise is the same every run.
    private static readonly byte[] Perm = BuildPerm();

    private static byte[] BuildPerm()
    {
        var p = new byte[512];
        for (int i = 0; i < 256; i++) p[i] = (byte)i;
        uint s = 0x6D2B79F5u;
        for (int i = 255; i > 0; i--)
        {
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            int j = (int)(s % (uint)(i + 1));
            (p[i], p[j]) = (p[j], p[i]);
        }
        for (int i = 0; i < 256; i++) p[256 + i] = p[i];
        return p;
    }

    private const float Diag = 0.70710678f;

    // Eight unit gradients, 45 degrees apart.
    private static float Grad(int h, float x, float y) => (h & 7) switch
    {
        0 => x,
        1 => (x + y) * Diag,
        2 => y,
        3 => (y - x) * Diag,
        4 => -x,
        5 => (-x - y) * Diag,
        6 => -y,
        _ => (x - y) * Diag,
    };

    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    /// <summary>
    /// 2D gradient noise mapped to [0, 1] around 0.5, continuous in both axes, repeating every 256
    /// units. With unit gradients the raw noise stays within ±√0.5, which the scale maps to 0..1.
    /// </summary>
    public static float PerlinNoise(float x, float y)
    {
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        int xi = (int)((long)fx & 255), yi = (int)((long)fy & 255);
        x -= fx; y -= fy;
        float u = Fade(x), v = Fade(y);

        int a = Perm[xi] + yi, b = Perm[xi + 1] + yi;
        float n00 = Grad(Perm[a], x, y);
        float n10 = Grad(Perm[b], x - 1f, y);
        float n01 = Grad(Perm[a + 1], x, y - 1f);
        float n11 = Grad(Perm[b + 1], x - 1f, y - 1f);

        float nx0 = n00 + (n10 - n00) * u;
        float nx1 = n01 + (n11 - n01) * u;
        float n = nx0 + (nx1 - nx0) * v;
        return Clamp01(0.5f + n * Diag);
    }
}

public static class Rng
{
    private static readonly System.Random R = new System.Random();

    /// <summary>Uniform in [0, 1], both ends included.</summary>
    public static float value => R.Next(0x1000001) / 16777216f;

    /// <summary>Uniform in [min, max], both ends included.</summary>
    public static float Range(float min, float max)
    {
        float f = min + (max - min) * value;
        float lo = min < max ? min : max, hi = min < max ? max : min;
        return f < lo ? lo : f > hi ? hi : f;
    }

    /// <summary>Uniform in [min, max), max excluded; min when max &lt;= min.</summary>
    public static int Range(int min, int max) => max <= min ? min : R.Next(min, max);

    /// <summary>Uniform point inside the unit ball.</summary>
    public static V3 insideUnitSphere
    {
        get
        {
            while (true)
            {
                var p = new V3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                if (p.sqrMagnitude <= 1f) return p;
            }
        }
    }

    /// <summary>Uniform direction, length 1.</summary>
    public static V3 onUnitSphere
    {
        get
        {
            while (true)
            {
                var p = new V3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                float sq = p.sqrMagnitude;
                if (sq > 1e-6f && sq <= 1f) return p / MathF.Sqrt(sq);
            }
        }
    }
}
