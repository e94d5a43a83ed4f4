using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;
using BepInEx.Configuration;
using Voxheim.Core;

namespace ProceduralTerrain;

/// <summary>
/// A named, granular terrain recipe: which parameter-tables to enable and what to build
/// over them, but <b>not</b> the preset's chunks.</summary>
internal class TerrainProfile
{
    public string Name = "";
    /// <summary>Parameter-tables (modes) this profile enables.</summary>
    public List<string> ModeNames = new List<string>();
    /// <summary>
    /// These defaults match CaveProfile.Default field for field, so Default.ToCaveProfile yields
    /// the same knobs.
    /// </summary>
    public float FloorDepth = 8f, FloorFade = 0f, FloorLevel = -10000f, PeronaLambda = 0.1f, BlurPasses = 0f, PeronaK = 0f,
                 ExtendUp = 0f, ComposeSmoothY = 0f;

    // ── Vegetation ────────────────────────────────────────────────────────────
    /// <summary>Scales how many env placements run per (grid, biome) per tile. 1 = vanilla; higher =
    /// denser.</summary>
    public float VegDensity = 1f;
    /// <summary>Forest-mask threshold above which a grove takes the forest path. -1 = use config.</summary>
    public float VegForestMax = -1;
    /// <summary>Grove radius in metres. -1 = use config.</summary>
    public float VegGroupRadius = -1;
    /// <summary>Angle between a tree's trunk and the ground normal. -1 = use config.</summary>
    public float VegTiltInherit = -1;
    /// <summary>Additional random trunk tilt. 0 = no random tilt. -1 = use config.</summary>
    public float VegRandTilt = -1;
    /// <summary>Cap on how far any tree's trunk can lean. -1 = use config.</summary>
    public float VegMaxTilt = -1;
    /// <summary>Conform off → cap. -1 = use config.</summary>
    public float VegConformMaxTilt = -1;
    /// <summary>Forest-mask window around grove centre. -1 = use config.</summary>
    public float VegSupportRadius = -1;
    /// <summary>Widen vanilla tree/bush/ivy spawns. 1 = vanilla, 4 = 4× denser in forests.</summary>
    public float VegForestWiden;
    /// <summary>Self-populate mode: ignore the vanilla biome map and place trees across the zone
    /// following the forest mask.</summary>
    public bool VegInForest = false;
    /// <summary>Trees per formation grouped around a shared focus.</summary>
    public int VegGroupSize = 0;
    /// <summary>Ground tier. false (default) = voxel height; true = vanilla per-vertex heightmap
    /// and normal.</summary>
    public bool VegVanillaHeight = false;

    /// <summary>
    /// Only the cave and surface fields are copied. ModeNames and the Veg* settings stay on the
    /// profile.
    /// </summary>
    public CaveProfile ToCaveProfile(Dictionary<string, ModeDefinition> modes) => new CaveProfile {
        floorDepth = FloorDepth,
        floorFade = FloorFade,
        floorLevel = FloorLevel,
        blur_passes = BlurPasses,
        perona_k = PeronaK,
        // Perona edge-stop λ — default 0.1.
        perona_lambda = PeronaLambda,
        extendUp = ExtendUp,
        composeSmoothY = ComposeSmoothY,
    };

    /// <summary>
    /// A new instance is returned on every read, so a caller can mutate it without affecting other
    /// callers.
    /// </summary>
    public static TerrainProfile Default => new TerrainProfile();
}

/// <summary>The cave + surface-treatment knobs one bake applies — a TerrainProfile
/// (granular terrain recipe) sets them.</summary>
internal struct CaveProfile
{
    public float blur_passes;
    public float perona_k;
    public float perona_lambda;
    public float floorDepth, floorFade;
    /// <summary>Hard cave-floor ceiling (world Y).</summary>
    public float floorLevel;
    /// <summary>Extend-up fade-in height near composed surface. See TerrainProfile.ExtendUp.</summary>
    public float extendUp;
    public float composeSmoothY;
    /// <summary>
    /// Use this rather than default(CaveProfile), which would leave floorDepth and perona_lambda at
    /// 0 and floorLevel at 0 instead of -10000.
    /// </summary>
    public static readonly CaveProfile Default = new CaveProfile {
        blur_passes = 0f, perona_k = 0f, perona_lambda = 0.1f,
        floorDepth = 8f, floorFade = 0f, floorLevel = -10000f,
        extendUp = 0f, composeSmoothY = 0f
    };
}
