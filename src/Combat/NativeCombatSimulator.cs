using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using HeadlessCampaignServer.Persistence;
using HeadlessCampaignServer.Sync;

namespace HeadlessCampaignServer.Combat
{
    /// <summary>
    /// Combat simulator that uses the game's native combat system (MapEvent/FieldBattleEvent),
    /// with the legacy CombatSimulator as fallback.
    /// </summary>
    public class NativeCombatSimulator
    {
        private static NativeCombatSimulator _instance;
        /// <summary>
        /// Created lazily on first use with no locking, so it assumes access from the game thread
        /// only.
        /// </summary>
        public static NativeCombatSimulator Instance => _instance ?? (_instance = new NativeCombatSimulator());

        /// <summary>
        /// Whether to use native combat system (true) or legacy fallback (false).
        /// </summary>
        public bool UseNativeSystem { get; set; } = true;

        /// <summary>
        /// Whether to apply casualties (false = dry run for testing).
        /// </summary>
        public bool DryRunMode { get; set; } = true;

        /// <summary>
        /// Total battles simulated this session.
        /// </summary>
        public int TotalBattlesSimulated { get; private set; }

        /// <summary>
        /// Battles simulated using native system.
        /// </summary>
        public int NativeBattles { get; private set; }

        /// <summary>
        /// Battles simulated using legacy fallback.
        /// </summary>
        public int LegacyBattles { get; private set; }

        /// <summary>
        /// Simulate a battle between two mobile parties using the native combat system.
        /// </summary>
        public CombatResult SimulateBattle(MobileParty attacker, MobileParty defender)
        {
            if (attacker == null) throw new ArgumentNullException(nameof(attacker));
            if (defender == null) throw new ArgumentNullException(nameof(defender));

            // Counted before the native or legacy path runs, so a native failure that falls back
            // is counted once in the total, once in NativeBattles and once in LegacyBattles.
            TotalBattlesSimulated++;

            // Falls back to the legacy simulator when native mode is off, the campaign is not
            // ready, or the native run throws; a map event the failed run opened is closed first.
            if (UseNativeSystem && CanUseNativeSystem())
            {
                var eventBefore = attacker.MapEvent;
                try
                {
                    return SimulateBattleNative(attacker, defender);
                }
                catch (Exception ex)
                {
                    Debug.Print($"[HCS][NativeCombat] Native failed, falling back: {ex.Message}",
                        0, Debug.DebugColor.White, 17592186044416UL);
                    Debug.Print($"[HCS][NativeCombat] Stack: {ex.StackTrace}",
                        0, Debug.DebugColor.White, 17592186044416UL);
                    if (attacker.MapEvent != eventBefore)
                        attacker.MapEvent?.FinalizeEvent();
                }
            }

            return SimulateBattleLegacy(attacker, defender);
        }

        /// <summary>
        /// Check if native battle system is available.
        /// </summary>
        private bool CanUseNativeSystem()
        {
            // Each check names the first missing piece in the log, so the reason for a fallback
            // can be seen.
            if (Campaign.Current == null)
            {
                Debug.Print("[HCS][NativeCombat] Campaign.Current is null",
                    0, Debug.DebugColor.White, 17592186044416UL);
                return false;
            }

            if (Campaign.Current.MapEventManager == null)
            {
                Debug.Print("[HCS][NativeCombat] MapEventManager is null",
                    0, Debug.DebugColor.White, 17592186044416UL);
                return false;
            }

            if (Campaign.Current.Models?.CombatSimulationModel == null)
            {
                Debug.Print("[HCS][NativeCombat] CombatSimulationModel is null",
                    0, Debug.DebugColor.White, 17592186044416UL);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Simulate battle using native Bannerlord combat system.
        /// </summary>
        private CombatResult SimulateBattleNative(MobileParty attacker, MobileParty defender)
        {
            NativeBattles++;

            Debug.Print("[HCS][NativeCombat] === NATIVE SIMULATION ===",
                0, Debug.DebugColor.White, 17592186044416UL);
            Debug.Print($"[HCS][NativeCombat] {attacker.Name} ({attacker.MemberRoster.TotalManCount}) vs {defender.Name} ({defender.MemberRoster.TotalManCount})",
                0, Debug.DebugColor.White, 17592186044416UL);

            // Track initial strength
            int attackerInitialStrength = attacker.MemberRoster.TotalManCount;
            // Head counts are taken before the event is created, since they are needed for the
            // remaining-troop figures later.
            int defenderInitialStrength = defender.MemberRoster.TotalManCount;
            // In dry run both parties are taken as they are now and put back once the event is
            // closed, since the rounds and finalization change their rosters.
            var attackerBefore = DryRunMode ? PartySnapshot.FromParty(attacker) : null;
            var defenderBefore = DryRunMode ? PartySnapshot.FromParty(defender) : null;

            // Create battle using native FieldBattleEvent
            var mapEvent = FieldBattleEventComponent.CreateFieldBattleEvent(attacker.Party, defender.Party).MapEvent;

            Debug.Print($"[HCS][NativeCombat] MapEvent created: {mapEvent.Id}",
                0, Debug.DebugColor.White, 17592186044416UL);

            // Use native battle simulation (no UI, fast)
            mapEvent.SimulateBattleSetup(null);

            Debug.Print("[HCS][NativeCombat] Battle setup complete",
                0, Debug.DebugColor.White, 17592186044416UL);

            // Simulate rounds until battle is over
            int maxRounds = 500; // Safety limit
            // Caps the loop at 500 rounds so a battle that never produces a winner cannot hang the
            // caller; at the cap the outcome becomes a draw.
            int roundCount = 0;

            while (!mapEvent.HasWinner && roundCount < maxRounds)
            {
                var (attackerTicks, defenderTicks) = Campaign.Current.Models.CombatSimulationModel
                    .GetSimulationTicksForBattleRound(mapEvent);

                mapEvent.SimulateBattleRound(attackerTicks, defenderTicks);
                roundCount++;

                // Round progress is logged every 10 rounds and only in dry run, to keep the log
                // short during live runs.
                if (roundCount % 10 == 0 && DryRunMode)
                {
                    Debug.Print($"[HCS][NativeCombat] Round {roundCount}: ATK casualties {mapEvent.AttackerSide.TroopCasualties}, DEF casualties {mapEvent.DefenderSide.TroopCasualties}",
                        0, Debug.DebugColor.White, 17592186044416UL);
                }
            }

            Debug.Print($"[HCS][NativeCombat] Simulation complete in {roundCount} rounds. State: {mapEvent.BattleState}",
                0, Debug.DebugColor.White, 17592186044416UL);

            // Collect results BEFORE finalization
            int attackerCasualties = mapEvent.AttackerSide.TroopCasualties;
            // Read before FinalizeEvent, which may clear or change the sides' casualty data.
            int defenderCasualties = mapEvent.DefenderSide.TroopCasualties;

            // Create result
            var result = new CombatResult
            {
                AttackerPartyId = (uint)attacker.Party.Index,
                DefenderPartyId = (uint)defender.Party.Index,
                AttackerInitialStrength = attackerInitialStrength,
                DefenderInitialStrength = defenderInitialStrength,
                AttackerCasualties = attackerCasualties,
                AttackerKilled = (int)(attackerCasualties * 0.3f),
                AttackerWounded = attackerCasualties - (int)(attackerCasualties * 0.3f),
                DefenderCasualties = defenderCasualties,
                DefenderKilled = (int)(defenderCasualties * 0.3f),
                DefenderWounded = defenderCasualties - (int)(defenderCasualties * 0.3f),
                TotalRounds = roundCount,
                BattleDurationHours = roundCount * 0.1f
            };

            // Determine outcome from native simulation
            if (mapEvent.BattleState == BattleState.AttackerVictory)
            {
                result.Outcome = BattleOutcome.AttackerVictory;
                result.WinnerPartyId = result.AttackerPartyId;
                result.LoserPartyId = result.DefenderPartyId;
            }
            else if (mapEvent.BattleState == BattleState.DefenderVictory)
            {
                result.Outcome = BattleOutcome.DefenderVictory;
                result.WinnerPartyId = result.DefenderPartyId;
                result.LoserPartyId = result.AttackerPartyId;
            }
            else
            {
                // Neither winner nor loser id is set for a draw, so they keep their defaults.
                result.Outcome = BattleOutcome.Draw;
            }

            // Calculate remaining troops
            result.AttackerRemaining = Math.Max(0, attackerInitialStrength - result.AttackerCasualties);
            // Clamped at zero in case the reported casualties exceed the starting head count.
            result.DefenderRemaining = Math.Max(0, defenderInitialStrength - result.DefenderCasualties);

            // Finalize event (after collecting results)
            try
            {
                // Finalization lets the game close the event and apply its own consequences (undone
                // below in dry run); a failure here is logged and the collected result is still
                // returned.
                mapEvent.FinalizeEvent();
                Debug.Print("[HCS][NativeCombat] MapEvent finalized",
                    0, Debug.DebugColor.White, 17592186044416UL);
            }
            catch (Exception ex)
            {
                Debug.Print($"[HCS][NativeCombat] Warning: FinalizeEvent failed: {ex.Message}",
                    0, Debug.DebugColor.White, 17592186044416UL);
                // Continue anyway - results are collected
            }
            attackerBefore?.ApplyToParty(attacker);
            defenderBefore?.ApplyToParty(defender);

            Debug.Print($"[HCS][NativeCombat] Result: {result}",
                0, Debug.DebugColor.White, 17592186044416UL);

            return result;
        }

        /// <summary>
        /// Fallback to legacy CombatSimulator for battle resolution.
        /// This is used when native system is unavailable or fails.
        /// </summary>
        private CombatResult SimulateBattleLegacy(MobileParty attacker, MobileParty defender)
        {
            LegacyBattles++;

            Debug.Print("[HCS][NativeCombat] Using LEGACY fallback",
                0, Debug.DebugColor.White, 17592186044416UL);

            // Create PartyState objects for legacy simulator
            var attackerState = new PartyState
            {
                Id = (uint)attacker.Party.Index,
                TroopCount = attacker.MemberRoster.TotalManCount,
                Morale = attacker.Morale
            };

            var defenderState = new PartyState
            {
                Id = (uint)defender.Party.Index,
                TroopCount = defender.MemberRoster.TotalManCount,
                Morale = defender.Morale
            };

            // The legacy simulator has its own dry run flag; it is set from this one for the call
            // and restored afterwards, but it is not restored if the call throws.
            bool originalDryRun = CombatSimulator.Instance.DryRunMode;
            CombatSimulator.Instance.DryRunMode = DryRunMode;

            var result = CombatSimulator.Instance.SimulateBattle(attackerState, defenderState);

            CombatSimulator.Instance.DryRunMode = originalDryRun;

            return result;
        }

        /// <summary>
        /// Get statistics string.
        /// </summary>
        public string GetStatsString()
        {
            string mode = UseNativeSystem ? "NATIVE" : "LEGACY";
            string dryRun = DryRunMode ? "ON" : "OFF";
            return $"Total: {TotalBattlesSimulated}, Native: {NativeBattles}, Legacy: {LegacyBattles}, Mode: {mode}, DryRun: {dryRun}";
        }

        /// <summary>
        /// Reset statistics.
        /// </summary>
        public void ResetStats()
        {
            // Resets only the counters; the mode and dry run flags are left unchanged.
            TotalBattlesSimulated = 0;
            NativeBattles = 0;
            LegacyBattles = 0;
        }
        /// <summary>
        /// Start a real battle with the native battle simulation screen.
        /// </summary>
        public bool StartBattleWithUI(MobileParty attacker, MobileParty defender)
        {
            if (attacker == null) throw new ArgumentNullException(nameof(attacker));
            if (defender == null) throw new ArgumentNullException(nameof(defender));

            try
            {
                Debug.Print("[HCS][NativeCombat] === STARTING BATTLE WITH UI ===",
                    0, Debug.DebugColor.White, 17592186044416UL);
                Debug.Print($"[HCS][NativeCombat] {attacker.Name} ({attacker.MemberRoster.TotalManCount}) vs {defender.Name} ({defender.MemberRoster.TotalManCount})",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // Check if we're on map state
                var gameState = Game.Current?.GameStateManager?.ActiveState;
                // The simulation screen can only be opened from the campaign map state, so any
                // other active state stops here.
                var mapState = gameState as TaleWorlds.CampaignSystem.GameState.MapState;
                if (mapState == null)
                {
                    Debug.Print($"[HCS][NativeCombat] ERROR: Not on map state, current: {gameState?.GetType().Name}",
                        0, Debug.DebugColor.White, 17592186044416UL);
                    return false;
                }

                // Finish any existing encounter first
                if (PlayerEncounter.Current != null)
                {
                    Debug.Print("[HCS][NativeCombat] Finishing existing encounter...",
                        0, Debug.DebugColor.White, 17592186044416UL);
                    // Only one player encounter can exist, so a leftover one is closed before a
                    // new one is started.
                    PlayerEncounter.Finish(false);
                }

                // Start player encounter (creates encounter context)
                PlayerEncounter.Start();
                Debug.Print("[HCS][NativeCombat] PlayerEncounter started",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // Setup the encounter fields - attacker is MainParty, defender is the enemy
                PlayerEncounter.Current.SetupFields(attacker.Party, defender.Party);
                Debug.Print($"[HCS][NativeCombat] Fields setup: Attacker={attacker.Name}, Defender={defender.Name}",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // Create the battle - this returns the MapEvent
                var mapEvent = PlayerEncounter.StartBattle();
                if (mapEvent == null)
                {
                    Debug.Print("[HCS][NativeCombat] ERROR: StartBattle returned null MapEvent",
                        0, Debug.DebugColor.White, 17592186044416UL);
                    PlayerEncounter.Finish(false);
                    return false;
                }

                Debug.Print($"[HCS][NativeCombat] MapEvent created: {mapEvent.Id}, State: {mapEvent.BattleState}",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // Initialize simulation with null rosters (use parties' native rosters)
                PlayerEncounter.InitSimulation(null, null);

                // Verify simulation was created
                if (PlayerEncounter.Current?.BattleSimulation == null)
                {
                    Debug.Print("[HCS][NativeCombat] ERROR: BattleSimulation not created",
                        0, Debug.DebugColor.White, 17592186044416UL);
                    PlayerEncounter.Finish(false);
                    return false;
                }

                Debug.Print("[HCS][NativeCombat] BattleSimulation created",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // Change to battle simulation state - this shows the UI
                mapState.StartBattleSimulation();

                Debug.Print("[HCS][NativeCombat] UI started successfully!",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // Counted only when the screen actually opened, so failed starts do not appear in
                // the stats.
                NativeBattles++;
                TotalBattlesSimulated++;

                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[HCS][NativeCombat] ERROR starting UI battle: {ex.Message}",
                    0, Debug.DebugColor.White, 17592186044416UL);
                Debug.Print($"[HCS][NativeCombat] Stack: {ex.StackTrace}",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // Try to clean up
                try
                {
                    // Cleanup is best effort: the encounter may be partly set up, and any error
                    // while finishing it is swallowed so the original failure is what gets
                    // reported.
                    if (PlayerEncounter.Current != null)
                    {
                        PlayerEncounter.Finish(false);
                    }
                }
                catch { }

                return false;
            }
        }

        /// <summary>
        /// Check if battle simulation is currently active.
        /// </summary>
        public bool IsUISimulationActive
        {
            get
            {
                var mapState = Game.Current?.GameStateManager?.ActiveState as TaleWorlds.CampaignSystem.GameState.MapState;
                // False whenever there is no game, no state manager, or the active state is not
                // the map.
                return mapState?.IsSimulationActive ?? false;
            }
        }
    }
}
