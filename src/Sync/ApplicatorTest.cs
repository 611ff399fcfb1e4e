/*
 * Test commands that drive the main-thread dispatcher and the state applicator from inside the
 * game. ToggleDryRun and both apply tests first call EnsureInitialized, which creates both
 * singletons on first use. The apply tests ask the applicator to set the main party's position or
 * the main hero's gold and report the ApplyResult it returns. Update drains the dispatcher's queue
 * through ProcessQueue.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Test commands for StateApplicator.
    /// </summary>
    public static class ApplicatorTest
    {
        /// <summary>
        /// Set only after both singletons exist, so a failed Initialize leaves it false and the
        /// next command tries again.
        /// </summary>
        private static bool _initialized;
        
        public static void Initialize()
        {
            ShowMessage("=== INITIALIZING STATE APPLICATOR ===", Colors.Magenta);
            
            // Repeated calls only report status; existing instances are not replaced.
            if (_initialized)
            {
                ShowMessage("Already initialized", Colors.Yellow);
                ShowStatus();
                return;
            }
            
            try
            {
                // Initialize dispatcher
                if (MainThreadDispatcher.Instance == null)
                {
                    // The new object is not stored here; all later code in this class reaches it
                    // through Instance.
                    new MainThreadDispatcher();
                }
                
                // Initialize applicator
                if (SafeStateApplicator.Instance == null)
                {
                    // Checked separately from the dispatcher, so an applicator is still created
                    // when a dispatcher already existed.
                    new SafeStateApplicator();
                }
                
                _initialized = true;
                ShowMessage("State Applicator ready", Colors.Green);
                ShowMessage("DryRun: ON (safe mode)", Colors.Yellow);
                ShowMessage("Press ' to toggle DryRun, ; to test", Colors.Yellow);
            }
            catch (Exception ex)
            {
                ShowMessage($"Init error: {ex.Message}", Colors.Red);
            }
        }
        
        public static void ToggleDryRun()
        {
            EnsureInitialized();
            SafeStateApplicator.Instance.ToggleDryRun();
            
            // The mode is read after toggling, so the message reports the new state.
            if (SafeStateApplicator.Instance.DryRunMode)
            {
                ShowMessage("DryRun: ON - только логирование", Colors.Yellow);
            }
            else
            {
                ShowMessage("DryRun: OFF - РЕАЛЬНОЕ ПРИМЕНЕНИЕ!", Colors.Red);
                ShowMessage("Изменения будут применяться к игре!", Colors.Red);
            }
        }
        
        public static void TestApplyPosition()
        {
            EnsureInitialized();
            
            ShowMessage("=== TEST APPLY POSITION ===", Colors.Magenta);
            
            var party = MobileParty.MainParty;
            if (party == null)
            {
                ShowMessage("No main party!", Colors.Red);
                return;
            }
            
            // Example: from (100.0, 50.0) the target is (100.0, 60.0); only Y changes.
            var currentPos = party.GetPosition2D;
            ShowMessage($"Current: ({currentPos.x:F1}, {currentPos.y:F1})", Colors.White);
            
            // Move 10 units north
            var targetPos = new Vec2(currentPos.x, currentPos.y + 10);
            ShowMessage($"Target: ({targetPos.x:F1}, {targetPos.y:F1})", Colors.White);
            
            var id = party.Id.InternalValue;
            // The applicator receives an absolute position keyed by the party's internal id value,
            // not an offset.
            var result = SafeStateApplicator.Instance.ApplyPartyPosition(id, targetPos.x, targetPos.y);
            
            // Only Queued is shown in green; DryRun and any other result print in yellow.
            ShowMessage($"Result: {result}", result == ApplyResult.Queued ? Colors.Green : Colors.Yellow);
            
            if (result == ApplyResult.DryRun)
            {
                ShowMessage("(DryRun - позиция НЕ изменена)", Colors.Yellow);
            }
            else if (result == ApplyResult.Queued)
            {
                ShowMessage("Queued for main thread...", Colors.Green);
            }
        }
        
        public static void TestApplyGold()
        {
            EnsureInitialized();
            
            ShowMessage("=== TEST APPLY GOLD ===", Colors.Magenta);
            
            var hero = Hero.MainHero;
            if (hero == null)
            {
                ShowMessage("No main hero!", Colors.Red);
                return;
            }
            
            var currentGold = hero.Gold;
            // An absolute target is sent, not the +1000 delta, so 250 gold becomes a request for
            // 1250.
            var targetGold = currentGold + 1000;
            
            ShowMessage($"Current gold: {currentGold}", Colors.White);
            ShowMessage($"Target gold: {targetGold}", Colors.White);
            
            var id = hero.Id.InternalValue;
            var result = SafeStateApplicator.Instance.ApplyHeroGold(id, targetGold);
            
            ShowMessage($"Result: {result}", result == ApplyResult.Queued ? Colors.Green : Colors.Yellow);
        }
        
        public static void ShowStatus()
        {
            ShowMessage("=== APPLICATOR STATUS ===", Colors.Magenta);
            
            if (!_initialized)
            {
                ShowMessage("Not initialized - press ' or ; to init", Colors.Yellow);
                return;
            }
            
            var applicator = SafeStateApplicator.Instance;
            var dispatcher = MainThreadDispatcher.Instance;
            
            ShowMessage($"DryRun: {applicator.DryRunMode}", applicator.DryRunMode ? Colors.Yellow : Colors.Red);
            ShowMessage($"Applicator: {applicator.GetStats()}", Colors.White);
            // The dispatcher may be absent, in which case N/A is shown.
            ShowMessage($"Dispatcher: {dispatcher?.GetStats() ?? "N/A"}", Colors.White);
        }
        
        public static void Update()
        {
            // Called from main thread to process queue
            MainThreadDispatcher.Instance?.ProcessQueue(5);
        }
        
        /// <summary>
        /// Runs Initialize lazily, so the test commands work without a separate init step.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (!_initialized)
            {
                Initialize();
            }
        }
        
        private static void ShowMessage(string message, Color color)
        {
            // Messages go only to the in-game log; unlike the pathfinding tests, there is no debug
            // print.
            InformationManager.DisplayMessage(new InformationMessage(message, color));
        }
    }
}
