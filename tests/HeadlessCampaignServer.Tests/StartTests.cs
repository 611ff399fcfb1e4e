/*
 * Runs the game in-process, once as a headless server and once as a client. It checks the order of
 * the server's startup log lines and the client's main-menu entries. Each test disposes its
 * TestGame at the end.
 */
using System;
using System.Linq;
using HeadlessCampaignServer.Coop;
using HeadlessCampaignServer.Network.Server;
using Xunit;

namespace HeadlessCampaignServer.Tests
{
    /// <summary>The game loads the module and starts it as a server and as a client.</summary>
    public class StartTests
    {
        [Fact]
        public void ServerStartsCampaignAndServerSystemsInOrder()
        {
            using var game = new TestGame(server: true);
            // The presence tracker appears at the end of the expected log, so waiting for it lets
            // every earlier line print first. The 15-second limit turns a hang into a failure.
            Assert.True(game.RunUntil(() => PlayerPresenceTracker.Instance != null, 15));
            var lines = game.Host.Lines;
            string[] expected =
            {
                "DEDICATED SERVER MODE ENABLED", "Attribute-based Harmony patches applied", "Patching complete:", "Manual Harmony patches applied",
                "starting auto-campaign", "Skipping character creation", "MapState pushed", "MapSceneCreator replaced",
                "[HeadlessMapScene] Loaded 4559 faces", "SettlementHooks behavior registered", "StateManager initialized",
                "NetworkServer started", "ServerLoop started", "PlayerPresenceTracker initialized"
            };
            int previous = -1;
            foreach (var text in expected)
            {
                // Each search starts one past the previous match, so the texts must appear in this
                // order. A missing text gives -1, which fails the index > previous check.
                int index = Array.FindIndex(lines, previous + 1, l => l.Contains(text));
                Assert.True(index > previous, "missing or out of order: " + text);
                previous = index;
            }
            Assert.Contains(lines, l => l.EndsWith(" OK, 0 failed"));
            Assert.True(NetworkServer.Instance.IsRunning);
            Assert.Equal("empire", TaleWorlds.CampaignSystem.Hero.MainHero.Culture.StringId);
        }

        [Fact]
        public void ClientMainMenuIsFilteredAndRenamed()
        {
            using var game = new TestGame(server: false);
            // SkipWhile drops everything before the header and Skip(1) drops the header itself, so
            // only the entries listed under it are compared.
            var menu = game.Run("menu").SkipWhile(l => l != "Main menu:").Skip(1).ToArray();
            Assert.Equal(new[] { "  New Online Game", "  Load Save", "  Options", "  Exit" }, menu);
        }
    }
}
