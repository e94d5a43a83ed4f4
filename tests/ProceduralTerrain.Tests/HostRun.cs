using System;
using System.Diagnostics;
using System.IO;

namespace ProceduralTerrain.Tests
{
    /// <summary>Starts the host (examples/Host) as the README does, in its own game folder, types the given
    /// lines into it and returns what it printed.</summary>
    internal sealed class HostRun
    {
        public readonly string GameDir;
        public string ConfigDir => Path.Combine(GameDir, "BepInEx", "config", "ProceduralTerrain");

        public HostRun()
        {
            GameDir = Path.Combine(Path.GetTempPath(), "pt-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(GameDir);
        }

        public string Run(string input, string options = "")
        {
            string host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
            var psi = new ProcessStartInfo("dotnet", $"\"{host}\" --game \"{GameDir}\" {options}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var outp = p.StandardOutput.ReadToEndAsync();
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            if (!p.WaitForExit(300_000)) { p.Kill(true); throw new TimeoutException("host did not finish"); }
            return outp.Result + err.Result;
        }
    }
}
