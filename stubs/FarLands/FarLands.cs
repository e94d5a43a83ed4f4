// Stand-in for the optional FarLands mod (ru.ivest.farlands): its plug-in class and FarLandsLand, the
// registry of height-delta contributors that other mods join by reflection (ApiVersion, Add, Remove).
// The distant-land renderer itself is not stood in for; SampleDelta and RegionHash give what it would read,
// and the console command fl_delta prints them.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;

namespace FarLands
{
    [BepInPlugin(FarLandsLand.Guid, "FarLands", "1.0.0")]
    public class FarLandsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Terminal.ConsoleCommand("fl_delta", "fl_delta x z — the summed height delta at (x, z) and the hash of the 64 m region around it",
                args => args.Context.AddString(args.Length >= 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    ? $"fl_delta {x} {z}: delta={FarLandsLand.SampleDelta(x, z, 1f).ToString("F2", CultureInfo.InvariantCulture)} hash={FarLandsLand.RegionHash(x - 32f, z - 32f, x + 32f, z + 32f, 1f):X8}"
                    : "usage: fl_delta x z"));
            Logger.LogInfo($"FarLands ready (land API v{FarLandsLand.ApiVersion}).");
        }
    }

    public static class FarLandsLand
    {
        public const string Guid = "ru.ivest.farlands";

        /// <summary>Contract version of Add/Remove.</summary>
        public static readonly int ApiVersion = 1;

        /// <summary>One registered contributor; Add returns it and Remove takes it.</summary>
        public sealed class Contributor
        {
            public string Name { get; internal set; }
            /// <summary>(x, z, spacing) -> metres to add to the vanilla height.</summary>
            public Func<float, float, float, float> Delta { get; internal set; }
            /// <summary>Optional (x, z) -> 0..1 weight of the delta; null means 1.</summary>
            public Func<float, float, float> Weight { get; internal set; }
            /// <summary>(minX, minZ, maxX, maxZ, spacing) -> hash of what the contributor would give there.</summary>
            public Func<float, float, float, float, float, uint> Hash { get; internal set; }
            /// <summary>Optional readiness test; null means ready.</summary>
            public Func<bool> Ready { get; internal set; }
        }

        private static readonly List<Contributor> s_contributors = new List<Contributor>();

        /// <summary>The registered contributors, in registration order.</summary>
        public static IReadOnlyList<Contributor> Contributors
        {
            get { lock (s_contributors) return s_contributors.ToArray(); }
        }

        public static Contributor Add(string name, Func<float, float, float, float> delta, Func<float, float, float> weight,
            Func<float, float, float, float, float, uint> hash, Func<bool> ready)
        {
            if (delta == null) throw new ArgumentNullException(nameof(delta));
            var c = new Contributor { Name = name, Delta = delta, Weight = weight, Hash = hash, Ready = ready };
            lock (s_contributors) s_contributors.Add(c);
            return c;
        }

        public static bool Remove(Contributor handle)
        {
            lock (s_contributors) return s_contributors.Remove(handle);
        }

        /// <summary>The summed, weighted delta of every ready contributor at (x, z).</summary>
        public static float SampleDelta(float x, float z, float spacing)
        {
            float sum = 0f;
            foreach (var c in Contributors)
            {
                if (c.Ready != null && !c.Ready()) continue;
                float w = c.Weight != null ? c.Weight(x, z) : 1f;
                if (w != 0f) sum += c.Delta(x, z, spacing) * w;
            }
            return sum;
        }

        /// <summary>Combined hash of the contributors over a region (changes when any of them would).</summary>
        public static uint RegionHash(float minX, float minZ, float maxX, float maxZ, float spacing)
        {
            uint h = 2166136261u;
            foreach (var c in Contributors)
            {
                uint v = c.Hash != null ? c.Hash(minX, minZ, maxX, maxZ, spacing) : 0u;
                h = (h ^ v) * 16777619u;
            }
            return h;
        }
    }
}
