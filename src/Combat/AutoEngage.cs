/*
 * Fights hostile parties that come close to the main party, without player input. Update is meant
 * to be called over and over and does nothing unless Toggle has set Enabled. Once enabled, it
 * waits out a cooldown, asks FindNearbyEnemy for a bandit or at-war party within range, and passes
 * it to EngageEnemy. EngageEnemy runs NativeCombatSimulator with DryRunMode forced off for that
 * one call, then removes the reported casualties from both rosters and shows the outcome. The scan
 * and the engage step share a static set of recently fought party indexes, and Update empties it
 * every 30 seconds so those parties can be fought again.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Combat
{
    public static class AutoEngage
    {
        /// <summary>
        /// Starts off, so Update stays inert until Toggle is called. EngageEnemy also switches it
        /// off when the player's party is nearly wiped.
        /// </summary>
        public static bool Enabled { get; set; } = false;
        /// <summary>
        /// Map distance within which a hostile party is engaged. AdjustDistance keeps it between 1
        /// and 10, but the setter itself does not clamp.
        /// </summary>
        public static float EngageDistance { get; set; } = 3.0f;
        public static float CooldownSeconds { get; set; } = 5.0f;

        /// <summary>
        /// MinValue lets the cooldown check in Update pass on the very first call.
        /// </summary>
        private static DateTime _lastEngageTime = DateTime.MinValue;
        /// <summary>
        /// Party indexes engaged since the last 30-second clear. Both the scan and Update check it,
        /// so the same party is not picked twice within one window.
        /// </summary>
        private static HashSet<uint> _recentlyFought = new HashSet<uint>();
        /// <summary>
        /// Starting at MinValue makes the first Update clear the set at once and open the first
        /// 30-second window.
        /// </summary>
        private static DateTime _recentlyFoughtClearTime = DateTime.MinValue;

        public static int TotalAutoEngagements { get; private set; } = 0;
        public static int TotalEnemiesDefeated { get; private set; } = 0;

        public static void Toggle()
        {
            Enabled = !Enabled;
            string state = Enabled ? "ON" : "OFF";
            Debug.Print("[HCS][AutoEngage] Auto-engage: " + state, 0, Debug.DebugColor.White);
            InformationManager.DisplayMessage(new InformationMessage("Auto-Engage: " + state,
                Enabled ? TaleWorlds.Library.Colors.Green : TaleWorlds.Library.Colors.Gray));
            if (Enabled)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    $"  Engage distance: {EngageDistance} units", TaleWorlds.Library.Colors.White));
            }
        }

        public static void Update()
        {
            if (!Enabled)
                return;

            var player = MobileParty.MainParty;
            if (player == null)
                return;

            // Clear recently fought periodically (every 30 seconds)
            if ((DateTime.Now - _recentlyFoughtClearTime).TotalSeconds > 30)
            {
                _recentlyFought.Clear();
                _recentlyFoughtClearTime = DateTime.Now;
            }

            // Only engage at most once per cooldown period
            if ((DateTime.Now - _lastEngageTime).TotalSeconds < CooldownSeconds)
                return;

            // Reached only when at least CooldownSeconds have passed since the last engagement,
            // e.g. 5 seconds or more with the default.
            var enemy = FindNearbyEnemy(player);
            if (enemy == null)
                return;

            // Don't re-engage an enemy fought since the last clear
            uint enemyId = (uint)enemy.Party.Index;
            if (_recentlyFought.Contains(enemyId))
                return;

            EngageEnemy(player, enemy);
        }

        /// <summary>
        /// Returns the first qualifying party in MobileParty.All order, not the nearest one. Empty,
        /// inactive and disbanding parties, and those fought since the last clear, are ignored.
        /// </summary>
        private static MobileParty FindNearbyEnemy(MobileParty player)
        {
            foreach (var party in MobileParty.All)
            {
                if (party == player) continue;
                if (!party.IsActive || party.IsDisbanding) continue;
                if (_recentlyFought.Contains((uint)party.Party.Index)) continue;
                if (party.MemberRoster.TotalManCount <= 0) continue;

                // Straight-line distance on the 2D map. With the default of 3, a bandit 2.5 away
                // qualifies and one 3.5 away does not.
                float dist = party.GetPosition2D.Distance(player.GetPosition2D);
                if (dist > EngageDistance) continue;

                bool isEnemy = false;
                try
                {
                    // Bandits count as hostile whatever their faction. Other parties count only if
                    // both sides have a faction and those factions are at war, so a party without
                    // a faction is never engaged.
                    if (party.IsBandit)
                    {
                        isEnemy = true;
                    }
                    else if (party.MapFaction != null && player.MapFaction != null)
                    {
                        isEnemy = party.MapFaction.IsAtWarWith(player.MapFaction);
                    }
                }
                catch
                {
                    // Skip parties with faction issues
                    continue;
                }

                if (isEnemy)
                {
                    return party;
                }
            }
            return null;
        }

        private static void EngageEnemy(MobileParty player, MobileParty enemy)
        {
            // The timestamp and index are recorded before the battle runs, so the cooldown and the
            // exclusion apply even if the battle changes nothing.
            _lastEngageTime = DateTime.Now;
            uint enemyId = (uint)enemy.Party.Index;
            _recentlyFought.Add(enemyId);

            Debug.Print($"[HCS][AutoEngage] Engaging {enemy.Name} ({enemy.MemberRoster.TotalManCount} troops)", 0, Debug.DebugColor.White);
            InformationManager.DisplayMessage(new InformationMessage(
                $">>> ENGAGING {enemy.Name}! <<<", TaleWorlds.Library.Colors.Red));

            // Run simulated combat
            bool wasDryRun = NativeCombatSimulator.Instance.DryRunMode;
            // The previous DryRunMode is saved here and put back right after the call, so the
            // setting chosen elsewhere survives an automatic engagement.
            NativeCombatSimulator.Instance.DryRunMode = false; // Auto mode actually applies casualties

            CombatResult result = NativeCombatSimulator.Instance.SimulateBattle(player, enemy);

            NativeCombatSimulator.Instance.DryRunMode = wasDryRun;

            // Apply casualties
            ApplyCasualties(player, result.AttackerCasualties);
            // The player is passed as attacker, so attacker casualties come off the player's
            // roster and defender casualties off the enemy's.
            ApplyCasualties(enemy, result.DefenderCasualties);

            TotalAutoEngagements++;
            // Counts a defeat only when the player won and the enemy roster is empty after
            // ApplyCasualties. That method never removes heroes, so a beaten party still holding a
            // hero is not counted.
            if (result.AttackerWon && enemy.MemberRoster.TotalManCount <= 0)
                TotalEnemiesDefeated++;

            // Any outcome other than AttackerVictory or DefenderVictory, such as a retreat or
            // Ongoing, is shown as DRAW, in red.
            string outcome = result.AttackerWon ? "VICTORY" : (result.DefenderWon ? "DEFEAT" : "DRAW");
            var color = result.AttackerWon ? TaleWorlds.Library.Colors.Green : TaleWorlds.Library.Colors.Red;
            InformationManager.DisplayMessage(new InformationMessage(
                $"{outcome} vs {enemy.Name}", color));
            InformationManager.DisplayMessage(new InformationMessage(
                $"  You: -{result.AttackerCasualties}, Enemy: -{result.DefenderCasualties}", TaleWorlds.Library.Colors.White));
            Debug.Print($"[HCS][AutoEngage] {outcome}: Player -{result.AttackerCasualties}, Enemy -{result.DefenderCasualties}", 0, Debug.DebugColor.White);

            // Auto-disable if player's party is nearly wiped
            if (player.MemberRoster.TotalManCount <= 1)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "WARNING: Party nearly wiped! Auto-engage disabled.", TaleWorlds.Library.Colors.Red));
                Enabled = false;
            }
        }

        /// <summary>
        /// Applies casualties by removing troops from the party roster.
        /// Removes non-hero troops, starting from the end of the roster.
        /// </summary>
        private static void ApplyCasualties(MobileParty party, int casualties)
        {
            if (party == null || casualties <= 0) return;

            // Get the roster
            var roster = party.MemberRoster;
            int remaining = casualties;

            // Remove troops starting from the end
            for (int i = roster.Count - 1; i >= 0 && remaining > 0; i--)
            {
                // Walking backwards from the last index means that if an emptied entry drops out
                // of the roster, the indexes still to visit do not shift.
                var element = roster.GetElementCopyAtIndex(i);
                // Hero entries are never reduced. If only heroes are left, the rest of the
                // casualties are dropped.
                if (element.Character.IsHero) continue;

                // Example: 5 casualties, with 3 recruits in the last entry and 10 infantry in the
                // one before. All 3 recruits go, then 2 infantry, leaving 8.
                int toRemove = Math.Min(element.Number, remaining);
                if (toRemove > 0)
                {
                    roster.AddToCounts(element.Character, -toRemove);
                    remaining -= toRemove;
                }
            }
        }

        public static void ShowStats()
        {
            Debug.Print($"[HCS][AutoEngage] Stats: Enabled={Enabled}, Engagements={TotalAutoEngagements}, Defeated={TotalEnemiesDefeated}", 0, Debug.DebugColor.White);
            InformationManager.DisplayMessage(new InformationMessage(
                $"AutoEngage: {(Enabled ? "ON" : "OFF")}, Battles: {TotalAutoEngagements}, Defeated: {TotalEnemiesDefeated}",
                TaleWorlds.Library.Colors.Cyan));
        }

        public static void AdjustDistance(float delta)
        {
            // Clamped to 1..10 units: at 9.5 a delta of +1 gives 10, and at 1.5 a delta of -1
            // gives 1.
            EngageDistance = Math.Max(1.0f, Math.Min(10.0f, EngageDistance + delta));
            InformationManager.DisplayMessage(new InformationMessage(
                $"Engage distance: {EngageDistance:F1} units", TaleWorlds.Library.Colors.Cyan));
        }
    }
}
