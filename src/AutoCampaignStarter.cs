/*
 * Starts a campaign automatically once the game reaches its main-menu state. Tick is polled every
 * frame, waits a fixed delay inside that state, then makes a single attempt. The attempt first
 * loads the first entry of the save list; if there is none, loading yields nothing, or it throws,
 * a fresh sandbox campaign is started instead. Static flags limit this to one attempt until Reset
 * clears them. HasStarted reports whether a game-start call returned without throwing.
 */
using System;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem;
using TaleWorlds.SaveSystem;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Auto-starts campaign after InitialState (main menu) begins.
    /// On server: loads a save or creates a new campaign.
    /// </summary>
    public static class AutoCampaignStarter
    {
        /// <summary>
        /// Set before the attempt runs, so a failed attempt is not retried on later ticks; only
        /// Reset clears it.
        /// </summary>
        private static bool _attempted = false;
        /// <summary>
        /// Becomes true only after MBGameManager.StartNewGame returns without throwing, whether
        /// from a save or for a new campaign.
        /// </summary>
        private static bool _started = false;
        /// <summary>
        /// Accumulates frame time only on ticks spent in the main-menu state, and is not cleared if
        /// the state changes before the delay is reached.
        /// </summary>
        private static float _delayTimer = 0f;
        private const float START_DELAY_SECONDS = 3.0f;

        /// <summary>
        /// Whether the campaign has been started.
        /// </summary>
        public static bool HasStarted => _started;

        /// <summary>
        /// Called every application tick.
        /// Waits for InitialState (main menu) before starting.
        /// </summary>
        public static void Tick(float dt)
        {
            if (_started || _attempted) return;

            // Only attempt during InitialState (main menu)
            var gsm = GameStateManager.Current;
            if (gsm == null) return;

            var activeState = gsm.ActiveState;
            if (activeState == null) return;
            // The state is matched by its runtime type name only, so the namespace is not checked.
            if (activeState.GetType().Name != "InitialState") return;

            // Wait a bit after main menu loads
            _delayTimer += dt;
            // With frames of 0.5 s, the sixth main-menu tick brings the timer to 3.0 and the
            // attempt proceeds.
            if (_delayTimer < START_DELAY_SECONDS) return;

            _attempted = true;

            Debug.Print("[HeadlessCampaignServer] InitialState detected — starting auto-campaign...", 0, Debug.DebugColor.White);

            // Both helpers catch their own exceptions. A broken save makes TryLoadLatestSave
            // return false and falls through to a new campaign, so this catch only logs what
            // escapes that sequence.
            try
            {
                // Try to load a save first
                if (TryLoadLatestSave())
                    return;

                // No save found — create new campaign
                Debug.Print("[HeadlessCampaignServer] No saves found, creating new Sandbox campaign...", 0, Debug.DebugColor.White);
                StartNewSandboxCampaign();
            }
            catch (Exception ex)
            {
                Debug.Print("[HeadlessCampaignServer] AUTO-START FAILED: " + ex.Message, 0, Debug.DebugColor.White);
                Debug.Print("[HeadlessCampaignServer] Stack: " + ex.StackTrace, 0, Debug.DebugColor.White);
            }
        }

        private static bool TryLoadLatestSave()
        {
            try
            {
                // No filter is passed; the save used is whichever entry the library lists first.
                var saveFiles = MBSaveLoad.GetSaveFiles(null);
                if (saveFiles == null || saveFiles.Length == 0)
                {
                    Debug.Print("[HeadlessCampaignServer] No save files found on server.", 0, Debug.DebugColor.White);
                    return false;
                }

                // Take the first save in the list
                string latestSave = saveFiles[0].Name;

                Debug.Print($"[HeadlessCampaignServer] Found save: '{latestSave}', loading...", 0, Debug.DebugColor.White);

                var loadResult = MBSaveLoad.LoadSaveGameData(latestSave);
                // A null result is treated like a missing save, and the caller goes on to create a
                // new campaign.
                if (loadResult == null)
                {
                    Debug.Print($"[HeadlessCampaignServer] Failed to load save data for '{latestSave}'", 0, Debug.DebugColor.White);
                    return false;
                }

                Debug.Print("[HeadlessCampaignServer] Save loaded, starting game manager...", 0, Debug.DebugColor.White);

                // Start new game with loaded save
                MBGameManager.StartNewGame(new SandBox.SandBoxGameManager(loadResult));
                // Set only after the start call returns, so an exception from that call leaves
                // HasStarted false and leads to a new campaign.
                _started = true;

                Debug.Print($"[HeadlessCampaignServer] Campaign load initiated from save!", 0, Debug.DebugColor.White);
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print("[HeadlessCampaignServer] Error loading save: " + ex.Message, 0, Debug.DebugColor.White);
                return false;
            }
        }

        private static void StartNewSandboxCampaign()
        {
            try
            {
                // The game manager receives a factory that builds a Campaign in the standard
                // campaign mode, instead of loaded save data.
                MBGameManager.StartNewGame(new SandBox.SandBoxGameManager(
                    () => new Campaign(CampaignGameMode.Campaign)
                ));
                _started = true;

                Debug.Print("[HeadlessCampaignServer] New Sandbox campaign initiated!", 0, Debug.DebugColor.White);
                Debug.Print("[HeadlessCampaignServer] Character creation will be auto-skipped.", 0, Debug.DebugColor.White);
            }
            catch (Exception ex)
            {
                Debug.Print("[HeadlessCampaignServer] Error creating new campaign: " + ex.Message, 0, Debug.DebugColor.White);
                Debug.Print("[HeadlessCampaignServer] Stack: " + ex.StackTrace, 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Reset flags (called on module restart).
        /// </summary>
        public static void Reset()
        {
            // Clearing all three fields re-arms Tick, which again waits the full delay in the main
            // menu before trying.
            _attempted = false;
            _started = false;
            _delayTimer = 0f;
        }
    }
}
