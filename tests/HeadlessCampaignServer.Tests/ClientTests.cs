/*
 * Drives a client-mode TestGame against a server started in the same process on loopback, and
 * checks the co-op client by the lines it prints and the campaign state it leaves. Most tests use
 * StartClientWithServer, which starts the server and its loop before the campaign so that the
 * client's auto-connect finds a listener. Other tests start the server later and connect with the
 * Minus key. Keys and console commands go through game.Run, and game.RunUntil keeps the game
 * ticking until a condition holds. Ghost finds the party that stands for a remote player, so tests
 * can watch it appear, move and vanish.
 */
using System;
using System.Linq;
using HeadlessCampaignServer.Coop;
using HeadlessCampaignServer.Network;
using HeadlessCampaignServer.Network.Client;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Network.Server;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace HeadlessCampaignServer.Tests
{
    /// <summary>The co-op client as the module starts it, against an in-process server on loopback.</summary>
    public class ClientTests
    {
        /// <summary>Starts the server parts as the module does in server mode, then a client game that auto-connects.</summary>
        private static TestGame StartClientWithServer()
        {
            // The game is built in client mode before any server exists. The server parts come
            // next, and the campaign starts last so that it has something to connect to.
            var game = new TestGame(server: false);
            NetworkTest.StartServer();
            NetworkTest.StartLoop();
            // The reference is not kept; later checks reach the tracker through
            // PlayerPresenceTracker.Instance.
            new PlayerPresenceTracker(NetworkServer.Instance);
            CoopManager.Instance.Initialize(NetworkServer.Instance);
            game.StartCampaign();
            // Waits for both the party assignment and the first snapshot, so every caller starts
            // from a client that is online and already holds server state.
            Assert.True(game.RunUntil(() => game.Printed("=== PARTY ASSIGNED ===") && game.Printed("Snapshot: ")));
            return game;
        }

        /// <summary>
        /// Returns null when no ghost party exists, which lets tests see a remote player arrive and
        /// leave.
        /// </summary>
        private static MobileParty Ghost() => MobileParty.All.FirstOrDefault(GhostPartyManager.IsGhostParty);

        [Fact]
        public void ServerAddressSettingComesFromTheEnvironment()
        {
            // Runs the game as a separate process with a script of menu choices, keys and waits,
            // and returns everything it printed.
            string output = TestGame.RunProcess("menu New Online Game\nwait 2\nMinus\nwait 1\nquit");
            Assert.Contains("Auto-connect flag set → server 127.0.0.1", output);
            // Exactly two connection attempts must appear, one from the menu's auto-connect and
            // one from the Minus key, and both must use the address taken from the environment.
            Assert.Equal(2, output.Split('\n').Count(l => l.Trim() == "Connecting to 127.0.0.1:7210..."));
        }

        [Fact]
        public void AutoConnectSendsTheCharacterAndLocksTimeWhileOnline()
        {
            using var game = StartClientWithServer();
            Assert.True(game.Printed("Auto-connecting to server..."));
            Assert.True(game.Printed("Connected! PlayerId: 2"));
            Assert.True(game.Printed("Hidden proxy party: Aldric's Party"));
            // While the client is online, the player's own party is kept on the map only as a
            // hidden proxy.
            Assert.False(MobileParty.MainParty.IsVisible);
            var connection = NetworkServer.Instance.GetClient(2);
            Assert.Equal(("Aldric", "House Aldric", "empire"), (connection.HeroName, connection.ClanName, connection.CultureId));

            // Time runs unstoppable while the client is online. Setting Stop is reverted at once,
            // so the next assert still sees UnstoppablePlay.
            Assert.Equal(CampaignTimeControlMode.UnstoppablePlay, Campaign.Current.TimeControlMode);
            Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
            Assert.Equal(CampaignTimeControlMode.UnstoppablePlay, Campaign.Current.TimeControlMode);

            var position = MobileParty.MainParty.GetPosition2D;
            // The client reports its main-party position. The server's tracker must come to hold
            // exactly those coordinates for some player.
            Assert.True(game.RunUntil(() => PlayerPresenceTracker.Instance.GetAllPlayers().Any(p => p.PosX == position.x && p.PosY == position.y)));
        }

        [Fact]
        public void EscapeMenuLosesSaveEntriesOnlyOnlineAndExitDisconnects()
        {
            using var game = new TestGame(server: false);
            game.StartCampaign();
            // No server listens yet, so the auto-connect fails with connection refused and the
            // game stays offline.
            Assert.True(game.RunUntil(() => game.Printed("Disconnected: Connection refused")));
            // While offline, the escape menu shows its full list: the header and every line after
            // it come to nine.
            Assert.Equal(9, game.Run("esc").SkipWhile(l => l != "Escape menu:").Count());

            NetworkTest.StartServer();
            NetworkTest.StartLoop();
            // Minus retries the connection now that a server is listening.
            game.Run("Minus");
            Assert.True(game.RunUntil(() => ClientTest.IsOnline && game.Printed("Snapshot: ")));
            // Online, only three entries remain under the header, so the save and load entries are
            // gone. Entries are the lines indented by a space.
            Assert.Equal(new[] { "Escape menu:", "  Return to the Game", "  Options", "  Exit to Main Menu" },
                game.Run("esc").SkipWhile(l => l != "Escape menu:").Where(l => l.StartsWith(" ") || l == "Escape menu:"));

            // Exit disconnects before leaving, so the client is offline and back in the initial
            // state afterwards.
            Assert.Contains("[ClientPatches] Disconnecting before exit to main menu...", game.Run("exit"));
            Assert.False(ClientTest.IsOnline);
            Assert.IsType<InitialState>(GameStateManager.Current.ActiveState);
        }

        [Fact]
        public void DeltasAreCountedAndApplyMovesPartiesToTheServerState()
        {
            using var game = StartClientWithServer();
            // Waits up to 15 seconds for the status line to report ten received deltas.
            Assert.True(game.RunUntil(() => game.Printed("Deltas: 10, sync:"), 15));
            // BackSpace prints the connection status.
            Assert.Contains("State: Connected", game.Run("BackSpace"));

            // Shift+OpenBraces turns on applying server state. The loop is stopped right after, so
            // no new delta can overwrite the record that is prepared below.
            Assert.Contains("=== STATE APPLY: ON ===", game.Run("Shift+OpenBraces"));
            NetworkTest.StopLoop();
            var lord = MobileParty.All.First(p => p.IsLordParty && p != MobileParty.MainParty);
            var server = ClientStateSync.Instance.AllParties.First(p => p.Id == lord.Id.InternalValue);
            // Moves a lord 100 units off the server's record, so the forced update has something
            // to correct.
            lord.Position = new CampaignVec2(new Vec2(server.PosX + 100, server.PosY), true);
            Assert.Contains("=== FORCE STATE UPDATE ===", game.Run("Shift+CloseBraces"));
            // A distance of less than 5 from the server position counts as having been moved back.
            Assert.True(lord.GetPosition2D.Distance(new Vec2(server.PosX, server.PosY)) < 5f);
            (server.TargetX, server.TargetY, server.PosX) = (server.PosX + 10, server.PosY, 1500f);
            // CloseBraces without Shift applies the state once more. The record now holds an x of
            // 1500 and a target 10 units from its old position.
            game.Run("CloseBraces");
            Assert.True(lord.GetPosition2D.x < 1200f); // an off-map server position is not taken

            // Pressing the toggle again turns state apply off and hands the parties back to the
            // local AI.
            Assert.Contains("AI unlocked, local game running independently", game.Run("Shift+OpenBraces"));
        }

        [Fact]
        public void AClientReconnectedAtOnceKeepsItsNewConnection()
        {
            using var game = new TestGame(server: false);
            NetworkTest.StartServer();
            var client = new NetworkClient();
            client.Connect("127.0.0.1");
            Assert.True(game.RunUntil(() => client.State == ClientState.Connected));
            for (int i = 0; i < 10; i++) // the old receive thread wakes at a varying moment
            {
                // Disconnect is followed at once by Connect on the same client. The new connection
                // must still be up after the old receive thread has had time to finish.
                client.Disconnect();
                client.Connect("127.0.0.1");
                Assert.True(game.RunUntil(() => client.State == ClientState.Connected));
                // A condition that never holds simply lets 0.05 seconds pass while the game ticks.
                game.RunUntil(() => false, 0.05);
                Assert.Equal(ClientState.Connected, client.State);
            }
            // Dispose is called at the end because the client is not in a using statement.
            client.Dispose();
        }

        [Fact]
        public void GhostsFollowRemotePlayersAndNeverRunTheirAi()
        {
            using var game = StartClientWithServer();
            using (var remote = new ProtocolClient())
            {
                // The hero name and culture from the handshake must reappear on the ghost's hero,
                // clan and culture. ProtocolClient names the clan after the hero.
                remote.Handshake("remote-1", heroName: "Brenna", cultureId: "northmen");
                Assert.True(game.RunUntil(() => Ghost() != null));
                var ghost = Ghost();
                Assert.Equal(("Brenna", "Brenna Clan", "northmen"), (ghost.LeaderHero.Name.ToString(), ghost.LeaderHero.Clan.Name.ToString(), ghost.LeaderHero.Culture.StringId));

                // The first position update places the ghost exactly at (400, 400).
                remote.Send(MessageType.PositionUpdate, new PositionUpdateMessage { PosX = 400, PosY = 400, Flags = 1, ClanId = "" }.Serialize());
                Assert.True(game.RunUntil(() => ghost.GetPosition2D.Equals(new Vec2(400, 400))));
                // Even with decisions unlocked and 300 AI ticks run by hand, the ghost must stay
                // on Hold, so its own AI never takes over.
                ghost.Ai.SetDoNotMakeNewDecisions(false);
                for (int i = 0; i < 300; i++) ghost.OnAiTick();
                Assert.Equal(AiBehavior.Hold, ghost.DefaultBehavior);

                // A second position 10 units away becomes the ghost's move target instead of a
                // jump.
                remote.Send(MessageType.PositionUpdate, new PositionUpdateMessage { PosX = 410, PosY = 400, Flags = 1, ClanId = "" }.Serialize());
                Assert.True(game.RunUntil(() => ghost.TargetPosition.X == 410f));
            }
            // Leaving the using block closes the socket, so the ghost must be removed and the
            // player's departure printed.
            Assert.True(game.RunUntil(() => Ghost() == null && game.Printed("Player left: disconnected")));
        }

        [Fact]
        public void DisconnectKeyAndALostServerCleanUp()
        {
            using var game = StartClientWithServer();
            using var remote = new ProtocolClient();
            remote.Handshake("remote-1", heroName: "Brenna", cultureId: "northmen");
            Assert.True(game.RunUntil(() => Ghost() != null));

            // The Equals key disconnects the client, which removes the ghost and stops time
            // straight away.
            Assert.Contains("Disconnected", game.Run("Equals"));
            Assert.Null(Ghost());
            Assert.Equal(CampaignTimeControlMode.Stop, Campaign.Current.TimeControlMode);

            // Minus reconnects the client, and time goes back to unstoppable.
            game.Run("Minus");
            Assert.True(game.RunUntil(() => ClientTest.IsOnline && Campaign.Current.TimeControlMode == CampaignTimeControlMode.UnstoppablePlay));
            // This time the server stops instead of the client. The client must notice the lost
            // connection, go offline and restore the pause on its own.
            NetworkTest.StopServer();
            Assert.True(game.RunUntil(() => !ClientTest.IsOnline && game.Printed("Time: OFFLINE MODE — pause restored") && Campaign.Current.TimeControlMode == CampaignTimeControlMode.Stop));
        }
    }
}
