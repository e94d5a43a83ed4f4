/*
 * Holds one placement rule: its name, kind, allowed biomes, candidate prefab names, and the limits
 * and offsets read elsewhere.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProceduralTerrain;

internal sealed class Placement
{
    public string Name = "";
    public PlacementKind Kind;
    public HashSet<Heightmap.Biome> Biomes = new();
    public string[] PrefabCands = Array.Empty<string>();
    public string CreatureOverride;
    public float Weight = 1f;
    public float Prob = -1f;
    public int Cap = -1;
    public float Spacing = -1f;
    public float DepthMin;
    public float DepthFull = -1f;
    public float ZoneChance = 1f;
    public bool FloorOnly;
    public float MinY = float.NegativeInfinity;
    public float MinNormalY = 0.6f;
    public float Embed;
    public float Cover;
    public float Lift;
    public bool Upright;
    public bool Surface;
    public float RandTilt;
    public float BiomePure;
    public int CreatureHash;
    public GameObject[] Resolved = Array.Empty<GameObject>();

    /// <summary>
    /// Example: with DepthMin 10 and DepthFull 30, depth 20 gives 0.5 and depth 5 gives 0. If
    /// DepthFull is not above DepthMin, as with its default of -1, any depth from DepthMin upward
    /// gives 1.
    /// </summary>
    public float Ramp(float depth)
    {
        if (depth < DepthMin) return 0f;
        if (DepthFull <= DepthMin) return 1f;
        return Mathf.Clamp01((depth - DepthMin) / (DepthFull - DepthMin));
    }
}
