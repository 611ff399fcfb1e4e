/*
 * Runs the module in server mode inside a TestGame and talks to it over loopback through
 * ProtocolClient. The tests cover the patched campaign models, saving and reloading, handshakes
 * and party assignment, which party each client may command, the periodic loop and shutdown.
 * StartServer waits for the presence tracker and a running loop, since clients are only served
 * after both exist. In each test the first client gets player id 2, and later ones count up in
 * handshake order. Checks watch both the wire and the game state or printed lines, while
 * game.RunUntil keeps the game ticking so the server can answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using HarmonyLib;
using HeadlessCampaignServer.Coop;
using HeadlessCampaignServer.Network.Client;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Network.Server;
using HeadlessCampaignServer.Persistence;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using Xunit;

namespace HeadlessCampaignServer.Tests
{
    /// <summary>The co-op server as the module starts it, with protocol clients on loopback.</summary>
    public class ServerTests
    {
        private static TestGame StartServer(bool keepSaves = false)
        {
            // keepSaves lets this game see saves left by an earlier game in the same test, which
            // the reload test needs.
            var game = new TestGame(server: true, keepSaves);
            // Waits up to 15 seconds for both the tracker and a running loop.
            Assert.True(game.RunUntil(() => PlayerPresenceTracker.Instance != null && ServerLoop.Instance?.IsRunning == true, 15));
            return game;
        }

        /// <summary>
        /// First throws when no party has the id, so a wrong id fails the test at once.
        /// </summary>
        private static MobileParty Party(uint id) => MobileParty.All.First(p => p.Id.InternalValue == id);
        private static Settlement Place(string id) => Settlement.All.First(s => s.StringId == id);

        /// <summary>
        /// Reads the AI's private DoNotMakeNewDecisions field by reflection, because the test needs
        /// the flag's current value.
        /// </summary>
        private static bool AiLocked(MobileParty party) =>
            (bool)typeof(MobilePartyAi).GetField("DoNotMakeNewDecisions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(party.Ai);

        [Fact]
        public void PatchesChangeTheModelsAndSkipTheMapScreen()
        {
            using var game = StartServer();
            var models = Campaign.Current.Models;
            Settlement aurelia = Place("town_aurelia"), castra = Place("town_castra");
            float straight = aurelia.GetPosition2D.Distance(castra.GetPosition2D);
            // The distance between two settlements is the straight-line distance times 1.3,
            // checked to three decimals. Settlements 100 apart, for example, give 130.
            Assert.Equal(straight * 1.3f, models.MapDistanceModel.GetDistance(aurelia, castra, false, false, MobileParty.NavigationType.Default), 3);
            Assert.Equal(MobileParty.MainParty.GetPosition2D.Distance(castra.GetPosition2D) * 1.3f,
                models.MapDistanceModel.GetDistance(MobileParty.MainParty, castra, false, MobileParty.NavigationType.Default), 3);
            // The distance between two parties is a fixed 100, whatever their positions.
            Assert.Equal(100f, models.MapDistanceModel.GetDistance(MobileParty.MainParty, Party(MobileParty.All.Last().Id.InternalValue), MobileParty.NavigationType.Default));
            // Aurelia's only fortification neighbour is Castra Nova.
            Assert.Equal(new[] { "Castra Nova" }, models.MapDistanceModel.GetNeighborsOfFortification(aurelia.Town, MobileParty.NavigationType.Default).Select(s => s.Name.ToString()));

            // Weather updates every 6 hours, and no weather event appears at the sampled point.
            Assert.Equal(6.0, models.MapWeatherModel.WeatherUpdateFrequency.ToHours);
            Assert.Null(models.MapWeatherModel.GetWeatherEventInPosition(new Vec2(100f, 600f)));
            // Troop power is 0 even for a null troop.
            Assert.Equal(0f, models.MilitaryPowerModel.GetTroopPower(null));

            // On the server, the escape key prints the menu header as its last line with no
            // entries, and exit leaves the campaign running.
            var esc = game.Run("esc");
            Assert.Equal("Escape menu:", esc.Last());
            game.Run("exit");
            Assert.NotNull(Campaign.Current);
        }

        [Fact]
        public void AutoStartLoadsTheFirstSaveWithItsPositionsAndGold()
        {
            int gold;
            using (var first = StartServer())
            {
                // A directory at the save file's path makes the save fail. The finally block
                // removes it so that the later save, and other tests, are not affected.
                var blocked = Path.Combine(AppContext.BaseDirectory, "Saves", "CoopCampaign.sav");
                Directory.CreateDirectory(blocked);
                try { Assert.Contains("Save failed at Castle Ironwall", first.Run("enter Castle Ironwall")); }
                finally { Directory.Delete(blocked); }
                first.Run("leave");
                // Gold is changed before the successful save, so the reload can be checked against
                // a value the save must have carried.
                Hero.MainHero.ChangeHeroGold(777);
                gold = Hero.MainHero.Gold;
                Assert.Contains("Game saved at Aurelia", first.Run("enter Aurelia"));
            }
            // The second server keeps the save from the first, loads it at start, and restores the
            // party at Aurelia and the gold.
            using var second = StartServer(keepSaves: true);
            Assert.True(second.Printed("Found save: 'CoopCampaign', loading..."));
            Assert.Equal(Place("town_aurelia").GetPosition2D, MobileParty.MainParty.GetPosition2D);
            Assert.Equal(gold, Hero.MainHero.Gold);
        }

        [Fact]
        public void HandshakeAssignsPartiesAndRefusesOtherVersions()
        {
            using var game = StartServer();
            using var a = new ProtocolClient();
            var ackA = a.Handshake("client-a");
            Assert.True(ackA.Success);
            Assert.Equal(2, ackA.PlayerId);
            // The first client is given the server's own main party.
            Assert.Equal(MobileParty.MainParty.Id.InternalValue, PartyAssignmentMessage.Deserialize(a.WaitFor(MessageType.PartyAssignment)).PartyId);
            a.WaitFor(MessageType.FullSnapshot);

            using var b = new ProtocolClient();
            Assert.Equal(3, b.Handshake("client-b", heroName: "Brenna", cultureId: "northmen").PlayerId);
            // The second client gets a new party whose hero, culture and clan come from its
            // handshake. The party stands on a town with its AI locked, and the first client is
            // told about it by a character broadcast.
            var party = Party(PartyAssignmentMessage.Deserialize(b.WaitFor(MessageType.PartyAssignment)).PartyId);
            Assert.Equal(("Brenna", "northmen", "Brenna Clan"), (party.LeaderHero.Name.ToString(), party.LeaderHero.Clan.Culture.StringId, party.LeaderHero.Clan.Name.ToString()));
            Assert.Contains(Town.AllTowns, t => t.Settlement.GetPosition2D.Equals(party.GetPosition2D));
            Assert.True(AiLocked(party));
            Assert.Equal("Brenna", PlayerCharacterBroadcastMessage.Deserialize(a.WaitFor(MessageType.PlayerCharacterBroadcast)).HeroName);

            using var c = new ProtocolClient();
            c.Handshake("client-c");
            // A client that sends no character data still gets its own party rather than the main
            // one, and it receives the broadcast for player 3, who joined before it.
            Assert.NotEqual(MobileParty.MainParty.Id.InternalValue, PartyAssignmentMessage.Deserialize(c.WaitFor(MessageType.PartyAssignment)).PartyId);
            Assert.Equal(3, PlayerCharacterBroadcastMessage.Deserialize(c.WaitFor(MessageType.PlayerCharacterBroadcast)).PlayerId);

            using var old = new ProtocolClient();
            // A different version is refused with both versions named, and the server then closes
            // the connection.
            var refused = old.Handshake("client-old", version: "0.9");
            Assert.False(refused.Success);
            Assert.Equal("Version mismatch. Server: 1.0.0, Client: 0.9", refused.ErrorMessage);
            Assert.True(game.RunUntil(() => old.Closed, 5));

            using var large = new ProtocolClient();
            // A heartbeat carrying a 100000-byte payload makes the server close the connection.
            large.Send(MessageType.Heartbeat, new byte[100000]);
            Assert.True(game.RunUntil(() => large.Closed, 5));

            using var again = new ProtocolClient();
            // A new socket that uses a ClientId already known to the server is treated as a
            // reconnection.
            again.Handshake("client-a");
            Assert.True(game.Printed("Reconnection detected for ClientId client-a"));

            using var d = new ProtocolClient();
            // A second client with the same hero name gets a separate party with a different
            // StringId.
            d.Handshake("client-d", heroName: "Brenna");
            var twin = Party(PartyAssignmentMessage.Deserialize(d.WaitFor(MessageType.PartyAssignment)).PartyId);
            Assert.Equal(("Brenna", "Brenna Clan"), (twin.LeaderHero.Name.ToString(), twin.LeaderHero.Clan.Name.ToString()));
            Assert.NotEqual(party.StringId, twin.StringId);
        }

        [Fact]
        public void ClientCommandsActOnlyOnTheirOwnParty()
        {
            using var game = StartServer();
            using var a = new ProtocolClient();
            a.Handshake("client-a");
            uint mainId = MobileParty.MainParty.Id.InternalValue;
            using var b = new ProtocolClient();
            b.Handshake("client-b");
            uint otherId = PartyAssignmentMessage.Deserialize(b.WaitFor(MessageType.PartyAssignment)).PartyId;

            a.Send(MessageType.MoveParty, new MovePartyMessage { PartyId = mainId, DestinationX = 200, DestinationY = 300 }.Serialize());
            Assert.True(game.RunUntil(() => MobileParty.MainParty.TargetPosition.X == 200f));
            // Client 2 asks to move the other client's party. The request is refused by party id,
            // and that party's target stays as it was.
            a.Send(MessageType.MoveParty, new MovePartyMessage { PartyId = otherId, DestinationX = 1, DestinationY = 1 }.Serialize());
            Assert.True(game.RunUntil(() => game.Printed($"Client 2 not authorized for party {otherId}")));
            Assert.NotEqual(1f, Party(otherId).TargetPosition.X);

            var looters = MobileParty.All.First(p => p.IsBandit);
            // Attacking sets the main party's target party, while an unknown target id is only
            // reported.
            a.Send(MessageType.AttackParty, new AttackPartyMessage { AttackerPartyId = mainId, TargetPartyId = looters.Id.InternalValue }.Serialize());
            Assert.True(game.RunUntil(() => MobileParty.MainParty.TargetParty == looters));
            a.Send(MessageType.AttackParty, new AttackPartyMessage { AttackerPartyId = mainId, TargetPartyId = 99999 }.Serialize());
            Assert.True(game.RunUntil(() => game.Printed("Target party 99999 not found")));

            // A NaN coordinate is ignored with a message rather than applied.
            a.Send(MessageType.PositionUpdate, new PositionUpdateMessage { PosX = float.NaN, PosY = 1, ClanId = "" }.Serialize());
            Assert.True(game.RunUntil(() => game.Printed("Ignoring non-finite position from 2")));
            a.Send(MessageType.PositionUpdate, new PositionUpdateMessage { PosX = 181, PosY = 221, Flags = 1, ClanId = "" }.Serialize());
            // Sleeping without running the game gives the receive thread time but allows no tick.
            System.Threading.Thread.Sleep(300);
            Assert.NotEqual(new Vec2(181, 221), MobileParty.MainParty.GetPosition2D); // moved by the game's tick, not the receive thread
            Assert.True(game.RunUntil(() => MobileParty.MainParty.GetPosition2D.Equals(new Vec2(181, 221))));

            var millbrook = Place("village_millbrook");
            // EnterSettlement carries the settlement's internal id as the raw bytes from
            // BitConverter, in the machine's byte order. Entering a village does not save the
            // game.
            a.Send(MessageType.EnterSettlement, BitConverter.GetBytes(millbrook.Id.InternalValue));
            Assert.True(game.RunUntil(() => MobileParty.MainParty.CurrentSettlement == millbrook));
            Assert.False(game.Printed("Game saved at"));

            var aurelia = Place("town_aurelia");
            // From (181, 221) entry into Aurelia is refused. After a move to (151, 251), next to
            // Aurelia, the same request succeeds, saves the game and marks the player as in a
            // settlement.
            a.Send(MessageType.EnterSettlement, BitConverter.GetBytes(aurelia.Id.InternalValue));
            game.RunUntil(() => false, 0.5);
            Assert.NotEqual(aurelia, MobileParty.MainParty.CurrentSettlement);
            a.Send(MessageType.PositionUpdate, new PositionUpdateMessage { PosX = 151, PosY = 251, Flags = 1, ClanId = "" }.Serialize());
            Assert.True(game.RunUntil(() => MobileParty.MainParty.GetPosition2D.Equals(new Vec2(151, 251))));
            a.Send(MessageType.EnterSettlement, BitConverter.GetBytes(aurelia.Id.InternalValue));
            Assert.True(game.RunUntil(() => game.Printed("Game saved at Aurelia")));
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Saves", "CoopCampaign.sav")));
            Assert.True(PlayerRegistry.Instance.GetPlayer("client-a").IsInSettlement);

            // A trade command with an empty payload is only logged.
            a.Send(MessageType.TradeBuy, new byte[0]);
            Assert.True(game.RunUntil(() => game.Printed("Trade BUY command from client 2")));
            a.WaitFor(MessageType.FullSnapshot);
            // RequestSync must bring a full snapshot, the second one this client takes in this
            // test.
            a.Send(MessageType.RequestSync, new RequestSyncMessage { Reason = "test" }.Serialize());
            a.WaitFor(MessageType.FullSnapshot);
        }

        [Fact]
        public void LoopSendsDeltasPresenceAndHeartbeatsAndDropsSilentClients()
        {
            using var game = StartServer();
            using var silent = new ProtocolClient();
            // This client never answers heartbeats, so the server has to drop it later.
            silent.Handshake("client-silent");
            using var a = new ProtocolClient();
            a.Handshake("client-a");
            a.WaitFor(MessageType.FullSnapshot);

            // Changing the gold changes the state, so a delta should follow within 3 seconds.
            Hero.MainHero.ChangeHeroGold(1);
            a.WaitFor(MessageType.DeltaUpdate, 3);
            var presence = PlayerPresenceMessage.Deserialize(a.WaitFor(MessageType.PlayerPresence, 3));
            // Player 3 is client a itself, since the silent client took id 2.
            Assert.Contains(presence.Players, p => p.PlayerId == 3);

            using (var b = new ProtocolClient())
            {
                Assert.Equal(4, b.Handshake("client-b").PlayerId);
                Assert.Equal(4, PlayerJoinedMessage.Deserialize(a.WaitFor(MessageType.PlayerJoined)).PlayerId);
                uint bParty = PartyAssignmentMessage.Deserialize(b.WaitFor(MessageType.PartyAssignment)).PartyId;
                // Closing b's socket sends PlayerLeft to a. b's party stays active with its AI
                // locked, and the registry marks b as offline.
                b.Dispose();
                Assert.Equal(4, PlayerLeftMessage.Deserialize(a.WaitFor(MessageType.PlayerLeft)).PlayerId);
                Assert.True(AiLocked(Party(bParty)) && Party(bParty).IsActive);
                Assert.False(PlayerRegistry.Instance.GetPlayer("client-b").IsOnline);
                using var back = new ProtocolClient();
                back.Handshake("client-b");
                // When b reconnects with the same ClientId, it gets its old party back.
                Assert.Equal(bParty, PartyAssignmentMessage.Deserialize(back.WaitFor(MessageType.PartyAssignment)).PartyId);
            }

            // The server sends a heartbeat within 7 seconds, and a echoes the same payload back.
            var heartbeat = a.WaitFor(MessageType.Heartbeat, 7);
            a.Send(MessageType.Heartbeat, heartbeat);
            // No further heartbeat arrives in the next 1.5 seconds.
            Assert.Null(a.TryWaitFor(MessageType.Heartbeat, 1.5));
            // The silent client is dropped within 18 seconds, while a, which answered, stays
            // connected.
            Assert.True(game.RunUntil(() => silent.Closed, 18));
            Assert.True(game.Printed("Client 2 timed out"));
            Assert.False(a.Closed);
        }

        [Fact]
        public void DeltasCarryNewTargetPointsAndRemovedPartiesAndOlderOnesAreSkipped()
        {
            using var game = StartServer();
            using var a = new ProtocolClient();
            a.Handshake("client-a");
            // A standalone ClientStateSync is built from the first snapshot. Follow applies each
            // delta as it arrives while the game ticks, and keeps the most recently applied one in
            // last.
            var sync = new ClientStateSync();
            sync.ApplySnapshot(FullSnapshotMessage.Deserialize(a.WaitFor(MessageType.FullSnapshot)).StateData, 0);
            byte[] last = null;
            bool Follow(Func<bool> done) => game.RunUntil(() =>
            {
                // The loop stops as soon as done holds or no delta comes within 10 ms. last is
                // updated only after a delta has been applied.
                for (byte[] d; !done() && (d = a.TryWaitFor(MessageType.DeltaUpdate, 0.01)) != null; last = d)
                    sync.ApplyDelta(DeltaUpdateMessage.Deserialize(d).DeltaData, 0);
                return done();
            });

            var main = MobileParty.MainParty;
            main.SetMoveGoToPoint(new CampaignVec2(new Vec2(210, 300), true), MobileParty.NavigationType.Default);
            Assert.True(Follow(() => sync.GetParty(main.Id.InternalValue).TargetX == 210f));
            // Keeps a delta from before the second move, to be replayed later.
            var older = last;
            main.SetMoveGoToPoint(new CampaignVec2(new Vec2(220, 300), true), MobileParty.NavigationType.Default);
            Assert.True(Follow(() => sync.GetParty(main.Id.InternalValue).TargetX == 220f));
            // Replaying the older delta must not undo the newer target, so 220 stays.
            sync.ApplyDelta(DeltaUpdateMessage.Deserialize(older).DeltaData, 0);
            Assert.Equal(220f, sync.GetParty(main.Id.InternalValue).TargetX);

            var bandit = MobileParty.All.First(p => p.IsBandit);
            Assert.NotNull(sync.GetParty(bandit.Id.InternalValue));
            // Destroying the bandit party on the server must make a delta remove it from the
            // client state.
            DestroyPartyAction.Apply(null, bandit);
            Assert.True(Follow(() => sync.GetParty(bandit.Id.InternalValue) == null));
        }

        [Fact]
        public void QuitStopsTheLoopAndTheServerAndRemovesThePatches()
        {
            // No using statement here: Dispose is called explicitly so that the checks after
            // shutdown can run.
            var game = StartServer();
            var getDistance = typeof(DefaultMapDistanceModel).GetMethods().First(m => m.Name == "GetDistance");
            // While the server runs, GetDistance carries a Harmony prefix.
            Assert.NotEmpty(Harmony.GetPatchInfo(getDistance).Prefixes);
            game.Dispose();
            Assert.Null(ServerLoop.Instance);
            Assert.Null(NetworkServer.Instance);
            // After Dispose, the prefix is gone, whether the patch info is null or has no prefixes
            // left.
            Assert.True(Harmony.GetPatchInfo(getDistance) == null || Harmony.GetPatchInfo(getDistance).Prefixes.Count == 0);
            // The port is closed, so a connection attempt throws.
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", 7210));
        }
    }
}
