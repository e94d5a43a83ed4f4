/*
 * Holds one placement rule: its kind, biomes and prefab candidates with their resolved objects,
 * plus position, wall, cluster and bird settings. Several numeric settings start at -1 or an
 * infinite bound, and Ramp turns depth into a strength between 0 and 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProceduralTerrain;

internal sealed class Placement {
    public PlacementKind Kind;
    public string CreatureOverride;
    public float DepthMin;
    public bool FloorOnly;
    public float Embed;
    public float Cover;
    public float Lift;
    public bool Upright;
    public bool Surface;
    public float RandTilt;
    public float BiomePure;
    public float AtriumOnly;
    public float MinAboveVanilla;
    public bool Hang;
    public bool NoAlign;
    public bool FaceNormal;
    public bool Inert;
    public float LightRange;
    public float JitterYaw;
    public float JitterPos;
    public float JitterScale;
    public bool Wall;
    public bool WallOnly;
    public string BirdModel;
    public float RotX;
    public float RotY;
    public float RotZ;
    public float ClusterFreq;
    public float ClusterThresh;
    public int CreatureHash;

    public string Name = "";
    /// <summary>
    /// A set, so listing a biome twice has no extra effect.
    /// </summary>
    public HashSet<Heightmap.Biome> Biomes = new HashSet<Heightmap.Biome>();
    public string[] PrefabCands = Array.Empty<string>();
    public float Weight = 1f;
    public float Prob = -1f;
    public int Cap = -1;
    public float Spacing = -1f;
    public float DepthFull = -1f;
    public float ZoneChance = 1f;
    public float MinY = float.NegativeInfinity;
    public float MaxY = float.PositiveInfinity;
    public float MinNormalY = 0.6f;
    public float WallSlopeMin = 50f;
    public int WallMinClump = 12;
    public float BirdLandChance = -1f;
    public float BirdLandDuration = -1f;
    public float BirdNoiseMin = -1f;
    public float BirdNoiseMax = -1f;
    public float BirdFlyRange = -1f;
    public float BirdMinAlt = -1f;
    public float BirdMaxAlt = -1f;
    public GameObject[] Resolved = Array.Empty<GameObject>();

    // Linear ramp from DepthMin to DepthFull; full strength when no ramp is set.
    public float Ramp(float depth) {
        // Depths below DepthMin give 0 even without a ramp. Example: DepthMin 2, DepthFull 6 and
        // depth 4 give 0.5; with DepthFull at its -1 default and DepthMin 0, any depth from 0 up
        // gives 1.
        if (depth < DepthMin) return 0f;
        if (DepthFull <= DepthMin) return 1f;
        return Mathf.Clamp01((depth - DepthMin) / (DepthFull - DepthMin));
    }
}
