using Xunit;

namespace Overdrive.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsLoadsAndListsWhatIsActive()
        {
            HostRun run = HostRun.Start();
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Pack finished loading", run.Output);
            Assert.Contains("Active: [startup]", run.Output);
            Assert.DoesNotContain("failed and was skipped", run.Output);
        }
    }
}
