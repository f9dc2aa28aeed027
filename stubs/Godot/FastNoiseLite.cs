// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): FastNoiseLite as real seeded noise,
// own code. Perlin, Simplex and Cellular (Distance/Distance2, Euclidean) lattice noise with FBm and
// Ridged fractals; 1D and 2D samples are slices of the 3D field. The numbers differ from Godot's,
// but the field is continuous, seeded, deterministic and about [-1, 1].
using System;

namespace Godot;

public partial class Noise : Resource
{
    public float GetNoise1D(float x) => Sample(x, 0f, 0f);
    public float GetNoise2D(float x, float y) => Sample(x, y, 0f);
    public float GetNoise3D(float x, float y, float z) => Sample(x, y, z);

    internal virtual float Sample(float x, float y, float z) => 0f;
}

public partial class FastNoiseLite : Noise
{
    public enum NoiseTypeEnum { Simplex, SimplexSmooth, Cellular, Perlin, ValueCubic, Value }
    public enum FractalTypeEnum { None, Fbm, Ridged, PingPong }
    public enum CellularDistanceFunctionEnum { Euclidean, EuclideanSquared, Manhattan, Hybrid }
    public enum CellularReturnTypeEnum { CellValue, Distance, Distance2, Distance2Add, Distance2Sub, Distance2Mul, Distance2Div }

    public NoiseTypeEnum NoiseType { get; set; } = NoiseTypeEnum.SimplexSmooth;
    public int Seed { get; set; }
    public float Frequency { get; set; } = 0.01f;
    public FractalTypeEnum FractalType { get; set; } = FractalTypeEnum.Fbm;
    public int FractalOctaves { get; set; } = 5;
    public float FractalLacunarity { get; set; } = 2f;
    public float FractalGain { get; set; } = 0.5f;
    /// <summary>
    /// Never read: cellular distance is always Euclidean here, while Godot also honours the
    /// squared, Manhattan and hybrid metrics.
    /// </summary>
    public CellularDistanceFunctionEnum CellularDistanceFunction { get; set; }
    public CellularReturnTypeEnum CellularReturnType { get; set; } = CellularReturnTypeEnum.Distance;

    internal override float Sample(float x, float y, float z)
    {
        x *= Frequency;
        y *= Frequency;
        z *= Frequency;
        if (FractalType == FractalTypeEnum.None)
            return Single(Seed, x, y, z);

        // Each octave has its own seed; the sum is scaled back by the total amplitude.
        float sum = 0f, amplitude = 1f, total = 0f;
        for (int octave = 0; octave < Math.Max(1, FractalOctaves); octave++)
        {
            float n = Single(Seed + octave, x, y, z);
            // Only Ridged is special-cased, so PingPong sums like Fbm here; Godot folds each
            // octave through its ping-pong function.
            sum += (FractalType == FractalTypeEnum.Ridged ? 1f - 2f * MathF.Abs(n) : n) * amplitude;
            total += amplitude;
            amplitude *= FractalGain;
            x *= FractalLacunarity;
            y *= FractalLacunarity;
            z *= FractalLacunarity;
        }
        return sum / total;
    }

    /// <summary>
    /// Value, ValueCubic and SimplexSmooth fall back to Simplex here; Godot computes each with its
    /// own algorithm.
    /// </summary>
    private float Single(int seed, float x, float y, float z) => NoiseType switch
    {
        NoiseTypeEnum.Perlin => Perlin(seed, x, y, z),
        NoiseTypeEnum.Cellular => Cellular(seed, x, y, z),
        _ => Simplex(seed, x, y, z),
    };

    /// <summary>The twelve cube-edge directions, four of them twice, so a hash picks one with a mask.</summary>
    private static readonly float[] Gradients =
    {
        1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 0, 1, 0, 1, -1, 0, 1, 1, 0, -1, -1, 0, -1,
        0, 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 1, 1, 0, -1, 1, 0, 0, -1, 1, 0, -1, -1,
    };

    private static int Hash(int seed, int x, int y, int z)
    {
        unchecked
        {
            int h = seed ^ (x * 501125321) ^ (y * 1136930381) ^ (z * 1720413743);
            h *= 0x27d4eb2d;
            return h ^ (h >> 15);
        }
    }

    private static float Dot(int seed, int x, int y, int z, float dx, float dy, float dz)
    {
        int g = (Hash(seed, x, y, z) & 15) * 3;
        return Gradients[g] * dx + Gradients[g + 1] * dy + Gradients[g + 2] * dz;
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static float Perlin(int seed, float x, float y, float z)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y), z0 = (int)MathF.Floor(z);
        float fx = x - x0, fy = y - y0, fz = z - z0;
        float u = Fade(fx), v = Fade(fy), w = Fade(fz);
        float Corner(int i, int j, int k) => Dot(seed, x0 + i, y0 + j, z0 + k, fx - i, fy - j, fz - k);
        float front = Lerp(Lerp(Corner(0, 0, 0), Corner(1, 0, 0), u), Lerp(Corner(0, 1, 0), Corner(1, 1, 0), u), v);
        float back = Lerp(Lerp(Corner(0, 0, 1), Corner(1, 0, 1), u), Lerp(Corner(0, 1, 1), Corner(1, 1, 1), u), v);
        return Math.Clamp(Lerp(front, back, w) * 1.1f, -1f, 1f);
    }

    /// <summary>3D simplex noise on the skewed tetrahedral lattice.</summary>
    private static float Simplex(int seed, float x, float y, float z)
    {
        const float F3 = 1f / 3f, G3 = 1f / 6f;
        float s = (x + y + z) * F3;
        int i = (int)MathF.Floor(x + s), j = (int)MathF.Floor(y + s), k = (int)MathF.Floor(z + s);
        float t = (i + j + k) * G3;
        float x0 = x - (i - t), y0 = y - (j - t), z0 = z - (k - t);

        // The second and third corners follow the order of the offsets within the cube.
        int i1, j1, k1, i2, j2, k2;
        if (x0 >= y0)
        {
            if (y0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
            else if (x0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
            else { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
        }
        else
        {
            if (y0 < z0) { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
            else if (x0 < z0) { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
            else { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
        }

        float Corner(int ci, int cj, int ck, float dx, float dy, float dz)
        {
            float falloff = 0.6f - dx * dx - dy * dy - dz * dz;
            if (falloff <= 0f)
                return 0f;
            falloff *= falloff;
            return falloff * falloff * Dot(seed, i + ci, j + cj, k + ck, dx, dy, dz);
        }

        float n = Corner(0, 0, 0, x0, y0, z0)
            + Corner(i1, j1, k1, x0 - i1 + G3, y0 - j1 + G3, z0 - k1 + G3)
            + Corner(i2, j2, k2, x0 - i2 + 2f * G3, y0 - j2 + 2f * G3, z0 - k2 + 2f * G3)
            + Corner(1, 1, 1, x0 - 1f + 3f * G3, y0 - 1f + 3f * G3, z0 - 1f + 3f * G3);
        return Math.Clamp(n * 32f, -1f, 1f);
    }

    /// <summary>Distance to the nearest (Distance) or second nearest (Distance2) jittered cell point, less one.</summary>
    private float Cellular(int seed, float x, float y, float z)
    {
        int cx = (int)MathF.Round(x), cy = (int)MathF.Round(y), cz = (int)MathF.Round(z);
        float nearest = float.MaxValue, second = float.MaxValue;
        int nearestHash = 0;
        for (int i = cx - 1; i <= cx + 1; i++)
        for (int j = cy - 1; j <= cy + 1; j++)
        for (int k = cz - 1; k <= cz + 1; k++)
        {
            int h = Hash(seed, i, j, k);
            float px = i + ((h & 0xFF) / 255f - 0.5f) * 0.9f;
            float py = j + (((h >> 8) & 0xFF) / 255f - 0.5f) * 0.9f;
            float pz = k + (((h >> 16) & 0xFF) / 255f - 0.5f) * 0.9f;
            float d = MathF.Sqrt((px - x) * (px - x) + (py - y) * (py - y) + (pz - z) * (pz - z));
            if (d < nearest)
            {
                second = nearest;
                nearest = d;
                nearestHash = h;
            }
            else if (d < second)
            {
                second = d;
            }
        }
        // Distance2Add, Distance2Sub, Distance2Mul and Distance2Div all give the plain Distance
        // result here; Godot combines the two distances as each name says.
        return CellularReturnType switch
        {
            CellularReturnTypeEnum.CellValue => (nearestHash & 0xFFFF) / 32767.5f - 1f,
            CellularReturnTypeEnum.Distance2 => Math.Clamp(second - 1f, -1f, 1f),
            _ => Math.Clamp(nearest - 1f, -1f, 1f),
        };
    }
}
