/*
 * Debug harness that drives the persistence code from the F9 key during a campaign. OnTick runs
 * after Initialize and sends F9 to QuickSave, Shift+F9 to QuickLoad and Ctrl+F9 to ShowStatus. It
 * then asks ServerStatePersistence to check its auto-save and shows a save-point notice once.
 * QuickSave captures party and hero snapshots, saves server state as "quicksave" and writes both
 * snapshot managers to .bin files. QuickLoad reads the same three back and applies the snapshots
 * to the main party and hero. The Simulate methods drive PlayerRegistry, using the main hero's
 * name as the player id.
 */
using System;
using System.IO;
using System.Linq;
using HeadlessCampaignServer.Sync;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Persistence
{
    /// <summary>
    /// Test harness for persistence
    /// Hotkeys: F9=Save, Shift+F9=Load, Ctrl+F9=Status
    /// </summary>
    public static class PersistenceTest
    {
        /// <summary>
        /// Set only after ServerStatePersistence has initialized. OnTick does nothing until then.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Starts at MinValue, so the first F9 press is never debounced.
        /// </summary>
        private static DateTime _lastKeyPress = DateTime.MinValue;
        /// <summary>
        /// Milliseconds after an F9 press during which OnTick returns early.
        /// </summary>
        private const double KEY_DEBOUNCE_MS = 300;
        
        /// <summary>
        /// Initialize all persistence systems
        /// </summary>
        public static void Initialize()
        {
            // Repeat calls return without initializing ServerStatePersistence again.
            if (_initialized) return;
            
            ServerStatePersistence.Instance.Initialize();
            
            Debug.Print("[PersistenceTest] Initialized");
            _initialized = true;
        }
        
        /// <summary>
        /// Called every tick for key detection
        /// </summary>
        public static void OnTick()
        {
            if (!_initialized) return;
            // Nothing runs outside a loaded campaign.
            if (Campaign.Current == null) return;
            
            // Debounce key presses
            if ((DateTime.Now - _lastKeyPress).TotalMilliseconds < KEY_DEBOUNCE_MS)
                return;
            
            // F9 key family
            if (Input.IsKeyPressed(InputKey.F9))
            {
                // The timestamp is set on any F9 press. For the next 300 ms OnTick returns at the
                // debounce check, which also skips CheckAutoSave and the notice for those ticks.
                _lastKeyPress = DateTime.Now;
                
                // Shift is checked before Ctrl, so Shift+Ctrl+F9 loads. With no modifier held, F9
                // saves.
                if (Input.IsKeyDown(InputKey.LeftShift) || Input.IsKeyDown(InputKey.RightShift))
                {
                    QuickLoad();
                }
                else if (Input.IsKeyDown(InputKey.LeftControl) || Input.IsKeyDown(InputKey.RightControl))
                {
                    ShowStatus();
                }
                else
                {
                    QuickSave();
                }
            }
            
            // Check auto-save
            ServerStatePersistence.Instance.CheckAutoSave();
            
            // Server notification about save points
            ShowSavePointNotificationOnce();
        }
        
        /// <summary>
        /// Show server-wide notification about save points (once per session)
        /// </summary>
        private static bool _showedSavePointMessage = false;
        /// <summary>
        /// Waits until both the main hero and the main party exist, then shows the two messages.
        /// The static flag keeps them from appearing again while the process runs.
        /// </summary>
        private static void ShowSavePointNotificationOnce()
        {
            if (_showedSavePointMessage) return;
            if (Hero.MainHero == null || MobileParty.MainParty == null) return;
            
            InformationManager.DisplayMessage(new InformationMessage(
                "Coop Mode: Your progress saves when entering towns/castles.",
                Colors.Cyan));
            InformationManager.DisplayMessage(new InformationMessage(
                "Disconnecting during battle will cost your unsaved progress!",
                Colors.Yellow));
            
            _showedSavePointMessage = true;
        }
        
        /// <summary>
        /// Register current player for session persistence testing
        /// </summary>
        public static void RegisterTestPlayer()
        {
            // Needs both the main hero and the main party. Otherwise it shows an error and
            // registers nothing.
            if (Hero.MainHero == null || MobileParty.MainParty == null)
            {
                ShowMessage("No player party to register", Colors.Red);
                return;
            }
            
            // The hero's display name serves as the player id. It is paired with the party's
            // InternalValue, the same id PartySnapshot is keyed on.
            string playerId = Hero.MainHero.Name.ToString();
            uint partyId = MobileParty.MainParty.Id.InternalValue;
            
            PlayerRegistry.Instance.RegisterPlayer(playerId, partyId);
            ShowMessage($"Registered: {playerId} → Party {partyId}", Colors.Green);
        }
        
        /// <summary>
        /// Quick save - full snapshot save
        /// </summary>
        public static void QuickSave()
        {
            Debug.Print("[PersistenceTest] Quick Save triggered");
            ShowMessage("Saving server state...", Colors.Yellow);
            
            // Capture snapshots first
            PartySnapshotManager.SavePlayerParty();
            // Capture happens before the files are written below, so the .bin files hold the
            // current state. Without it they would hold whatever the managers still held from
            // earlier.
            HeroSnapshotManager.SaveMainHero();
            
            // Update state manager
            StateManager.Instance.UpdateFromGame();
            
            // Register player if not already
            if (PlayerRegistry.Instance.TotalPlayers == 0)
            {
                // Runs only while the registry is empty, so the first quick save registers the
                // main hero and later ones do not.
                RegisterTestPlayer();
            }
            
            // Save metadata
            bool success = ServerStatePersistence.Instance.SaveServerState("quicksave");
            
            // Save snapshots; the save counts as failed when either file is not written
            success &= SavePartySnapshots();
            // The &= operator on bool does not short-circuit, so the hero file is still written
            // when the server state or the party file failed.
            success &= SaveHeroSnapshots();
            
            if (success)
            {
                // The troop count shown is the live roster's TotalManCount, not a value read from
                // the snapshot.
                ShowMessage($"SAVED! Troops: {MobileParty.MainParty?.MemberRoster?.TotalManCount ?? 0}, Hero Lvl: {Hero.MainHero?.Level ?? 0}", Colors.Green);
            }
            else
            {
                ShowMessage("Save FAILED! Check log.", Colors.Red);
            }
        }
        
        /// <summary>
        /// Quick load - full snapshot restore
        /// </summary>
        public static void QuickLoad()
        {
            Debug.Print("[PersistenceTest] Quick Load triggered");
            ShowMessage("Loading server state...", Colors.Yellow);
            
            // Load metadata
            bool success = ServerStatePersistence.Instance.LoadServerState("quicksave");
            
            // Load snapshots
            bool partyLoaded = LoadPartySnapshots();
            // Both files are read before any snapshot is applied. A missing file counts as loaded
            // and leaves that manager's in-memory snapshots unchanged, so a snapshot captured
            // earlier in this session can still be applied.
            bool heroLoaded = LoadHeroSnapshots();
            
            // Apply snapshots to game; a snapshot file that failed to load is not applied
            bool partyRestored = partyLoaded && PartySnapshotManager.LoadPlayerParty();
            bool heroRestored = heroLoaded && HeroSnapshotManager.LoadMainHero();
            
            // Full success needs both the server-state load and the party restore, and the hero
            // result only adds an extra message. A loaded server state with a failed party restore
            // gives the partial warning. A failed server-state load gives the failure message even
            // when the party was restored.
            if (success && partyRestored)
            {
                ShowMessage($"LOADED! Troops: {MobileParty.MainParty?.MemberRoster?.TotalManCount ?? 0}, Hero Lvl: {Hero.MainHero?.Level ?? 0}", Colors.Green);
                if (heroRestored)
                {
                    ShowMessage($"Skills restored!", Colors.Cyan);
                }
                
                // Show player sessions
                foreach (var session in PlayerRegistry.Instance.GetAllPlayers())
                {
                    // QuickLoad lists a session as HOLD whenever its IsOnline flag is false.
                    string status = session.IsOnline ? "ONLINE" : "HOLD";
                    ShowMessage($"  {session.PlayerId}: Party {session.PartyId} [{status}]", Colors.Cyan);
                }
            }
            else if (success)
            {
                ShowMessage($"State loaded, but restore partially failed!", Colors.Yellow);
            }
            else
            {
                ShowMessage("Load FAILED! No save or corrupted.", Colors.Red);
            }
        }
        
        /// <summary>
        /// Save party snapshots to file
        /// </summary>
        private static bool SavePartySnapshots()
        {
            // Any exception while serializing or writing is logged and returned as false to
            // QuickSave. Each save overwrites the whole file.
            try
            {
                var data = PartySnapshotManager.SerializeAll();
                // The same file name that LoadPartySnapshots reads.
                var path = Path.Combine(ServerStatePersistence.Instance.SaveDirectory, "party_snapshots.bin");
                File.WriteAllBytes(path, data);
                Debug.Print($"[PersistenceTest] Saved {PartySnapshotManager.Count} party snapshots");
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[PersistenceTest] Snapshot save error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Load party snapshots from file
        /// </summary>
        private static bool LoadPartySnapshots()
        {
            try
            {
                var path = Path.Combine(ServerStatePersistence.Instance.SaveDirectory, "party_snapshots.bin");
                // A missing file is not treated as an error: nothing is read and the method still
                // returns true.
                if (File.Exists(path))
                {
                    var data = File.ReadAllBytes(path);
                    PartySnapshotManager.DeserializeAll(data);
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[PersistenceTest] Party snapshot load error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Save hero snapshots to file
        /// </summary>
        private static bool SaveHeroSnapshots()
        {
            // Mirrors SavePartySnapshots for HeroSnapshotManager and writes hero_snapshots.bin.
            try
            {
                var data = HeroSnapshotManager.SerializeAll();
                var path = Path.Combine(ServerStatePersistence.Instance.SaveDirectory, "hero_snapshots.bin");
                File.WriteAllBytes(path, data);
                Debug.Print($"[PersistenceTest] Saved {HeroSnapshotManager.Count} hero snapshots");
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[PersistenceTest] Hero snapshot save error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Load hero snapshots from file
        /// </summary>
        private static bool LoadHeroSnapshots()
        {
            try
            {
                var path = Path.Combine(ServerStatePersistence.Instance.SaveDirectory, "hero_snapshots.bin");
                // As with party snapshots, a missing file returns true without touching
                // HeroSnapshotManager.
                if (File.Exists(path))
                {
                    var data = File.ReadAllBytes(path);
                    HeroSnapshotManager.DeserializeAll(data);
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[PersistenceTest] Hero snapshot load error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Show persistence status
        /// </summary>
        public static void ShowStatus()
        {
            Debug.Print("[PersistenceTest] Show Status triggered");
            
            var persistStats = ServerStatePersistence.Instance.GetStatsString();
            var stateStats = StateManager.Instance.GetStatusString();
            
            ShowMessage("=== PERSISTENCE STATUS ===", Colors.Cyan);
            // Each line of the multi-line stats string becomes its own message.
            foreach (var line in persistStats.Split('\n'))
            {
                ShowMessage(line, Colors.White);
            }
            
            ShowMessage("=== STATE STATUS ===", Colors.Cyan);
            foreach (var line in stateStats.Split('\n'))
            {
                ShowMessage(line, Colors.White);
            }
            
            // Show save files
            var saves = ServerStatePersistence.Instance.GetSaveFiles();
            // The section is left out when there are no save files. At most the first five, in
            // GetSaveFiles order, are shown.
            if (saves.Length > 0)
            {
                ShowMessage("=== SAVE FILES ===", Colors.Cyan);
                foreach (var save in saves.Take(5))
                {
                    ShowMessage($"  {save}", Colors.Gray);
                }
            }
        }
        
        /// <summary>
        /// Simulate a player entering a settlement (triggers save point)
        /// </summary>
        public static void SimulateSavePoint()
        {
            // Without a main hero nothing is recorded or saved.
            if (Hero.MainHero == null) return;
            
            string playerId = Hero.MainHero.Name.ToString();
            PlayerRegistry.Instance.PlayerEnteredSettlement(playerId);
            
            ShowMessage($"SAVE POINT: {playerId}'s progress saved!", Colors.Green);
            Debug.Print($"[PersistenceTest] Save point for {playerId}");
            
            // Also do a quick save
            StateManager.Instance.UpdateFromGame();
            // Only the server state is saved here, under "settlement_save". The party and hero
            // snapshot files are not written.
            ServerStatePersistence.Instance.SaveServerState("settlement_save");
        }
        
        /// <summary>
        /// Simulate player disconnect
        /// </summary>
        public static void SimulateDisconnect()
        {
            if (Hero.MainHero == null) return;
            
            string playerId = Hero.MainHero.Name.ToString();
            // Records the disconnect in PlayerRegistry under the hero-name id, the same id
            // RegisterTestPlayer uses.
            PlayerRegistry.Instance.PlayerDisconnected(playerId);
            
            ShowMessage($"Player {playerId} disconnected. Party in HOLD mode.", Colors.Yellow);
        }
        
        /// <summary>
        /// Show message to player
        /// </summary>
        private static void ShowMessage(string text, TaleWorlds.Library.Color color)
        {
            // Every harness message goes through here to InformationManager in the given color.
            InformationManager.DisplayMessage(new InformationMessage(text, color));
        }
    }
}
