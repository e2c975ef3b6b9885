/*
 * Checks the process-wide debug switches through Debug.ConsoleCommand by reading what a Debug
 * instance prints to the captured console.
 */
using Janus.Debug;
using Xunit;

public class DebugTests
{
    [Fact]
    public void ConsoleCommandTurnsPrintingOnAndOffSetsTheLevelAndPrintsTheState()
    {
        var dbg = new Debug("Test");
        using (var console = new ConsoleCapture()) {
            Debug.ConsoleCommand(new[] { "debug", "off" });
            dbg.e("hidden");
            // The command words are expected to match in any case.
            Debug.ConsoleCommand(new[] { "Debug", "ON" });
            Debug.ConsoleCommand(new[] { "debug", "level", "0" });
            // At level 0, the warning must stay hidden while the error prints.
            dbg.w("below the level");
            dbg.e("shown");
            Debug.ConsoleCommand(new[] { "debug", "level", "x" });
            Debug.ConsoleCommand(new[] { "debug", "level", "1" });

            Assert.DoesNotContain("hidden", console.Text);
            Assert.DoesNotContain("below the level", console.Text);
            Assert.Contains("[ERROR] Test: shown", console.Text);
            Assert.Contains("Debug on, level 0, driver version 1.1.1", console.Text);
        }
    }
}
