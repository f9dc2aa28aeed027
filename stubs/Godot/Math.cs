// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): the math and value types the
// scripts use, written from their callers.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public float DistanceTo(Vector2 to) => (to - this).Length();
    public Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public Vector2 Normalized()
    {
        float length = Length();
        return length == 0 ? Zero : this / length;
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => a * s;
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is Vector2 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({Num.F(X)}, {Num.F(Y)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static Vector2I Zero => new(0, 0);

    public float DistanceTo(Vector2I to) => new Vector2(to.X - X, to.Y - Y).Length();

    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);

    public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is Vector2I other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Vector3
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public override string ToString() => $"({Num.F(X)}, {Num.F(Y)}, {Num.F(Z)})";
}

public struct Vector3I
{
    public int X;
    public int Y;
    public int Z;

    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>
/// No ToString override, so it prints as the type name Godot.Vector4; Godot prints its four
/// components.
/// </summary>
public struct Vector4
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}

public struct Rect2
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public override string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>
/// Likewise prints as Godot.Rect2I, where Godot prints its position and size.
/// </summary>
public struct Rect2I
{
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }

    public Rect2I(int x, int y, int width, int height) { Position = new Vector2I(x, y); Size = new Vector2I(width, height); }
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

    /// <summary>An HTML colour code: "#rrggbb" or "#rrggbbaa".</summary>
    public Color(string code)
    {
        string hex = code.TrimStart('#');
        // Only two-digit hex channels are read; Godot's constructor also accepts the #rgb and
        // #rgba shorthand and colour names, which this stub does not parse.
        float Channel(int i) => i * 2 < hex.Length ? Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255f : 1f;
        (R, G, B, A) = (Channel(0), Channel(1), Channel(2), Channel(3));
    }

    public Color Lightened(float amount) =>
        new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
    {
        float h = (hue - MathF.Floor(hue)) * 6f;
        int i = (int)h;
        float f = h - i;
        float p = value * (1f - saturation);
        float q = value * (1f - saturation * f);
        float t = value * (1f - saturation * (1f - f));
        return i switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }

    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override bool Equals(object obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override string ToString() => $"({Num.F(R)}, {Num.F(G)}, {Num.F(B)}, {Num.F(A)})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1, 1);
    public static Color Black => new(0, 0, 0, 1);
    public static Color Transparent => new(1, 1, 1, 0);
}

public static class Mathf
{
    public const float Pi = MathF.PI;

    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Abs(float s) => MathF.Abs(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float Floor(float s) => MathF.Floor(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static float Round(float s) => MathF.Round(s);
    public static double Round(double s) => Math.Round(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float PosMod(float a, float b)
    {
        float c = a % b;
        return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c;
    }
}

/// <summary>Formats floats the way Godot prints them.</summary>
internal static class Num
{
    public static string F(float value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
