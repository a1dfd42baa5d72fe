using System.IO;
using Xunit;

namespace WhySleepAlone.Tests
{
    public class PluginTests
    {
        [Fact]
        public void StartBindsAndWritesConfigPatchesTheGameAndLogsItsStart()
        {
            using (var game = new TestGame())
            {
                var config = File.ReadAllText(game.ConfigFile);
                Assert.Contains("JoinBedKey = E", config);
                Assert.Contains("SleepA_X = -0.45", config);
                Assert.Contains("[Info   :Why Sleep Alone?] Why Sleep Alone 1.0.3", game.Said);
                var bed = game.Build();
                game.Use();
                Assert.Contains(game.Plugin.Messages.Get("invite"), bed.GetHoverText());
            }
        }
    }
}
