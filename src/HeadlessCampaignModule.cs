/*
 * A Bannerlord submodule that decides at load time whether the process is a dedicated headless
 * server or a client, applies the matching Harmony patches, and drives everything else from
 * OnApplicationTick. In server mode each tick first advances AutoCampaignStarter until it reports
 * started. Once the campaign map is the active state, the server starts state sync, the network
 * server, its loop, presence tracking and persistence once per game. In client mode that same
 * one-time step prints hotkey help and may auto-connect using ClientPatches settings. After that,
 * every map tick runs the client, applicator, auto-engage and persistence updates and polls a
 * fixed set of debug hotkeys, and unloading clears singletons and removes only the patches owned
 * by the Harmony id used at load.
 */
using System;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.InputSystem;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Main module for Headless Campaign Server.
    /// Auto-initializes on game start, manages Harmony patches for headless mode.
    /// </summary>
    public class HeadlessCampaignModule : MBSubModuleBase
    {
        /// <summary>
        /// Created with a mode-specific id in OnSubModuleLoad. UnpatchAll receives that same id at
        /// unload, so the two strings must stay in step.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Static and set once per load from CheckHeadlessMode. It selects server or client
        /// behaviour in load, tick and unload, and nothing else in this class changes it.
        /// </summary>
        private static bool _headlessModeEnabled = false;
        /// <summary>
        /// One-time guard for the first map tick of a game: help text, auto-connect and server
        /// start-up run only while it is false. OnGameStart sets it back to false, so a newly
        /// started or loaded game repeats that step.
        /// </summary>
        private static bool _showedHotkeyHelp = false;
        
        /// <summary>
        /// Check if headless mode is enabled via command line args
        /// </summary>
        public static bool IsHeadlessMode => _headlessModeEnabled;
        
        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            
            Debug.Print("[HeadlessCampaignServer] Module loading...", 0, Debug.DebugColor.White, 17592186044416UL);
            
            // Check for headless mode flag
            _headlessModeEnabled = CheckHeadlessMode();
            
            if (_headlessModeEnabled)
            {
                Debug.Print("[HeadlessCampaignServer] DEDICATED SERVER MODE ENABLED", 0, Debug.DebugColor.White, 17592186044416UL);
                // The reset happens during load, before OnApplicationTick can start calling
                // AutoCampaignStarter.Tick.
                AutoCampaignStarter.Reset();
                
                // Apply Harmony patches for headless mode
                _harmony = new Harmony("HeadlessCampaignServer");
                
                // Use attribute-based patches first
                try
                {
                    // PatchAll applies the attribute-marked patch classes in this assembly. A
                    // failure is only logged, so the manual patches below still get a chance to
                    // apply.
                    _harmony.PatchAll();
                    Debug.Print("[HeadlessCampaignServer] Attribute-based Harmony patches applied", 0, Debug.DebugColor.White, 17592186044416UL);
                }
                catch (Exception ex)
                {
                    Debug.Print($"[HeadlessCampaignServer] PatchAll warning: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL);
                    Debug.Print("[HeadlessCampaignServer] Continuing with manual patches...", 0, Debug.DebugColor.White, 17592186044416UL);
                }
                
                // Apply manual patches (fallback)
                try
                {
                    // Runs whether or not PatchAll succeeded, using the same Harmony instance and
                    // id.
                    HeadlessPatches.ApplyManualPatches(_harmony);
                    Debug.Print("[HeadlessCampaignServer] Manual Harmony patches applied", 0, Debug.DebugColor.White, 17592186044416UL);
                }
                catch (Exception ex)
                {
                    Debug.Print($"[HeadlessCampaignServer] ERROR in manual patches: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL);
                }
            }
            else
            {
                Debug.Print("[HeadlessCampaignServer] Running in CLIENT MODE - use hotkeys F5-F9", 0, Debug.DebugColor.White, 17592186044416UL);
                
                // Apply client-side patches
                try
                {
                    // The client uses a separate Harmony id, which is why unload picks the id by
                    // mode.
                    _harmony = new Harmony("HeadlessCampaignServer.Client");
                    ClientPatches.ApplyPatches(_harmony);
                    Debug.Print("[HeadlessCampaignServer] Client Harmony patches applied", 0, Debug.DebugColor.White, 17592186044416UL);
                }
                catch (Exception ex)
                {
                    Debug.Print($"[HeadlessCampaignServer] Client patches warning: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL);
                }
            }
        }
        
        /// <summary>
        /// Runs for every game start. The flag reset applies to any game type, while the behavior
        /// below is added only for campaigns.
        /// </summary>
        protected override void OnGameStart(Game game, IGameStarter gameStarter)
        {
            base.OnGameStart(game, gameStarter);
            
            _showedHotkeyHelp = false; // Reset for new game
            
            // Register settlement-state hooks
            if (gameStarter is CampaignGameStarter campaignGameStarter)
            {
                // Only campaign games get SettlementHooks; other game types pass through with just
                // the base call and the flag reset.
                campaignGameStarter.AddBehavior(new HeadlessCampaignServer.Coop.SettlementHooks());
                Debug.Print("[HeadlessCampaignServer] SettlementHooks behavior registered", 0, Debug.DebugColor.White, 17592186044416UL);
            }
        }
        
        protected override void OnApplicationTick(float dt)
        {
            base.OnApplicationTick(dt);
            
            // Drive the headless campaign-start orchestration FIRST, every tick,
            // independent of campaign state — it must run during the
            // session/loading window too, not just once a campaign is live.
            if (_headlessModeEnabled && !AutoCampaignStarter.HasStarted)
            {
                // Once HasStarted reports true, this call is skipped on every later tick.
                AutoCampaignStarter.Tick(dt);
            }
            
            // Only run on campaign map (not character creation, menus, etc.)
            if (Campaign.Current == null || MobileParty.MainParty == null) return;
            
            // Check if we're on the campaign map state (not char creation)
            try
            {
                // Any exception while reading the active state is treated like not being on the
                // map and ends this tick early.
                var state = GameStateManager.Current;
                // Only MapState passes, so character creation, menus and other states skip all
                // per-tick updates and hotkeys below.
                if (state == null || !(state.ActiveState is MapState)) return;
            }
            catch { return; }
            
            // Show hotkey help once on load
            if (!_showedHotkeyHelp)
            {
                // Set first, so the one-time block is never re-entered on later ticks even if a
                // step inside it fails.
                _showedHotkeyHelp = true;
                if (!_headlessModeEnabled)
                {
                    ShowMessage("=== HeadlessCampaignServer v1.0 - Online Mode ===", Colors.Cyan);
                    ShowMessage("Hotkeys: - Connect | = Disconnect | Backspace Status", Colors.Yellow);
                    
                    // Auto-connect
                    if (ClientPatches.AutoConnectPending)
                    {
                        // The pending flag is cleared before connecting, so a failed attempt is
                        // not retried automatically; the - hotkey below can retry with the same
                        // address.
                        ClientPatches.AutoConnectPending = false;
                        ShowMessage("Auto-connecting to server...", Colors.Green);
                        try { HeadlessCampaignServer.Network.Client.ClientTest.Connect(ClientPatches.ServerAddress); }
                        catch (Exception ex) { ShowMessage($"Auto-connect failed: {ex.Message}", Colors.Red); }
                    }
                }
                else
                {
                    Debug.Print("[HeadlessCampaignServer] Campaign map active — initializing server systems...", 0, Debug.DebugColor.White, 17592186044416UL);
                    // Each start-up step has its own try/catch, so a failure in one is logged and
                    // the later steps still run. The order is state sync, network server, server
                    // loop, then presence tracking.
                    try { HeadlessCampaignServer.Sync.StateSyncTest.Initialize(); Debug.Print("[HeadlessCampaignServer] StateManager initialized", 0, Debug.DebugColor.White, 17592186044416UL); }
                    catch (Exception ex) { Debug.Print($"[HeadlessCampaignServer] StateManager init failed: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL); }
                    try { HeadlessCampaignServer.Network.NetworkTest.StartServer(); Debug.Print("[HeadlessCampaignServer] NetworkServer started", 0, Debug.DebugColor.White, 17592186044416UL); }
                    catch (Exception ex) { Debug.Print($"[HeadlessCampaignServer] NetworkServer start failed: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL); }
                    try { HeadlessCampaignServer.Network.NetworkTest.StartLoop(); Debug.Print("[HeadlessCampaignServer] ServerLoop started", 0, Debug.DebugColor.White, 17592186044416UL); }
                    catch (Exception ex) { Debug.Print($"[HeadlessCampaignServer] ServerLoop start failed: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL); }
                    // Authoritative player presence (needs the server singleton, so wired here).
                    try
                    {
                        // The presence tracker needs the server singleton, so it is attempted only
                        // after StartServer. If Instance is null here, the tracker and CoopManager
                        // are skipped and not retried this game, because the one-time flag is
                        // already set.
                        var netSrv = HeadlessCampaignServer.Network.Server.NetworkServer.Instance;
                        if (netSrv != null && HeadlessCampaignServer.Coop.PlayerPresenceTracker.Instance == null)
                        {
                            new HeadlessCampaignServer.Coop.PlayerPresenceTracker(netSrv);
                            Debug.Print("[HeadlessCampaignServer] PlayerPresenceTracker initialized", 0, Debug.DebugColor.White, 17592186044416UL);
                            // CoopManager is initialized with the same server only in the branch
                            // that creates a tracker, so the two are set up together or not at
                            // all.
                            HeadlessCampaignServer.Coop.CoopManager.Instance.Initialize(netSrv);
                        }
                    }
                    catch (Exception ex) { Debug.Print($"[HeadlessCampaignServer] PlayerPresenceTracker init failed: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL); }
                }
                // Persistence is initialized in both modes, after the mode-specific start-up.
                try { HeadlessCampaignServer.Persistence.PersistenceTest.Initialize(); }
                catch (Exception ex) { Debug.Print($"[HeadlessCampaignServer] PersistenceTest init failed: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL); }
            }
            
            // Per-tick updates: client, applicator, auto-engage and persistence
            try
            {
                // The four updates share one try, so an exception in one skips the rest for this
                // tick only. They run in this fixed order on every map tick in both modes.
                HeadlessCampaignServer.Network.Client.ClientTest.Update();
                HeadlessCampaignServer.Sync.ApplicatorTest.Update();
                HeadlessCampaignServer.Combat.AutoEngage.Update();
                HeadlessCampaignServer.Persistence.PersistenceTest.OnTick();
            }
            catch (Exception ex) { Debug.Print($"[HeadlessCampaignServer] Tick error: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL); }
            
            // Hotkeys only work when game is focused
            // Press F5 to initialize headless
            if (Input.IsKeyPressed(InputKey.F5))
            {
                // Same call as headless.init, but the returned bool is ignored here.
                HeadlessPathfindingTest.Initialize();
            }
            
            // Press F6 to show player position
            if (Input.IsKeyPressed(InputKey.F6))
            {
                var pos = MobileParty.MainParty.GetPosition2D;
                // Same one-decimal format as headless.pos.
                ShowMessage($"Player: ({pos.x:F1}, {pos.y:F1})", Colors.Cyan);
            }
            
            // Press F7 to test path to point 50-150 units away in random direction
            if (Input.IsKeyPressed(InputKey.F7))
            {
                var playerPos = MobileParty.MainParty.GetPosition2D;
                var rnd = new Random();
                // Each axis offset has magnitude NextDouble()*100+50, so it falls in [50, 150),
                // with a coin-flip sign. For example, 0.3 gives 80 and Next(2)==1 makes it -80.
                // Because x and y are drawn separately, the straight-line distance to the target
                // lies between about 71 and 212 units.
                float dx = (float)(rnd.NextDouble() * 100 + 50) * (rnd.Next(2) == 0 ? 1 : -1);
                float dy = (float)(rnd.NextDouble() * 100 + 50) * (rnd.Next(2) == 0 ? 1 : -1);
                var target = new Vec2(playerPos.x + dx, playerPos.y + dy);
                ShowMessage($"Testing path to ({target.x:F0}, {target.y:F0})...", Colors.White);
                HeadlessPathfindingTest.CompareWithNative(playerPos, target);
            }
            
            // Press F8 to test path to nearest settlement
            if (Input.IsKeyPressed(InputKey.F8))
            {
                var playerPos = MobileParty.MainParty.GetPosition2D;
                Settlement nearest = null;
                float nearestDist = float.MaxValue;
                // Linear scan over every settlement, keeping the closest town or castle; all other
                // settlement kinds are skipped.
                foreach (var s in Settlement.All)
                {
                    if (s.IsTown || s.IsCastle)
                    {
                        float dist = playerPos.Distance(s.GetPosition2D);
                        // Settlements within 10 units are excluded, so standing at or next to a
                        // town picks another one; distances 4 and 37 choose the one at 37. The
                        // comparison is strict, so on a tie the first one found is kept.
                        if (dist > 10f && dist < nearestDist)
                        {
                            nearestDist = dist;
                            nearest = s;
                        }
                    }
                }
                // Null when no town or castle lies farther than 10 units.
                if (nearest != null)
                {
                    ShowMessage($"Testing path to {nearest.Name}...", Colors.White);
                    HeadlessPathfindingTest.CompareWithNative(playerPos, nearest.GetPosition2D);
                }
                else
                {
                    ShowMessage("No nearby settlement found!", Colors.Red);
                }
            }
            
            // Press F10 to initialize StateManager
            if (Input.IsKeyPressed(InputKey.F10))
            {
                // F10 to F12 call state sync directly, and in server mode this can repeat the
                // Initialize already run at start-up.
                HeadlessCampaignServer.Sync.StateSyncTest.Initialize();
            }
            
            // Press F11 to send test state snapshot
            if (Input.IsKeyPressed(InputKey.F11))
            {
                HeadlessCampaignServer.Sync.StateSyncTest.Update();
            }
            
            // Press F12 to test serialization
            if (Input.IsKeyPressed(InputKey.F12))
            {
                HeadlessCampaignServer.Sync.StateSyncTest.TestSerialization();
            }
            
            // Press 1 to initialize movement simulator
            if (Input.IsKeyPressed(InputKey.D1))
            {
                // Digits 1 to 6 drive MovementTest. Nothing here makes Initialize on key 1 run
                // before the others.
                HeadlessCampaignServer.Movement.MovementTest.Initialize();
            }
            
            // Press 2 to test move to settlement
            if (Input.IsKeyPressed(InputKey.D2))
            {
                HeadlessCampaignServer.Movement.MovementTest.TestMoveToSettlement();
            }
            
            // Press 3 to simulate ticks
            if (Input.IsKeyPressed(InputKey.D3))
            {
                // Ten simulated ticks of 0.5 each, 5.0 in total.
                HeadlessCampaignServer.Movement.MovementTest.SimulateTicks(10, 0.5f);
            }
            
            // Press 4 to run until arrival
            if (Input.IsKeyPressed(InputKey.D4))
            {
                HeadlessCampaignServer.Movement.MovementTest.RunUntilArrival();
            }
            
            // Press 5 to show movement status
            if (Input.IsKeyPressed(InputKey.D5))
            {
                HeadlessCampaignServer.Movement.MovementTest.ShowStatus();
            }
            
            // Press 6 to batch test multiple NPC parties
            if (Input.IsKeyPressed(InputKey.D6))
            {
                HeadlessCampaignServer.Movement.MovementTest.BatchTest();
            }
            
            // Press 7 to start network server
            if (Input.IsKeyPressed(InputKey.D7))
            {
                // Keys 7 and 8 start and stop the network server by hand, using the same
                // StartServer call the server-mode start-up makes.
                HeadlessCampaignServer.Network.NetworkTest.StartServer();
            }
            
            // Press 8 to stop network server
            if (Input.IsKeyPressed(InputKey.D8))
            {
                HeadlessCampaignServer.Network.NetworkTest.StopServer();
            }
            
            // Press 9 to show network status
            if (Input.IsKeyPressed(InputKey.D9))
            {
                HeadlessCampaignServer.Network.NetworkTest.ShowStatus();
            }
            
            // Press 0 to test local connection
            if (Input.IsKeyPressed(InputKey.D0))
            {
                HeadlessCampaignServer.Network.NetworkTest.TestLocalConnect();
            }
            
            // ============================================================
            // Multiplayer Key Bindings
            // ============================================================
            
            // - = Connect to dedicated server
            if (Input.IsKeyPressed(InputKey.Minus))
            {
                // Uses the same ServerAddress as the auto-connect step above.
                HeadlessCampaignServer.Network.Client.ClientTest.Connect(ClientPatches.ServerAddress);
            }
            
            // = = Disconnect from server
            if (Input.IsKeyPressed(InputKey.Equals))
            {
                HeadlessCampaignServer.Network.Client.ClientTest.Disconnect();
            }
            
            // Backspace = Show client status
            if (Input.IsKeyPressed(InputKey.BackSpace))
            {
                HeadlessCampaignServer.Network.Client.ClientTest.ShowStatus();
            }
            
            // [ = Start background loop
            if (Input.IsKeyPressed(InputKey.OpenBraces) && !(Input.IsKeyDown(InputKey.LeftShift) || Input.IsKeyDown(InputKey.RightShift)))
            {
                // Runs only without Shift. With Shift held, the same key reaches ToggleApply below
                // instead, so one press never triggers both.
                HeadlessCampaignServer.Network.NetworkTest.StartLoop();
            }
            
            // ] = Stop background loop
            if (Input.IsKeyPressed(InputKey.CloseBraces) && !(Input.IsKeyDown(InputKey.LeftShift) || Input.IsKeyDown(InputKey.RightShift)))
            {
                // Same Shift split as [: the plain key stops the loop, while Shift+] goes to
                // ForceApply below.
                HeadlessCampaignServer.Network.NetworkTest.StopLoop();
            }
            
            // \ = Force immediate update
            if (Input.IsKeyPressed(InputKey.BackSlash))
            {
                HeadlessCampaignServer.Network.NetworkTest.ForceUpdate();
            }
            
            // ' = Toggle applicator dry run
            if (Input.IsKeyPressed(InputKey.Apostrophe))
            {
                HeadlessCampaignServer.Sync.ApplicatorTest.ToggleDryRun();
            }
            
            // . = Test apply position
            if (Input.IsKeyPressed(InputKey.Period))
            {
                HeadlessCampaignServer.Sync.ApplicatorTest.TestApplyPosition();
            }
            
            // Shift+[ = Toggle ApplyToGame
            if (Input.IsKeyPressed(InputKey.OpenBraces) && (Input.IsKeyDown(InputKey.LeftShift) || Input.IsKeyDown(InputKey.RightShift)))
            {
                // Shift+[ and Shift+] are the shifted halves of the checks above, so each press
                // matches exactly one of each pair.
                HeadlessCampaignServer.Network.Client.ClientTest.ToggleApply();
            }
            
            // Shift+] = Force apply state
            if (Input.IsKeyPressed(InputKey.CloseBraces) && (Input.IsKeyDown(InputKey.LeftShift) || Input.IsKeyDown(InputKey.RightShift)))
            {
                HeadlessCampaignServer.Network.Client.ClientTest.ForceApply();
            }
            
            // M = Show current market (from last received server state)
            if (Input.IsKeyPressed(InputKey.M))
            {
                HeadlessCampaignServer.Economy.EconomyTest.ShowCurrentMarket();
            }
            
            // B = Test direct state manager market lookup
            if (Input.IsKeyPressed(InputKey.B))
            {
                HeadlessCampaignServer.Economy.EconomyTest.TestStateManagerMarkets();
            }
            
            // T = Toggle trade dry-run
            if (Input.IsKeyPressed(InputKey.T))
            {
                HeadlessCampaignServer.Economy.EconomyTest.ToggleTradeDryRun();
            }
            
            // Y = Test buy
            if (Input.IsKeyPressed(InputKey.Y))
            {
                HeadlessCampaignServer.Economy.EconomyTest.TestBuy();
            }
            
            // U = Test sell
            if (Input.IsKeyPressed(InputKey.U))
            {
                HeadlessCampaignServer.Economy.EconomyTest.TestSell();
            }
            
            // I = Show trade stats
            if (Input.IsKeyPressed(InputKey.I))
            {
                HeadlessCampaignServer.Economy.EconomyTest.ShowTradeStats();
            }
            
            // Combat hotkeys (J/K/L/O)
            if (Input.IsKeyPressed(InputKey.J))
            {
                HeadlessCampaignServer.Combat.CombatTest.ToggleDryRun();
            }
            if (Input.IsKeyPressed(InputKey.K))
            {
                HeadlessCampaignServer.Combat.CombatTest.TestCombatWithNearest();
            }
            if (Input.IsKeyPressed(InputKey.L))
            {
                HeadlessCampaignServer.Combat.CombatTest.TestPredefinedBattles();
            }
            if (Input.IsKeyPressed(InputKey.O))
            {
                HeadlessCampaignServer.Combat.CombatTest.ShowCombatStats();
            }
            
            // N = Native mode toggle
            if (Input.IsKeyPressed(InputKey.N))
            {
                // N toggles native mode in CombatTest, alongside the J, K, L and O keys above that
                // cover its dry run, tests and stats.
                HeadlessCampaignServer.Combat.CombatTest.ToggleNativeMode();
            }
            
            // P = Add troops (+10 default), Shift=-10, Ctrl=+50
            if (Input.IsKeyPressed(InputKey.P))
            {
                // Shift is checked before Ctrl, so Shift+Ctrl+P removes 10 rather than adding 50.
                if (Input.IsKeyDown(InputKey.LeftShift) || Input.IsKeyDown(InputKey.RightShift))
                    HeadlessCampaignServer.Combat.TroopManager.RemoveTroops(10);
                else if (Input.IsKeyDown(InputKey.LeftControl) || Input.IsKeyDown(InputKey.RightControl))
                    HeadlessCampaignServer.Combat.TroopManager.AddTroops(50);
                else
                    HeadlessCampaignServer.Combat.TroopManager.AddTroops(10);
            }
            
            // G = Show party composition
            if (Input.IsKeyPressed(InputKey.G))
            {
                HeadlessCampaignServer.Combat.TroopManager.ShowPartyComposition();
            }
            
            // H = Cycle troop type, Ctrl+H = Cycle tier
            if (Input.IsKeyPressed(InputKey.H))
            {
                // Ctrl+H cycles the tier and plain H the troop type; Shift has no effect on this
                // key.
                if (Input.IsKeyDown(InputKey.LeftControl) || Input.IsKeyDown(InputKey.RightControl))
                    HeadlessCampaignServer.Combat.TroopManager.CycleTier();
                else
                    HeadlessCampaignServer.Combat.TroopManager.CycleTroopType();
            }
            
            // Q = Toggle auto-engage, Shift/Ctrl = adjust engage distance
            if (Input.IsKeyPressed(InputKey.Q))
            {
                // Shift raises the engage distance by 1 and Ctrl lowers it by 1, and Shift wins
                // when both are held. Plain Q toggles auto-engage, whose Update runs on each map
                // tick above.
                if (Input.IsKeyDown(InputKey.LeftShift) || Input.IsKeyDown(InputKey.RightShift))
                    HeadlessCampaignServer.Combat.AutoEngage.AdjustDistance(1f);
                else if (Input.IsKeyDown(InputKey.LeftControl) || Input.IsKeyDown(InputKey.RightControl))
                    HeadlessCampaignServer.Combat.AutoEngage.AdjustDistance(-1f);
                else
                    HeadlessCampaignServer.Combat.AutoEngage.Toggle();
            }
        }
        
        protected override void OnSubModuleUnloaded()
        {
            base.OnSubModuleUnloaded();
            
            // Subsystem teardown runs before the patches are removed. StateManager and
            // MovementSimulator are cleared only if their singletons exist.
            HeadlessPathfindingTest.Unload();
            HeadlessCampaignServer.Sync.StateManager.Instance?.Clear();
            HeadlessCampaignServer.Movement.MovementSimulator.Instance?.Clear();
            HeadlessCampaignServer.Network.NetworkTest.Cleanup();
            HeadlessCampaignServer.Network.Client.ClientTest.Cleanup();
            
            if (_headlessModeEnabled)
            {
                // UnpatchAll with an id removes only patches owned by that id, matching the id
                // chosen in OnSubModuleLoad for the same mode.
                _harmony?.UnpatchAll("HeadlessCampaignServer");
            }
            else
            {
                _harmony?.UnpatchAll("HeadlessCampaignServer.Client");
            }
            
            Debug.Print("[HeadlessCampaignServer] Module unloaded", 0, Debug.DebugColor.White, 17592186044416UL);
        }
        
        private bool CheckHeadlessMode()
        {
            // Check command line args for -headless or --headless
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                // Three spellings are accepted, compared case-insensitively, so -HEADLESS also
                // matches, while a value like --headless=1 does not.
                if (arg.Equals("--headless", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-headless", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/headless", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            
            // Check environment variable
            var envHeadless = Environment.GetEnvironmentVariable("BANNERLORD_HEADLESS");
            // Reached only when no flag matched. The variable turns headless mode on only for
            // exactly "1" or for "true" in any case, so "yes" or "0" leave it off.
            if (!string.IsNullOrEmpty(envHeadless))
            {
                if (envHeadless.Equals("1") || envHeadless.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            
            return false;
        }
        
        private static void ShowMessage(string msg, Color color)
        {
            // Shared by the tick's help, auto-connect and hotkey messages; the colour is passed
            // straight to InformationMessage.
            InformationManager.DisplayMessage(new InformationMessage(msg, color));
        }
    }
}
