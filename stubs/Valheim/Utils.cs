// Plain stand-in for small Valheim helpers (assembly_valheim): the stable string hash
// (StringExtensionMethods.GetStableHashCode), the 16-bit zone id Vector2s, and Utils.
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and run (two interleaved djb2-style sums),
    /// unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381;
            int b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

/// <summary>A zone id: zone column (x) and row (y), 64 m each.</summary>
public struct Vector2s : System.IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => (x << 16) ^ (y & 0xffff);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The prefab name of an instance: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }
}
