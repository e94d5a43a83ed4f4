/*
 * Builds one dormant particle-system GameObject that emits slow red dust motes, along with its
 * material and a generated soft-dot texture. All three are cached in static fields, so later calls
 * return the same instances. A Harmony postfix on ZNetScene.Awake adds the object to the scene's
 * prefab list. It also stores it in the private named-prefab dictionary under a stable hash of its
 * name, so a lookup by that hash finds it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain
{
    // Runtime-built ambient dust mote particle prefab.
    internal static class CaveMotes
    {
        internal const string Name = "PT_DustMotes";

        /// <summary>
        /// This is the key written into m_namedPrefabs, so renaming Name changes the hash that
        /// lookups must use.
        /// </summary>
        internal static readonly int Hash = Name.GetStableHashCode();

        private static GameObject _prefab;
        private static Texture2D _dot;
        private static Material _mat;

        /// <summary>
        /// Unity's overloaded null check also treats a destroyed prefab as null, so a destroyed
        /// cache leads to a rebuild.
        /// </summary>
        internal static GameObject GetOrBuild()
        {
            if (_prefab != null) return _prefab;
            // Red motes rendered as billboards with a soft-dot texture.
            var go = new GameObject(Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.SetActive(false); // stay dormant until SetActive(true) on instantiate
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            // With loop enabled, prewarm starts the system as if a full cycle had already run, so
            // motes are present at once instead of fading in.
            main.prewarm = true;
            main.startLifetime = 12f;
            main.startSpeed = 0.04f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            main.startColor = new Color(1f, 0.05f, 0.05f, 0.9f);
            // At 4 per second with a 12 s lifetime, the steady state would be 48 particles, so
            // this cap of 40 stalls emission once it is reached.
            main.maxParticles = 40;
            // In world space, particles already emitted stay put when an instance moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 4f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(8f, 4f, 8f);
            // Rise: constant world-space upward drift; the noise only modulates
            // around this.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // At 0.03 m/s over 12 s, a mote rises about 0.36 m from this term alone.
            vel.y = new ParticleSystem.MinMaxCurve(0.03f);
            // Low-frequency noise turbulence.
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.08f);
            noise.frequency = 0.2f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = MoteMaterial();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _prefab = go;
            return _prefab;
        }

        private static Material MoteMaterial()
        {
            if (_mat != null) return _mat;
            var shader = Shader.Find("Particles/Standard Unlit") ??
                         Shader.Find("Legacy Shaders/Particles/Additive") ??
                         Shader.Find("Sprites/Default");
            var mat = new Material(shader) { mainTexture = DotTexture() };
            // The HasProperty guards let a fallback shader that lacks these properties still work.
            if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 4f); // Transparent
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            _mat = mat;
            return mat;
        }

        private static Texture2D DotTexture()
        {
            if (_dot != null) return _dot;
            const int S = 16;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // This maps pixel centres into about ±0.94; for example x=0 gives (0-8+0.5)/8
                    // = -0.9375. Alpha is the squared inverse distance, so it fades to 0 at the
                    // rim and corners.
                    float dx = (x - S / 2f + 0.5f) / (S / 2f);
                    float dy = (y - S / 2f + 0.5f) / (S / 2f);
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, d * d));
                }
            // Apply uploads the SetPixel changes; without it the texture stays blank on the GPU.
            t.Apply();
            _dot = t;
            return t;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class MotePrefabRegister
    {
        // Register the mote prefab into m_prefabs (the Instantiate source) and into
        // the private m_namedPrefabs lookup so hash lookups resolve.
        private static void Postfix(ZNetScene __instance)
        {
            var mote = CaveMotes.GetOrBuild();
            // The Contains check stops a repeated Awake from adding the persistent prefab twice.
            if (__instance.m_prefabs != null && !__instance.m_prefabs.Contains(mote))
                __instance.m_prefabs.Add(mote);
            // If the field is missing or is not an IDictionary, named is null and this step is
            // skipped.
            var named = typeof(ZNetScene).GetField("m_namedPrefabs",
                    BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(__instance)
                as System.Collections.IDictionary;
            if (named != null && !named.Contains(CaveMotes.Hash))
                named[CaveMotes.Hash] = mote;
        }
    }
}
