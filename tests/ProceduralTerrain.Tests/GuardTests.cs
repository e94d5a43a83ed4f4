using Xunit;

namespace ProceduralTerrain.Tests
{
    public class GuardTests
    {
        [Fact]
        public void OldWorldStampHoldsThePlayerUntilYesAndNoLeaves()
        {
            var run = new HostRun();
            string log = run.Run("pt_guardtest\n");
            Assert.Contains("[PT-guard] world stamped pt_ver 0.0.3.", log);

            // Restarted with the stamp 0.0.0: held with the prompt; No leaves the world (and keeps the stamp).
            log = run.Run("no\npos\n");
            Assert.Contains("[Popup] ProceduralTerrain version mismatch: This world's terrain was made by ProceduralTerrain v0.0.0; you run v0.0.3.", log);
            Assert.Contains("[PT-guard] leaving the world.", log);
            Assert.Contains("(no console: not in a world)", log);
            Assert.DoesNotContain("[Game] player spawned", log);

            // Again held; Yes stamps the current version and the player enters only then.
            log = run.Run("yes\nwait 1\n");
            int prompt = log.IndexOf("[PT-guard] world terrain is from v0.0.0, this is v0.0.3");
            int yes = log.IndexOf("[PT-guard] world re-stamped pt_ver 0.0.3.");
            int spawned = log.IndexOf("[Game] player spawned");
            Assert.True(prompt >= 0 && yes > prompt && spawned > yes, log);

            log = run.Run("");
            Assert.DoesNotContain("[PT-guard]", log);
            Assert.DoesNotContain("[Popup]", log);
            Assert.Contains("[Game] player spawned", log);
        }
    }
}
