/*
 * Writes and reads whole-server save files in a folder under the application base directory,
 * joining the state bytes from StateManager with the player registry through SnapshotManager.
 * SaveServerState builds a snapshot, keeps the previous file as a .bak copy, writes through a .tmp
 * file and records the save time that CheckAutoSave measures its interval from. AutoSave rotates
 * through numbered slot files. LoadServerState validates and unpacks a file and falls back to its
 * .bak copy when the main file fails, while SnapshotManager refills the player registry as it
 * unpacks. The public methods that touch the disk initialize the folder lazily, but CheckAutoSave
 * does nothing until Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeadlessCampaignServer.Sync;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Persistence
{
    /// <summary>
    /// Manages saving and loading server state to/from disk.
    /// Auto-saves periodically and on player settlement entry.
    /// </summary>
    public class ServerStatePersistence
    {
        private static ServerStatePersistence _instance;
        public static ServerStatePersistence Instance => _instance ?? (_instance = new ServerStatePersistence());
        
        public string SaveDirectory { get; private set; }
        public bool AutoSaveEnabled { get; set; } = true;
        /// <summary>
        /// CheckAutoSave compares this against the minutes since the last successful save of any
        /// kind, so a manual save also postpones the next auto-save.
        /// </summary>
        public int AutoSaveIntervalMinutes { get; set; } = 5;
        /// <summary>
        /// AutoSave cycles through slots 1 to N and LoadLatestAutoSave only looks at slots 1 to N,
        /// so lowering this value leaves files for higher slot numbers out of consideration.
        /// </summary>
        public int MaxAutoSaveSlots { get; set; } = 3;
        public bool CreateBackupOnSave { get; set; } = true;
        
        /// <summary>
        /// With no name given, SaveServerState and LoadServerState strip the .hcs from this name
        /// and add it back, so both end up using server_state.hcs.
        /// </summary>
        private const string STATE_FILENAME = "server_state.hcs";
        private const string AUTOSAVE_PREFIX = "autosave_";
        
        /// <summary>
        /// Starts at DateTime.MinValue, so the first CheckAutoSave after Initialize always finds
        /// the interval elapsed and saves at once. It is updated only after a successful save, in
        /// local time.
        /// </summary>
        private DateTime _lastAutoSave = DateTime.MinValue;
        /// <summary>
        /// Guards SaveServerState against re-entry; it is cleared in the finally block so that a
        /// failed save doesn't block later ones.
        /// </summary>
        private bool _isSaving = false;
        private bool _initialized = false;
        /// <summary>
        /// The next slot number for AutoSave, counted from 1. It advances only when a save
        /// succeeds, so a failed auto-save retries the same slot.
        /// </summary>
        private int _currentAutoSaveSlot = 1;
        
        /// <summary>
        /// Initialize the persistence system
        /// </summary>
        public void Initialize()
        {
            // Later calls return early, so the directory is computed and created only once per
            // instance.
            if (_initialized) return;
            
            // Use AppDomain.CurrentDomain.BaseDirectory for .NET Framework 4.x compatibility
            SaveDirectory = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, 
                "Modules", 
                "HeadlessCampaignServer", 
                "ServerSaves"
            );
            
            // Ensure directory exists
            if (!Directory.Exists(SaveDirectory))
            {
                Directory.CreateDirectory(SaveDirectory);
                Debug.Print($"[Persistence] Created save directory: {SaveDirectory}");
            }
            
            _initialized = true;
            Debug.Print($"[Persistence] Initialized. SaveDir: {SaveDirectory}");
        }
        
        /// <summary>
        /// Save the current server state to disk
        /// </summary>
        public bool SaveServerState(string name = null)
        {
            if (!_initialized) Initialize();
            
            // A save requested while another is running returns false without writing, the same
            // return value as a failed save.
            if (_isSaving)
            {
                Debug.Print("[Persistence] Save already in progress, skipping");
                return false;
            }
            
            _isSaving = true;
            
            try
            {
                // Get current state
                var stateData = StateManager.Instance.SerializeFullSnapshot();
                var stateVersion = StateManager.Instance.StateVersion;
                
                // Create full snapshot with registry
                var snapshot = SnapshotManager.CreateSnapshot(stateData, stateVersion, true);
                
                // Determine filename
                var filename = name ?? STATE_FILENAME.Replace(".hcs", "");
                // For example, AutoSave passes "autosave_2", which gives autosave_2.hcs in
                // SaveDirectory, and a null name gives server_state.hcs.
                var filepath = Path.Combine(SaveDirectory, $"{filename}.hcs");
                
                // Create backup if requested
                if (CreateBackupOnSave && File.Exists(filepath))
                {
                    // Only one backup generation is kept: the old .bak is replaced by a copy of
                    // the file about to be overwritten, so after two saves the .bak holds the
                    // first save. A failed copy is logged and the save carries on.
                    var backupPath = filepath + ".bak";
                    try
                    {
                        if (File.Exists(backupPath))
                            File.Delete(backupPath);
                        File.Copy(filepath, backupPath);
                    }
                    catch (Exception ex)
                    {
                        Debug.Print($"[Persistence] Backup creation failed: {ex.Message}");
                    }
                }
                
                // Write to temporary file first (atomic write)
                var tempPath = filepath + ".tmp";
                // The snapshot goes to a .tmp file first, so if that write throws, the existing
                // save file is still untouched and the catch below returns false.
                File.WriteAllBytes(tempPath, snapshot);
                
                // Rename temp file to final
                if (File.Exists(filepath))
                    File.Delete(filepath);
                // On .NET Framework, File.Move throws if the target already exists, which is why
                // the old file is deleted just before this move.
                File.Move(tempPath, filepath);
                
                // Set on every successful save, manual or automatic, in local time to match the
                // DateTime.Now used in CheckAutoSave.
                _lastAutoSave = DateTime.Now;
                TotalSaves++;
                
                var playerCount = PlayerRegistry.Instance.TotalPlayers;
                Debug.Print($"[Persistence] SAVED: {filepath}");
                Debug.Print($"[Persistence]   Size: {snapshot.Length:N0} bytes, State v{stateVersion}, Players: {playerCount}");
                
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from serialization, compression or file I/O is caught here and
                // reported to the caller as false.
                Debug.Print($"[Persistence] Save FAILED: {ex.Message}");
                Debug.Print($"[Persistence] Stack: {ex.StackTrace}");
                return false;
            }
            finally
            {
                _isSaving = false;
            }
        }
        
        /// <summary>
        /// Auto-save with rotation through slots
        /// </summary>
        public bool AutoSave()
        {
            // For example, with MaxAutoSaveSlots = 3, successive successful calls write
            // autosave_1, autosave_2, autosave_3 and then autosave_1 again, overwriting the oldest
            // slot.
            var slotName = $"{AUTOSAVE_PREFIX}{_currentAutoSaveSlot}";
            var result = SaveServerState(slotName);
            
            if (result)
            {
                // Rotate slot
                _currentAutoSaveSlot++;
                if (_currentAutoSaveSlot > MaxAutoSaveSlots)
                    _currentAutoSaveSlot = 1;
            }
            
            return result;
        }
        
        /// <summary>
        /// Check if auto-save is due
        /// </summary>
        public void CheckAutoSave()
        {
            if (!AutoSaveEnabled) return;
            // This method does not initialize lazily, so auto-saving stays off until Initialize
            // has been called.
            if (!_initialized) return;
            
            // For example, with the default of 5 minutes, after a save at time T every check
            // before T plus 5 minutes does nothing.
            var elapsed = DateTime.Now - _lastAutoSave;
            if (elapsed.TotalMinutes >= AutoSaveIntervalMinutes)
            {
                Debug.Print("[Persistence] Auto-save triggered");
                // The result is ignored; a failed save leaves _lastAutoSave unchanged, so the next
                // check tries again straight away.
                AutoSave();
            }
        }
        
        /// <summary>
        /// Load server state from disk
        /// </summary>
        public bool LoadServerState(string name = null)
        {
            if (!_initialized) Initialize();
            
            try
            {
                var filename = name ?? STATE_FILENAME.Replace(".hcs", "");
                var filepath = Path.Combine(SaveDirectory, $"{filename}.hcs");
                
                if (!File.Exists(filepath))
                {
                    Debug.Print($"[Persistence] Save file not found: {filepath}");
                    return false;
                }
                
                var snapshot = File.ReadAllBytes(filepath);
                
                // Validation checks only the magic and the CRC of the compressed payload. A file
                // that fails either check is treated as corrupted, and the .bak copy with the same
                // name is tried instead.
                if (!SnapshotManager.ValidateSnapshot(snapshot))
                {
                    Debug.Print($"[Persistence] Save file corrupted: {filepath}");
                    return TryLoadBackup(filename);
                }
                
                // When the file carries a registry, LoadSnapshot also replaces the contents of
                // PlayerRegistry before StateManager sees the state bytes, so the player count
                // logged below is the loaded one.
                var (stateData, stateVersion, timestamp) = SnapshotManager.LoadSnapshot(snapshot);
                
                StateManager.Instance.DeserializeFullSnapshot(stateData);
                
                TotalLoads++;
                
                // The header timestamp is UTC Unix milliseconds taken when the snapshot was
                // created; it is turned into local time here only for the log.
                var saveTime = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
                var playerCount = PlayerRegistry.Instance.TotalPlayers;
                
                Debug.Print($"[Persistence] LOADED: {filepath}");
                Debug.Print($"[Persistence]   State v{stateVersion}, Saved: {saveTime:G}, Players: {playerCount}");
                
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[Persistence] Load FAILED: {ex.Message}");
                // Exceptions from reading, unpacking or StateManager restoring also fall back to
                // the backup. By then PlayerRegistry may already have been replaced from the
                // failed file, until a backup carrying a registry replaces it again.
                return TryLoadBackup(name ?? STATE_FILENAME.Replace(".hcs", ""));
            }
        }
        
        /// <summary>
        /// Loads name.hcs.bak, the copy that SaveServerState keeps of the previous save, with the
        /// same validation and restore steps as LoadServerState. It doesn't fall back any further,
        /// so one backup generation is the last resort.
        /// </summary>
        private bool TryLoadBackup(string name)
        {
            var backupPath = Path.Combine(SaveDirectory, $"{name}.hcs.bak");
            if (!File.Exists(backupPath))
            {
                Debug.Print("[Persistence] No backup available");
                return false;
            }
            
            Debug.Print("[Persistence] Attempting to load from backup...");
            
            try
            {
                var snapshot = File.ReadAllBytes(backupPath);
                
                if (!SnapshotManager.ValidateSnapshot(snapshot))
                {
                    Debug.Print("[Persistence] Backup also corrupted!");
                    return false;
                }
                
                // The timestamp is discarded here; only the state version is logged.
                var (stateData, stateVersion, _) = SnapshotManager.LoadSnapshot(snapshot);
                StateManager.Instance.DeserializeFullSnapshot(stateData);
                
                TotalLoads++;
                Debug.Print($"[Persistence] Loaded from BACKUP successfully (v{stateVersion})");
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[Persistence] Backup load failed: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Load the most recent auto-save
        /// </summary>
        public bool LoadLatestAutoSave()
        {
            if (!_initialized) Initialize();
            
            string latestSlot = null;
            DateTime latestTime = DateTime.MinValue;
            
            // Picks the slot file with the newest write time on the file system rather than the
            // newest header timestamp. Because the comparison is strict, a tie keeps the lower
            // slot number.
            for (int i = 1; i <= MaxAutoSaveSlots; i++)
            {
                var slotPath = Path.Combine(SaveDirectory, $"{AUTOSAVE_PREFIX}{i}.hcs");
                if (File.Exists(slotPath))
                {
                    var fileInfo = new FileInfo(slotPath);
                    if (fileInfo.LastWriteTime > latestTime)
                    {
                        latestTime = fileInfo.LastWriteTime;
                        latestSlot = $"{AUTOSAVE_PREFIX}{i}";
                    }
                }
            }
            
            if (latestSlot != null)
            {
                Debug.Print($"[Persistence] Loading latest auto-save: {latestSlot} ({latestTime:G})");
                // This goes through LoadServerState, so a corrupted slot falls back to its own
                // .bak and not to another slot.
                return LoadServerState(latestSlot);
            }
            
            Debug.Print("[Persistence] No auto-saves found");
            return false;
        }
        
        /// <summary>
        /// Get list of available save files
        /// </summary>
        public SaveFileInfo[] GetSaveFiles()
        {
            if (!_initialized) Initialize();
            
            if (!Directory.Exists(SaveDirectory))
                return Array.Empty<SaveFileInfo>();
            
            var files = Directory.GetFiles(SaveDirectory, "*.hcs");
            
            // Backup and temporary files are filtered out by their suffix, so only the main saves
            // are listed.
            return files
                .Where(f => !f.EndsWith(".bak") && !f.EndsWith(".tmp"))
                .Select(f =>
                {
                    try
                    {
                        var fileInfo = new FileInfo(f);
                        var data = File.ReadAllBytes(f);
                        // Each file is read in full just to parse its header; FileSize comes from
                        // the file system instead.
                        var (stateVersion, timestamp, stateSize) = SnapshotManager.GetSnapshotInfo(data);
                        
                        return new SaveFileInfo
                        {
                            Name = Path.GetFileNameWithoutExtension(f),
                            FilePath = f,
                            StateVersion = stateVersion,
                            Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime,
                            FileSize = fileInfo.Length,
                            IsAutoSave = Path.GetFileName(f).StartsWith(AUTOSAVE_PREFIX)
                        };
                    }
                    catch
                    {
                        // Files whose header can't be read, such as truncated ones, become null
                        // and are dropped below. A file with the wrong magic is kept but gets
                        // version 0 and a Unix-epoch timestamp, so it sorts last.
                        return null;
                    }
                })
                .Where(x => x != null)
                .OrderByDescending(x => x.Timestamp)
                .ToArray();
        }
        
        /// <summary>
        /// Delete a save file
        /// </summary>
        public bool DeleteSave(string name)
        {
            if (!_initialized) Initialize();
            
            var filepath = Path.Combine(SaveDirectory, $"{name}.hcs");
            if (File.Exists(filepath))
            {
                // The backup is deleted only when the main file exists; a name with only a .bak
                // left returns false and leaves the .bak in place.
                File.Delete(filepath);
                
                var backupPath = filepath + ".bak";
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
                    
                Debug.Print($"[Persistence] Deleted: {name}");
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Info about a save file
        /// </summary>
        public class SaveFileInfo
        {
            public string Name { get; set; }
            public string FilePath { get; set; }
            public uint StateVersion { get; set; }
            public DateTime Timestamp { get; set; }
            public long FileSize { get; set; }
            public bool IsAutoSave { get; set; }
            
            public override string ToString()
            {
                var type = IsAutoSave ? "[AUTO]" : "";
                // The size uses integer division, so 1,500 bytes shows as 1KB and anything under
                // 1,024 bytes shows as 0KB.
                return $"{Name} {type} - v{StateVersion}, {Timestamp:G}, {FileSize/1024}KB";
            }
        }
        
        /// <summary>
        /// Total saves performed
        /// </summary>
        public int TotalSaves { get; private set; }
        
        /// <summary>
        /// Total loads performed
        /// </summary>
        public int TotalLoads { get; private set; }
        
        /// <summary>
        /// Last auto-save time
        /// </summary>
        public DateTime LastSaveTime => _lastAutoSave;
        
        /// <summary>
        /// Get stats
        /// </summary>
        public string GetStatsString()
        {
            // Builds the full save list, which reads every save file from disk, only to count the
            // entries.
            var saves = GetSaveFiles();
            var autoSaveStatus = AutoSaveEnabled ? $"ON ({AutoSaveIntervalMinutes}min)" : "OFF";
            // MinValue means that no save has succeeded since startup; otherwise only the local
            // time of day is shown.
            var lastSave = _lastAutoSave == DateTime.MinValue ? "Never" : _lastAutoSave.ToString("HH:mm:ss");
            var playerStats = PlayerRegistry.Instance.GetStatusString();
            return $"Saves: {saves.Length}, AutoSave: {autoSaveStatus}, Last: {lastSave}\n{playerStats}";
        }
    }
}
