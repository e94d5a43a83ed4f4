using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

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
            using var live = Start(options);
            live.Type(input.TrimEnd('\n'));
            return live.Stop();
        }

        /// <summary>Starts the host and leaves it running with its input open: Type sends a line, WaitFor waits
        /// for printed text, Stop ends the input and returns everything printed.</summary>
        public Live Start(string options = "")
        {
            string host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
            var psi = new ProcessStartInfo("dotnet", $"\"{host}\" --game \"{GameDir}\" {options}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            return new Live(Process.Start(psi));
        }

        internal sealed class Live : IDisposable
        {
            private readonly Process _p;
            private readonly StringBuilder _out = new StringBuilder();

            public Live(Process p)
            {
                _p = p;
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
            }

            public string Output { get { lock (_out) return _out.ToString(); } }

            public void Type(string line)
            {
                _p.StandardInput.WriteLine(line);
                _p.StandardInput.Flush();
            }

            /// <summary>True once the output holds <paramref name="text"/> (after <paramref name="from"/>), false on timeout.</summary>
            public bool WaitFor(string text, int seconds = 60, int from = 0)
            {
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (Output.IndexOf(text, from, StringComparison.Ordinal) < 0)
                {
                    if (_p.HasExited) { _p.WaitForExit(); return Output.IndexOf(text, from, StringComparison.Ordinal) >= 0; }
                    if (DateTime.UtcNow > until) return false;
                    Thread.Sleep(100);
                }
                return true;
            }

            public string Stop()
            {
                _p.StandardInput.Close();
                if (!_p.WaitForExit(300_000)) _p.Kill(true);
                _p.WaitForExit();
                return Output;
            }

            public void Dispose()
            {
                if (!_p.HasExited) _p.Kill(true);
                _p.Dispose();
            }
        }
    }
}
