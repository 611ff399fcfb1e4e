/*
 * Debug commands that drive the shared StateManager singleton against the live campaign and report
 * the results both on screen and in the debug log. Initialize must run first: it resets and fills
 * the mirror and sets the flag that every other command checks through EnsureInitialized. A
 * typical cycle is SimulateTick to clear dirty flags, Update after the game has advanced, then
 * TestSerialization to compare delta and full sizes. The rest read the mirror and print its state.
 */
using System;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Test commands for StateManager and State classes.
    /// </summary>
    public static class StateSyncTest
    {
        /// <summary>
        /// Set only by Initialize; there is no command that resets it.
        /// </summary>
        private static bool _initialized = false;

        public static void Initialize()
        {
            if (Campaign.Current == null)
            {
                ShowMessage("ERROR: No active campaign!", Colors.Red);
                return;
            }

            ShowMessage("Initializing StateManager...", Colors.Yellow);
            
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Clearing before the first update makes every entity new, so the timing covers a full
            // rebuild of all four collections.
            StateManager.Instance.Clear();
            StateManager.Instance.UpdateFromGame();
            sw.Stop();
            
            _initialized = true;
            ShowMessage($"StateManager initialized in {sw.ElapsedMilliseconds}ms", Colors.Green);
            ShowMessage(StateManager.Instance.GetStatusString(), Colors.Cyan);
        }

        public static void Update()
        {
            // Unlike Initialize, this keeps the existing mirror, so only what changed since the
            // last clear shows as dirty.
            if (!EnsureInitialized()) return;
            
            var sw = System.Diagnostics.Stopwatch.StartNew();
            StateManager.Instance.UpdateFromGame();
            sw.Stop();
            
            ShowMessage($"State updated in {sw.ElapsedMilliseconds}ms", Colors.Green);
            ShowMessage(StateManager.Instance.GetStatusString(), Colors.Cyan);
        }

        public static void TestSerialization()
        {
            if (!EnsureInitialized()) return;
            
            ShowMessage("=== SERIALIZATION TEST ===", Colors.Magenta);
            
            // Full snapshot
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Serialising does not clear dirty flags, so repeating this test without SimulateTick
            // in between produces the same delta.
            var fullSnapshot = StateManager.Instance.SerializeFullSnapshot();
            sw.Stop();
            ShowMessage($"Full snapshot: {fullSnapshot.Length} bytes in {sw.ElapsedMilliseconds}ms", Colors.White);
            
            // Delta update
            sw.Restart();
            var deltaUpdate = StateManager.Instance.SerializeDeltaUpdate();
            sw.Stop();
            ShowMessage($"Delta update: {deltaUpdate.Length} bytes in {sw.ElapsedMilliseconds}ms", Colors.White);
            
            // The full snapshot always has at least its header bytes, so the divisor is never
            // zero. For a 500-byte delta against a 20000-byte snapshot, the ratio prints as 2.5%.
            float ratio = (float)deltaUpdate.Length / fullSnapshot.Length * 100;
            ShowMessage($"Delta is {ratio:F1}% of full snapshot", Colors.Cyan);
        }

        public static void ShowPlayerState()
        {
            if (!EnsureInitialized()) return;
            
            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                ShowMessage("No main party!", Colors.Red);
                return;
            }

            // The id is derived the same way StateManager derives party keys, so the lookup finds
            // the main party's entry.
            uint id = (uint)mainParty.Id.InternalValue;
            var state = StateManager.Instance.GetPartyState(id);
            
            // The entry is missing if the main party was inactive or pruned at the last update.
            if (state == null)
            {
                ShowMessage("Player party not in StateManager!", Colors.Red);
                return;
            }

            ShowMessage("=== PLAYER PARTY STATE ===", Colors.Magenta);
            ShowMessage($"ID: {state.Id}, Version: {state.Version}", Colors.White);
            ShowMessage($"Position: ({state.PosX:F1}, {state.PosY:F1})", Colors.White);
            ShowMessage($"Morale: {state.Morale:F0}, Food: {state.Food:F1}", Colors.White);
            ShowMessage($"Troops: {state.TroopCount}, Prisoners: {state.PrisonerCount}", Colors.White);
            ShowMessage($"Speed: {state.Speed:F2}, Active: {state.IsActive}", Colors.White);
            ShowMessage($"Dirty: {state.HasChanges}", state.HasChanges ? Colors.Yellow : Colors.Green);
        }

        public static void ShowNearbyParties()
        {
            if (!EnsureInitialized()) return;
            
            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                ShowMessage("No main party!", Colors.Red);
                return;
            }

            var position = mainParty.GetPosition2D;
            // A radius of 50 means a party 30 along x and 40 along y (distance exactly 50) is
            // included. The main party itself appears at distance 0 when it is tracked.
            var nearby = StateManager.Instance.GetPartiesNear(position, 50f);
            
            ShowMessage($"=== NEARBY PARTIES (50 units) ===", Colors.Magenta);
            int count = 0;
            foreach (var state in nearby)
            {
                // At most ten entries are listed; count stops at ten, so "Total nearby" reports
                // the number shown, not the full number in range.
                if (count >= 10)
                {
                    ShowMessage($"... and more", Colors.White);
                    break;
                }
                
                float dist = new Vec2(state.PosX - position.x, state.PosY - position.y).Length;
                ShowMessage($"ID:{state.Id} @ ({state.PosX:F0},{state.PosY:F0}) d={dist:F0} t={state.TroopCount}", Colors.White);
                count++;
            }
            ShowMessage($"Total nearby: {count}", Colors.Cyan);
        }

        public static void SimulateTick()
        {
            if (!EnsureInitialized()) return;
            
            // Starts a fresh delta window: entities only become dirty again, and pruned ids only
            // queue again, after later updates.
            StateManager.Instance.ClearAllDirtyFlags();
            ShowMessage("Cleared dirty flags. Press again after game updates to see delta.", Colors.Yellow);
        }

        public static void ShowSettlements()
        {
            if (!EnsureInitialized()) return;
            
            ShowMessage("=== SETTLEMENT SUMMARY ===", Colors.Magenta);
            
            int towns = 0, castles = 0, villages = 0, underSiege = 0;
            // These totals come from the live game rather than the mirror, so comparing them with
            // the tracked count shows whether the mirror has caught up.
            foreach (var settlement in Settlement.All)
            {
                // The else-if chain puts each settlement in at most one type bucket. The siege
                // count is tallied separately, so it can overlap any type.
                if (settlement.IsTown) towns++;
                else if (settlement.IsCastle) castles++;
                else if (settlement.IsVillage) villages++;
                
                if (settlement.IsUnderSiege) underSiege++;
            }
            
            ShowMessage($"Towns: {towns}, Castles: {castles}, Villages: {villages}", Colors.White);
            ShowMessage($"Under siege: {underSiege}", underSiege > 0 ? Colors.Red : Colors.Green);
            ShowMessage($"Tracked: {StateManager.Instance.SettlementCount}", Colors.Cyan);
        }

        private static bool EnsureInitialized()
        {
            if (!_initialized)
            {
                ShowMessage("StateManager not initialized! Press F5 first.", Colors.Red);
                return false;
            }
            return true;
        }

        private static void ShowMessage(string message, Color color)
        {
            // Each message goes both to the in-game message feed and to the debug log, so command
            // output is still kept when no screen is watched.
            InformationManager.DisplayMessage(new InformationMessage(message, color));
            Debug.Print($"[StateSyncTest] {message}", 0, Debug.DebugColor.White);
        }
    }
}
