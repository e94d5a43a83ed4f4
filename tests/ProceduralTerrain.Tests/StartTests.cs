/*
 * Feeds the pt_viz_clear command to a HostRun and checks that its log reports registration,
 * readiness and clearing, in that order.
 */
using Xunit;

namespace ProceduralTerrain.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersGeneratorAndRunsACommand()
        {
            string log = new HostRun().Run("pt_viz_clear\n");
            int registered = log.IndexOf("[ProceduralTerrain] PTGenerator registered with Voxheim.");
            int ready = log.IndexOf("[ProceduralTerrain] Ready.");
            int cleared = log.IndexOf("debug viz cleared");
            // IndexOf returns -1 for a missing message, so a missing or out-of-order message fails
            // this check, and the full log is printed on failure.
            Assert.True(registered >= 0 && ready > registered && cleared > ready, log);
        }
    }
}
