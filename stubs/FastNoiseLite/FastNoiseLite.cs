// Stand-in for the single-file FastNoiseLite library: a small gradient noise of its own (hashed lattice
// gradients, quintic fade), deterministic from the seed, about [-1, 1], allocation-free and safe to read
// from many threads. Only the members the plug-in calls.
using System;
using System.Runtime.CompilerServices;

public class FastNoiseLite
{
    /// <summary>
    /// This stub's enum has only OpenSimplex2, whereas FastNoiseLite also defines Perlin, Cellular,
    /// Value and other types.
    /// </summary>
    public enum NoiseType
    {
        OpenSimplex2,
    }

    private const int PrimeX = 501125321;
    private const int PrimeY = 1136930381;
    private const int PrimeZ = 1720413743;

    // 2D gradients: 8 unit directions, 45 degrees apart.
    private static readonly float[] Grad2 =
    {
        1f, 0f,  0.70710678f, 0.70710678f,  0f, 1f,  -0.70710678f, 0.70710678f,
        -1f, 0f, -0.70710678f, -0.70710678f, 0f, -1f, 0.70710678f, -0.70710678f,
    };

    // 3D gradients: the 12 cube-edge midpoints, 4 repeated to fill 16 slots.
    private static readonly float[] Grad3 =
    {
        1, 1, 0,  -1, 1, 0,  1, -1, 0,  -1, -1, 0,
        1, 0, 1,  -1, 0, 1,  1, 0, -1,  -1, 0, -1,
        0, 1, 1,  0, -1, 1,  0, 1, -1,  0, -1, -1,
        1, 1, 0,  0, -1, 1,  -1, 1, 0,  0, -1, -1,
    };

    private readonly int _seed;
    private float _frequency = 0.01f;
    private NoiseType _noiseType = NoiseType.OpenSimplex2;

    public FastNoiseLite(int seed = 1337)
    {
        _seed = seed;
    }

    /// <summary>
    /// The stored type is never read: GetNoise always returns this stub's own lattice gradient
    /// noise. In FastNoiseLite the type selects the algorithm, and OpenSimplex2 gives simplex noise
    /// with different values for the same seed and coordinates.
    /// </summary>
    public void SetNoiseType(NoiseType noiseType) { _noiseType = noiseType; }

    public void SetFrequency(float frequency) { _frequency = frequency; }

    public float GetNoise(float x, float y)
    {
        x *= _frequency; y *= _frequency;
        int x0 = FastFloor(x), y0 = FastFloor(y);
        float fx = x - x0, fy = y - y0;
        float u = Fade(fx), v = Fade(fy);
        int hx0 = x0 * PrimeX, hy0 = y0 * PrimeY;
        int hx1 = hx0 + PrimeX, hy1 = hy0 + PrimeY;

        float n00 = Dot2(Hash(hx0, hy0, 0), fx, fy);
        float n10 = Dot2(Hash(hx1, hy0, 0), fx - 1f, fy);
        float n01 = Dot2(Hash(hx0, hy1, 0), fx, fy - 1f);
        float n11 = Dot2(Hash(hx1, hy1, 0), fx - 1f, fy - 1f);

        float nx0 = n00 + (n10 - n00) * u;
        float nx1 = n01 + (n11 - n01) * u;
        // Unit 2D gradients peak near sqrt(1/2); scale to about [-1, 1].
        return Clamp1((nx0 + (nx1 - nx0) * v) * 1.4142135f);
    }

    public float GetNoise(float x, float y, float z)
    {
        x *= _frequency; y *= _frequency; z *= _frequency;
        int x0 = FastFloor(x), y0 = FastFloor(y), z0 = FastFloor(z);
        float fx = x - x0, fy = y - y0, fz = z - z0;
        float u = Fade(fx), v = Fade(fy), w = Fade(fz);
        int hx0 = x0 * PrimeX, hy0 = y0 * PrimeY, hz0 = z0 * PrimeZ;
        int hx1 = hx0 + PrimeX, hy1 = hy0 + PrimeY, hz1 = hz0 + PrimeZ;

        float n000 = Dot3(Hash(hx0, hy0, hz0), fx, fy, fz);
        float n100 = Dot3(Hash(hx1, hy0, hz0), fx - 1f, fy, fz);
        float n010 = Dot3(Hash(hx0, hy1, hz0), fx, fy - 1f, fz);
        float n110 = Dot3(Hash(hx1, hy1, hz0), fx - 1f, fy - 1f, fz);
        float n001 = Dot3(Hash(hx0, hy0, hz1), fx, fy, fz - 1f);
        float n101 = Dot3(Hash(hx1, hy0, hz1), fx - 1f, fy, fz - 1f);
        float n011 = Dot3(Hash(hx0, hy1, hz1), fx, fy - 1f, fz - 1f);
        float n111 = Dot3(Hash(hx1, hy1, hz1), fx - 1f, fy - 1f, fz - 1f);

        float nx00 = n000 + (n100 - n000) * u;
        float nx10 = n010 + (n110 - n010) * u;
        float nx01 = n001 + (n101 - n001) * u;
        float nx11 = n011 + (n111 - n011) * u;
        float nxy0 = nx00 + (nx10 - nx00) * v;
        float nxy1 = nx01 + (nx11 - nx01) * v;
        return Clamp1(nxy0 + (nxy1 - nxy0) * w);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int Hash(int hx, int hy, int hz)
    {
        int h = _seed ^ hx ^ hy ^ hz;
        h *= 0x27d4eb2d;
        h ^= (int)((uint)h >> 15);
        h *= 0x2c1b3c6d;
        h ^= (int)((uint)h >> 13);
        return h;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Dot2(int hash, float dx, float dy)
    {
        int i = (hash & 7) << 1;
        return Grad2[i] * dx + Grad2[i + 1] * dy;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Dot3(int hash, float dx, float dy, float dz)
    {
        int i = (hash & 15) * 3;
        return Grad3[i] * dx + Grad3[i + 1] * dy + Grad3[i + 2] * dz;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int FastFloor(float f) { int i = (int)f; return f < i ? i - 1 : i; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Clamp1(float v) => v > 1f ? 1f : (v < -1f ? -1f : v);
}
