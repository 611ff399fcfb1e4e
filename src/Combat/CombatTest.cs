/*
 * Debug commands that drive the NativeCombatSimulator singleton against the player's main party
 * and report to both the log and the on-screen message feed. Two switches flip the simulator's
 * shared DryRunMode and UseNativeSystem flags, which later SimulateBattle calls read. One battle
 * test opens the native battle-simulation screen against the nearest hostile party. Another
 * resolves the fight headlessly and, outside dry run, removes the reported losses from both
 * rosters. A separate scenario test feeds fixed numbers straight to the legacy CombatSimulator,
 * and ShowCombatStats reports the counters plus the last opponent picked.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Library;
using HeadlessCampaignServer.Sync;

namespace HeadlessCampaignServer.Combat
{
    /// <summary>
    /// Debug commands for testing combat system.
    /// </summary>
    public static class CombatTest
    {
        /// <summary>
        /// Last opponent chosen by either battle test. It stays null until one of them finds an
        /// enemy, and only ShowCombatStats reads it.
        /// </summary>
        private static TaleWorlds.CampaignSystem.Party.MobileParty _targetParty;

        /// <summary>
        /// Toggle between dry run mode (stats only) and actual casualty application.
        /// </summary>
        public static void ToggleDryRun()
        {
            // The flag lives on the singleton, so it affects every later SimulateBattle call. When
            // it is on, the native path restores both parties from snapshots and
            // TestBackgroundSimulation skips ApplyCasualties.
            NativeCombatSimulator.Instance.DryRunMode = !NativeCombatSimulator.Instance.DryRunMode;
            var mode = NativeCombatSimulator.Instance.DryRunMode ? "ON (safe)" : "OFF (LIVE!)";
            Debug.Print($"[HCS][Combat] DryRun mode: {mode}", 0, Debug.DebugColor.White, 17592186044416UL);
            InformationManager.DisplayMessage(new InformationMessage(
                $"Combat DryRun: {mode}",
                NativeCombatSimulator.Instance.DryRunMode ? Colors.Green : Colors.Red));
        }

        /// <summary>
        /// Toggle between native and legacy combat system.
        /// </summary>
        public static void ToggleNativeMode()
        {
            // Only SimulateBattle reads this flag, and it can still fall back to legacy when
            // CanUseNativeSystem fails. StartBattleWithUI ignores it.
            NativeCombatSimulator.Instance.UseNativeSystem = !NativeCombatSimulator.Instance.UseNativeSystem;
            var mode = NativeCombatSimulator.Instance.UseNativeSystem ? "NATIVE (MapEvent)" : "LEGACY (custom)";
            Debug.Print($"[HCS][Combat] Combat mode: {mode}", 0, Debug.DebugColor.White, 17592186044416UL);
            InformationManager.DisplayMessage(new InformationMessage(
                $"Combat System: {mode}",
                NativeCombatSimulator.Instance.UseNativeSystem ? Colors.Cyan : Colors.Yellow));
        }

        /// <summary>
        /// Start a battle with the nearest enemy using the native battle simulation UI.
        /// </summary>
        public static void TestCombatWithNearest()
        {
            try
            {
                var player = MobileParty.MainParty;
                if (player == null)
                {
                    Debug.Print("[HCS][Combat] Player party not found", 0, Debug.DebugColor.White, 17592186044416UL);
                    return;
                }

                // Check if battle simulation is already active
                if (NativeCombatSimulator.Instance.IsUISimulationActive)
                {
                    Debug.Print("[HCS][Combat] Battle simulation UI already active", 0, Debug.DebugColor.White, 17592186044416UL);
                    InformationManager.DisplayMessage(new InformationMessage(
                        "Battle simulation already in progress", Colors.Yellow));
                    return;
                }

                // Returns null when no active, non-empty, hostile party exists; the test then
                // stops with a message.
                var enemy = FindNearestEnemyParty(player);
                if (enemy == null)
                {
                    Debug.Print("[HCS][Combat] No enemy party found nearby", 0, Debug.DebugColor.White, 17592186044416UL);
                    InformationManager.DisplayMessage(new InformationMessage(
                        "No enemy party found", Colors.Yellow));
                    return;
                }

                // Stored before the start attempt, so the target is remembered even when the
                // screen fails to open.
                _targetParty = enemy;

                Debug.Print($"[HCS][Combat] Starting UI battle: {player.Name} ({player.MemberRoster.TotalManCount}) vs {enemy.Name} ({enemy.MemberRoster.TotalManCount})",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // Use native UI battle simulation
                var started = NativeCombatSimulator.Instance.StartBattleWithUI(player, enemy);

                // StartBattleWithUI catches its own errors, logs them and finishes any encounter
                // it opened, so false only means the screen did not open. On success the battle is
                // advanced by the player from the screen.
                if (started)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        $"Battle started vs {enemy.Name}!",
                        Colors.Green));
                    InformationManager.DisplayMessage(new InformationMessage(
                        "Use Play/FastForward/Skip buttons to simulate",
                        Colors.Cyan));
                }
                else
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        "Failed to start battle UI - check log",
                        Colors.Red));
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed command never throws back to whoever invoked
                // it.
                Debug.Print($"[HCS][Combat] Error: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL);
                Debug.Print($"[HCS][Combat] Stack: {ex.StackTrace}", 0, Debug.DebugColor.White, 17592186044416UL);
            }
        }

        /// <summary>
        /// Run combat without UI (background simulation).
        /// </summary>
        public static void TestBackgroundSimulation()
        {
            try
            {
                var player = MobileParty.MainParty;
                if (player == null)
                {
                    Debug.Print("[HCS][Combat] Player party not found", 0, Debug.DebugColor.White, 17592186044416UL);
                    return;
                }

                var enemy = FindNearestEnemyParty(player);
                if (enemy == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        "No enemy party found", Colors.Yellow));
                    return;
                }

                _targetParty = enemy;

                Debug.Print($"[HCS][Combat] Background sim: {player.Name} vs {enemy.Name}",
                    0, Debug.DebugColor.White, 17592186044416UL);

                // The player is passed as attacker, so AttackerCasualties are the player's losses
                // and DefenderCasualties the enemy's, matching the two ApplyCasualties calls. This
                // also bumps TotalBattlesSimulated and may take the legacy path.
                var result = NativeCombatSimulator.Instance.SimulateBattle(player, enemy);

                // In dry run both rosters keep their troops, and the native path restores its
                // snapshots, so the result is numbers only.
                if (!NativeCombatSimulator.Instance.DryRunMode)
                {
                    ApplyCasualties(player, result.AttackerCasualties);
                    ApplyCasualties(enemy, result.DefenderCasualties);
                }

                // Anything that is neither an attacker nor a defender win is shown as DRAW. For
                // example, the native path sets Draw when its 500-round cap ends the loop without
                // a winner.
                string outcome = result.AttackerWon ? "VICTORY" : (result.DefenderWon ? "DEFEAT" : "DRAW");
                string dryRun = NativeCombatSimulator.Instance.DryRunMode ? " (DRY RUN)" : "";
                string mode = NativeCombatSimulator.Instance.UseNativeSystem ? "NATIVE" : "LEGACY";

                InformationManager.DisplayMessage(new InformationMessage(
                    $"Combat vs {enemy.Name}: {outcome}{dryRun}",
                    result.AttackerWon ? Colors.Green : Colors.Red));
                // Losses are printed as negative figures next to the mode that was selected, which
                // may differ from the path actually taken after a fallback.
                InformationManager.DisplayMessage(new InformationMessage(
                    $"  Player: -{result.AttackerCasualties}, Enemy: -{result.DefenderCasualties} [{mode}]",
                    Colors.White));
            }
            catch (Exception ex)
            {
                Debug.Print($"[HCS][Combat] Error: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL);
            }
        }

        /// <summary>
        /// Run predefined battle test scenarios.
        /// </summary>
        public static void TestPredefinedBattles()
        {
            Debug.Print("[HCS][Combat] === Running predefined battle tests ===", 0, Debug.DebugColor.White, 17592186044416UL);

            // Each tuple holds name, attacker strength, defender strength, attacker morale and
            // defender morale. Every row but the morale one keeps both morales at 50.
            var scenarios = new[]
            {
                ("Even battle 50v50", 50, 50, 50f, 50f),
                ("Outnumbered 20v50", 20, 50, 50f, 50f),
                ("Superior force 100v30", 100, 30, 50f, 50f),
                ("High morale vs Low", 50, 50, 80f, 20f),
                ("Small skirmish 10v10", 10, 10, 50f, 50f),
                ("Large battle 200v200", 200, 200, 50f, 50f)
            };

            foreach (var (name, atkStr, defStr, atkMorale, defMorale) in scenarios)
            {
                // Plain numbers go straight to the legacy CombatSimulator, so no party is touched,
                // UseNativeSystem is ignored, and NativeCombatSimulator's counters do not change.
                var result = CombatSimulator.Instance.SimulateBattle(atkStr, defStr, atkMorale, defMorale);
                Debug.Print($"[HCS][Combat] {name}: {result}", 0, Debug.DebugColor.White, 17592186044416UL);
            }

            InformationManager.DisplayMessage(new InformationMessage(
                "Predefined battle tests complete (check log)", Colors.Cyan));
        }

        /// <summary>
        /// Find the nearest enemy mobile party.
        /// </summary>
        private static TaleWorlds.CampaignSystem.Party.MobileParty FindNearestEnemyParty(TaleWorlds.CampaignSystem.Party.MobileParty player)
        {
            TaleWorlds.CampaignSystem.Party.MobileParty nearestEnemy = null;
            float nearestDistance = float.MaxValue;

            // Linear scan over every mobile party, keeping the closest hostile one. Because the
            // comparison below is strict, a tie keeps the party found first.
            foreach (var party in TaleWorlds.CampaignSystem.Party.MobileParty.All)
            {
                if (party == player) continue;
                // Inactive, disbanding and empty parties are never chosen.
                if (!party.IsActive || party.IsDisbanding) continue;
                if (party.MemberRoster.TotalManCount <= 0) continue;

                bool isEnemy = false;
                try
                {
                    if (party.MapFaction != null && player.MapFaction != null)
                    {
                        isEnemy = party.MapFaction.IsAtWarWith(player.MapFaction);
                    }
                    // Bandits count as enemies whatever the faction check gave.
                    if (party.IsBandit)
                    {
                        isEnemy = true;
                    }
                }
                catch
                {
                    // A party whose faction lookup throws is skipped instead of aborting the whole
                    // search.
                    continue;
                }

                if (isEnemy)
                {
                    // Distance is measured between the two parties' 2D map positions.
                    float distance = party.GetPosition2D.Distance(player.GetPosition2D);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestEnemy = party;
                    }
                }
            }

            if (nearestEnemy != null)
            {
                Debug.Print($"[HCS][Combat] Found nearest enemy: {nearestEnemy.Name} at distance {nearestDistance:F1}",
                    0, Debug.DebugColor.White, 17592186044416UL);
            }

            return nearestEnemy;
        }

        /// <summary>
        /// Apply casualties to a party.
        /// </summary>
        private static void ApplyCasualties(TaleWorlds.CampaignSystem.Party.MobileParty party, int casualties)
        {
            // Zero or negative counts return at once, so a battle without losses leaves the roster
            // untouched.
            if (party == null || casualties <= 0) return;

            var roster = party.MemberRoster;
            int remainingCasualties = casualties;

            // Losses are taken from the last roster entry backwards, emptying each stack before
            // the previous one. Example: 12 casualties over [lord, 10 archers, 5 infantry] remove
            // all 5 infantry, then 7 archers, and stop.
            for (int i = roster.Count - 1; i >= 0 && remainingCasualties > 0; i--)
            {
                // The element is read by index, and the count change goes through AddToCounts on
                // the roster itself.
                var element = roster.GetElementCopyAtIndex(i);
                // Heroes are never removed; casualties left over once only heroes remain are
                // dropped.
                if (element.Character.IsHero) continue;

                int toRemove = Math.Min(element.Number, remainingCasualties);
                if (toRemove > 0)
                {
                    roster.AddToCounts(element.Character, -toRemove);
                    remainingCasualties -= toRemove;
                    Debug.Print($"[HCS][Combat] Removed {toRemove} {element.Character.Name}",
                        0, Debug.DebugColor.White, 17592186044416UL);
                }
            }

            // This only logs, and it skips the main party. No party is removed here.
            if (roster.TotalManCount <= 0 && party != MobileParty.MainParty)
            {
                Debug.Print($"[HCS][Combat] {party.Name} wiped out!",
                    0, Debug.DebugColor.White, 17592186044416UL);
            }
        }

        /// <summary>
        /// Show combat statistics.
        /// </summary>
        public static void ShowCombatStats()
        {
            // GetStatsString reports counters for the whole session, including battles opened with
            // the UI.
            string stats = NativeCombatSimulator.Instance.GetStatsString();
            Debug.Print($"[HCS][Combat] Stats: {stats}", 0, Debug.DebugColor.White, 17592186044416UL);
            InformationManager.DisplayMessage(new InformationMessage(
                $"Combat: {stats}", Colors.Cyan));

            // The target line appears only while the remembered party is still active.
            if (_targetParty != null && _targetParty.IsActive)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    $"Target: {_targetParty.Name} ({_targetParty.MemberRoster.TotalManCount} troops)", Colors.Yellow));
            }
        }
    }
}
