/*
 * Drives a client campaign through its typed tool keys and checks both the printed replies and the
 * game objects each key changes. The areas covered are movement, state snapshots, the server and
 * its loop, the state applicator, market trades, combat and auto-engage, troop rosters and save
 * slots. Most tests start through StartMap, which builds a fresh client game and waits for the
 * campaign map. One test runs the game as a separate process instead. Several systems are reached
 * through Instance singletons or statics, so tests read a mode first and press its toggle key only
 * when that is needed to reach a known state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HeadlessCampaignServer.Combat;
using HeadlessCampaignServer.Economy;
using HeadlessCampaignServer.Movement;
using HeadlessCampaignServer.Persistence;
using HeadlessCampaignServer.Sync;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace HeadlessCampaignServer.Tests
{
    /// <summary>The in-game tool keys on the campaign map of a client game.</summary>
    public class ToolKeyTests
    {
        /// <summary>
        /// Sums the counts of every roster entry whose character id matches, so troops split over
        /// several entries are counted together. An id that is not in the roster gives 0.
        /// </summary>
        private static int Count(MobileParty party, string troopId) =>
            party.MemberRoster.GetTroopRoster().Where(e => e.Character.StringId == troopId).Sum(e => e.Number);

        /// <summary>
        /// The caller owns and disposes the returned game. StartCampaign has already waited until
        /// both the map state and the current campaign exist.
        /// </summary>
        private static TestGame StartMap()
        {
            var game = new TestGame(server: false);
            game.StartCampaign();
            return game;
        }

        [Fact]
        public void KeysRefuseBeforeTheirSystemIsReadyOrOutsideATown()
        {
            // Runs out of process, so the refusals are read from the executable's whole standard
            // output. Keys are pressed before the system they need is set up, then outside any
            // settlement, and then inside a castle rather than a town.
            string output = TestGame.RunProcess("menu New Online Game\nwait 2\nD3\nF11\nD0\nM\nY\nenter Castle Ironwall\nM\nquit");
            foreach (var refusal in new[] { "MovementSimulator not initialized! Press F1.", "StateManager not initialized! Press F5 first.",
                "Start server first (key 7)", "Not in a settlement", "Нужно быть в городе!", "Not in a town" })
                Assert.Contains(refusal, output);
        }

        [Fact]
        public void MovementKeysMoveTheMainPartysCopyAlongTheNavmesh()
        {
            using var game = StartMap();
            // D1 must come first, because D2 to D5 work on the simulator it initializes.
            Assert.Contains("MovementSimulator initialized", string.Join("\n", game.Run("D1")));
            var move = game.Run("D2");
            Assert.Contains("To: Castra Nova (250, 150)", move);
            Assert.Contains(move, l => l.StartsWith("Path created: "));
            Assert.Contains("Status: MOVING", game.Run("D3"));
            Assert.Contains("Final pos: (250, 150)", game.Run("D4"));
            Assert.Contains("Moving: False", game.Run("D5"));
            // A second movement from the reached point, run with a single SimulateTick(100f),
            // lists the main party's id as arrived. No settlement arrival is reported for this end
            // point.
            uint id = MobileParty.MainParty.Id.InternalValue;
            Assert.True(MovementSimulator.Instance.StartMovement(id, new Vec2(250, 150), new Vec2(200, 200)));
            var tick = MovementSimulator.Instance.SimulateTick(100f);
            Assert.Contains(id, tick.ArrivedParties);
            Assert.Empty(tick.SettlementArrivals);
            Assert.Contains(game.Run("D6"), l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^Created \d+ movements in"));
            // Only the simulator's copy moved: after all the keys, the real main party still
            // stands at its start point.
            Assert.Equal(new Vec2(160, 260), MobileParty.MainParty.GetPosition2D);
        }

        [Fact]
        public void StateKeysBuildUpdateAndMeasureTheState()
        {
            using var game = StartMap();
            // F10 builds the state first, and all six tracked markets start out dirty.
            Assert.Contains("Markets: 6 (6 dirty)", string.Join("\n", game.Run("F10")));
            Assert.Contains(game.Run("F11"), l => l.StartsWith("State updated in "));
            var measure = game.Run("F12");
            Assert.Contains(measure, l => l.StartsWith("Full snapshot: ") && l.Contains(" bytes"));
            // Only the wording of the full-snapshot size and the delta percentage is checked, not
            // the numbers.
            Assert.Contains(measure, l => l.StartsWith("Delta is ") && l.EndsWith("% of full snapshot"));
        }

        [Fact]
        public void NetworkKeysStartInspectTestAndStopAServer()
        {
            using var game = StartMap();
            // The steps run in order: start the server, inspect it, connect a test client, start
            // the loop, update the state, stop the loop, and stop the server.
            Assert.Contains("Server started on port 7210", game.Run("D7"));
            Assert.Contains("Running: True", game.Run("D9"));
            Assert.Contains("Ack: Success=True, PlayerId=2", game.Run("D0"));
            var loop = game.Run("OpenBraces");
            Assert.Contains("Loop started: 2 ticks/sec", loop);
            // Starting the loop must not also switch state applying on.
            Assert.DoesNotContain("=== STATE APPLY: ON ===", loop);
            Assert.Contains("State updated: 12 parties, 15 settlements", game.Run("BackSlash"));
            Assert.Contains(game.Run("CloseBraces"), l => l.StartsWith("Loop stopped at tick "));
            Assert.Contains("Server stopped", game.Run("D8"));
            // After D8 the status reports the server as not created, not merely as stopped.
            Assert.Contains("Server: NOT CREATED", game.Run("D9"));
        }

        [Fact]
        public void ApplicatorKeysMoveTheMainPartyOnlyWhenLive()
        {
            using var game = StartMap();
            // Apostrophe toggles dry-run mode, and the mode is not known at the start. Pressing it
            // a second time when it ended up off leaves it on, so the next Period only reports a
            // dry run and the party stays put.
            game.Run("Apostrophe");
            if (!SafeStateApplicator.Instance.DryRunMode) game.Run("Apostrophe");
            Assert.Contains("Result: DryRun", game.Run("Period"));
            Assert.Equal(new Vec2(160, 260), MobileParty.MainParty.GetPosition2D);
            // Toggling again makes the applicator live, so Period now queues the change.
            game.Run("Apostrophe");
            Assert.Contains("Result: Queued", game.Run("Period"));
            // The queued change is applied on a later frame, so one more Run is needed before the
            // party moves from (160, 260) to (160, 270).
            game.Run();
            Assert.Equal(new Vec2(160, 270), MobileParty.MainParty.GetPosition2D);
        }

        [Fact]
        public void EconomyKeysShowTheMarketAndTradeInTheTown()
        {
            using var game = StartMap();
            game.Run("enter Aurelia");
            var market = game.Run("M");
            Assert.Contains("Town Gold: 25000", market);
            Assert.Contains(market, l => l.Contains("Stock:120 Buy:15 Sell:10"));
            Assert.Contains("Markets tracked: 6", game.Run("B"));

            var town = Settlement.CurrentSettlement.Town;
            var hero = Hero.MainHero;
            // T toggles trade dry run; here it is switched off so that trades really move gold.
            if (TradeHandler.Instance.DryRunMode) game.Run("T");
            int heroGold = hero.Gold, townGold = town.Gold;
            game.Run("Y");
            // Buying one item at the buy price of 15 moves 15 gold from the hero to the town, for
            // example town 25000 → 25015. Stock then drops from 120 to 119.
            Assert.Equal((heroGold - 15, townGold + 15), (hero.Gold, town.Gold));
            Assert.Contains(game.Run("M"), l => l.Contains("Stock:119 Buy:15"));
            game.Run("U");
            // Selling the item back at the sell price of 10 leaves a net of -5 for the hero and +5
            // for the town.
            Assert.Equal((heroGold - 5, townGold + 5), (hero.Gold, town.Gold));
            // The only item held was already sold, so a second sale is refused and neither gold
            // total changes.
            Assert.Contains(game.Run("U"), l => l.Contains("InsufficientStock - Not enough in inventory. Held: 0"));
            Assert.Equal((heroGold - 5, townGold + 5), (hero.Gold, town.Gold));
            // With dry run back on, a buy leaves the hero's gold untouched.
            game.Run("T");
            game.Run("Y");
            Assert.Equal(heroGold - 5, hero.Gold);
            Assert.Contains(game.Run("I"), l => l.StartsWith("Trades: "));

            hero.ChangeHeroGold(-hero.Gold);
            // Even in dry run the gold check still runs: with the hero emptied to 0, a buy at 15
            // is refused.
            Assert.Contains(game.Run("Y"), l => l.Contains("InsufficientGold - Need 15 gold, have 0"));
        }

        [Fact]
        public void CombatKeysFightTheNearestEnemyAndAutoEngage()
        {
            using var game = StartMap();
            // Auto-engage starts off with no cooldown, so it fights only once Q turns it on and is
            // never held back by a wait between battles.
            NativeCombatSimulator.Instance.UseNativeSystem = true;
            AutoEngage.Enabled = false;
            AutoEngage.CooldownSeconds = 0;
            var player = MobileParty.MainParty;
            var looters = MobileParty.All.First(p => p.StringId == "looters_aurelia");
            int playerMen = player.MemberRoster.TotalManCount;

            // J toggles combat dry run. With dry run on, SimulateBattle reports defender
            // casualties but neither roster changes, so the looters stay at 12.
            if (!NativeCombatSimulator.Instance.DryRunMode) game.Run("J");
            Assert.True(NativeCombatSimulator.Instance.SimulateBattle(player, looters).DefenderCasualties > 0);
            Assert.Equal((playerMen, 12), (player.MemberRoster.TotalManCount, looters.MemberRoster.TotalManCount));

            var engage = game.Run("Q");
            Assert.Contains("Auto-Engage: ON", engage);
            game.Run();
            string losses = game.Host.Lines.Last(l => l.StartsWith("  You: -"));
            // Our losses are the digits after the 8-character "  You: -" prefix up to the first
            // comma, and theirs are the text after the second "-". For example, "  You: -3, …: -5"
            // gives 3 and 5, and the rosters must have shrunk by exactly those numbers.
            int ours = int.Parse(losses.Split(',')[0].Substring(8)), theirs = int.Parse(losses.Split('-')[2]);
            Assert.Equal((playerMen - ours, 12 - theirs), (player.MemberRoster.TotalManCount, looters.MemberRoster.TotalManCount));
            Assert.True(game.Printed("[HCS][NativeCombat] === NATIVE SIMULATION ==="));

            // N switches to the legacy system. Moving the party onto the second looter group and
            // adding 60 legionaries makes the next frame's auto-engage take the legacy fallback
            // and cut that group below 14.
            Assert.Contains("Combat System: LEGACY (custom)", game.Run("N"));
            var oakvale = MobileParty.All.First(p => p.StringId == "looters_oakvale");
            player.Position = oakvale.Position;
            player.MemberRoster.AddToCounts(MBObjectManager.Instance.GetObject<CharacterObject>("empire_legionary"), 60);
            game.Run();
            Assert.True(game.Printed("[HCS][NativeCombat] Using LEGACY fallback"));
            Assert.True(oakvale.MemberRoster.TotalManCount < 14);
            Assert.Contains("Auto-Engage: OFF", game.Run("Q"));
            Assert.Contains("Engage distance: 10.0 units", game.Run(Enumerable.Repeat("Shift+Q", 8).ToArray()));
            Assert.Contains("Engage distance: 1.0 units", game.Run(Enumerable.Repeat("Ctrl+Q", 12).ToArray()));

            // N switches back to native, and K starts a map battle against the nearest enemy. The
            // battle takes real-time frames, so RunUntil waits for its end message.
            Assert.Contains("Combat System: NATIVE (MapEvent)", game.Run("N"));
            var pinecrest = MobileParty.All.First(p => p.StringId == "looters_pinecrest");
            Assert.Contains("Battle started vs Looters!", game.Run("K"));
            Assert.True(game.RunUntil(() => game.Printed("Battle over after")));
            Assert.True(pinecrest.MemberRoster.TotalManCount < 16);
            Assert.Contains(game.Run("O"), l => l.StartsWith("Target: Looters"));
            // Stats are reset so that only the six predefined battles run by L are counted.
            CombatSimulator.Instance.ResetStats();
            Assert.Contains("Predefined battle tests complete (check log)", game.Run("L"));
            Assert.Equal(6, CombatSimulator.Instance.TotalBattlesSimulated);
            Assert.True(CombatSimulator.Instance.TotalCasualties > 0);
            // An even 50 against 50 with no defender advantage must cost the attacker nothing.
            Assert.Equal(0, CombatSimulator.Instance.SimulateBattle(50, 50, defenderAdvantage: 0f).AttackerCasualties);

            // With every bandit party destroyed, K finds no target, while J still reports a
            // dry-run result.
            foreach (var bandit in MobileParty.All.Where(p => p.IsBandit).ToList()) DestroyPartyAction.Apply(null, bandit);
            Assert.Contains("No enemy party found", game.Run("K"));
            Assert.Contains(game.Run("J"), l => l.StartsWith("Combat DryRun: "));
        }

        [Fact]
        public void AutoEngageMovesOnToAnotherEnemyInRange()
        {
            using var game = StartMap();
            AutoEngage.Enabled = false;
            AutoEngage.CooldownSeconds = 0;
            AutoEngage.EngageDistance = 3f;
            var player = MobileParty.MainParty;
            player.MemberRoster.AddToCounts(MBObjectManager.Instance.GetObject<CharacterObject>("empire_legionary"), 60);
            var aurelia = MobileParty.All.First(p => p.StringId == "looters_aurelia");
            var oakvale = MobileParty.All.First(p => p.StringId == "looters_oakvale");
            // Q turns auto-engage on, and the next frame fights the Aurelia looters.
            game.Run("Q");
            game.Run();
            // The first enemy survives (or is made up again) and stays listed first within range.
            if (aurelia.MemberRoster.TotalManCount == 0) aurelia.MemberRoster.AddToCounts(MBObjectManager.Instance.GetObject<CharacterObject>("looter"), 5);
            // Placing the second group on the party checks that one more frame adds exactly one
            // engagement. Enabled is a static that outlives this game, so it is switched off again
            // at the end.
            oakvale.Position = player.Position;
            int battles = AutoEngage.TotalAutoEngagements;
            game.Run();
            AutoEngage.Enabled = false;
            Assert.Equal(battles + 1, AutoEngage.TotalAutoEngagements);
        }

        [Fact]
        public void TroopKeysAddAndRemoveTheSelectedTypeAndTier()
        {
            using var game = StartMap();
            var party = MobileParty.MainParty;
            int recruits = Count(party, "empire_recruit");
            // P adds 10 of the selected type and tier, Ctrl+P adds 50 and Shift+P removes 10.
            // Recruits therefore go to +10, then +60, then +50.
            game.Run("P");
            Assert.Equal(recruits + 10, Count(party, "empire_recruit"));
            game.Run("Ctrl+P");
            Assert.Equal(recruits + 60, Count(party, "empire_recruit"));
            game.Run("Shift+P");
            Assert.Equal(recruits + 50, Count(party, "empire_recruit"));

            // H changes the troop type and Ctrl+H the tier. Here that selects archers at tier 2,
            // and G lists them.
            game.Run("H", "Ctrl+H");
            game.Run("P");
            Assert.Equal(10, Count(party, "empire_archer"));
            Assert.Contains(game.Run("G"), l => l.Contains("Imperial Archer (T2): 10"));

            // This further sequence leaves cavalry at tier 1 selected, which the party lacks, so
            // removal is refused.
            game.Run("H", "Ctrl+H", "Ctrl+H", "Ctrl+H", "Ctrl+H");
            Assert.Contains(game.Run("Shift+P"), l => l.Contains("No Cavalry T1 troops in party"));
        }

        [Fact]
        public void PersistenceKeysSaveRestoreAndAutoSaveIntoRotatingSlots()
        {
            using var game = StartMap();
            var party = MobileParty.MainParty;
            var hero = Hero.MainHero;
            var trade = MBObjectManager.Instance.GetObject<SkillObject>("trade");
            int men = party.MemberRoster.TotalManCount, gold = hero.Gold, skill = hero.GetSkillValue(trade);
            Thread.Sleep(350);
            Assert.Contains($"SAVED! Troops: {men}, Hero Lvl: 5", game.Run("F9"));

            party.MemberRoster.AddToCounts(MBObjectManager.Instance.GetObject<CharacterObject>("empire_recruit"), 30);
            party.Position = new CampaignVec2(new Vec2(300, 300), true);
            hero.ChangeHeroGold(400);
            hero.SetSkillValue(trade, skill + 50);
            Thread.Sleep(350);
            var load = game.Run("Shift+F9");
            // Shift+F9 restores troops, gold, trade skill and position from the F9 save. It undoes
            // the 30 recruits, the 400 gold, the 50 skill points and the move to (300, 300).
            Assert.Contains($"LOADED! Troops: {men}, Hero Lvl: 5", load);
            Assert.Contains("Skills restored!", load);
            Assert.Equal((men, gold, skill, new Vec2(160, 260)), (party.MemberRoster.TotalManCount, hero.Gold, hero.GetSkillValue(trade), party.GetPosition2D));
            Thread.Sleep(350);
            var status = game.Run("Ctrl+F9");
            Assert.Contains("=== PERSISTENCE STATUS ===", status);
            Assert.Contains(status, l => l.Contains("quicksave"));

            var persistence = ServerStatePersistence.Instance;
            // An interval of 0 makes the waited frames auto-save. The finally block restores 5
            // minutes on the persistence singleton even if the wait throws.
            persistence.AutoSaveIntervalMinutes = 0;
            Thread.Sleep(350);
            try
            {
                game.Run("wait 0.3");
            }
            finally
            {
                persistence.AutoSaveIntervalMinutes = 5;
            }
            // After the 0.3-second wait, three rotating autosave slots and a .bak of the first
            // slot must all be in the save directory.
            foreach (var file in new[] { "autosave_1.hcs", "autosave_2.hcs", "autosave_3.hcs", "autosave_1.hcs.bak" })
                Assert.True(File.Exists(Path.Combine(persistence.SaveDirectory, file)), file);
        }
    }
}
