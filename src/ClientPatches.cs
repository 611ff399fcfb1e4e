/*
 * Adjusts the game client for online play through Harmony patches that ApplyPatches registers. The
 * main menu is reduced to at most four entries, two of them renamed and wrapped so that choosing
 * one sets AutoConnectPending before its original action runs. While ClientTest reports an online
 * session, the map screen's escape menu loses its save, load and campaign-option entries. Leaving
 * to the main menu disconnects first. A prefix also stops the AI tick of parties that
 * GhostPartyManager marks as ghosts. Each patch target is looked up by name at runtime and skipped
 * if it cannot be found.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Localization;
using HeadlessCampaignServer.Network.Client;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Client-side patches for online-only multiplayer.
    /// - Filters main menu to show only New Online Game + Load Save + Options + Exit
    /// - Removes single-player save/load entries from the ESC pause menu while online
    /// </summary>
    public static class ClientPatches
    {
        /// <summary>
        /// Flag set when user clicks "Online Game" — triggers auto-connect after campaign starts.
        /// </summary>
        public static bool AutoConnectPending { get; set; } = false;

        /// <summary>
        /// Server address for auto-connect and the connect key; BANNERLORD_SERVER_ADDRESS sets it.
        /// </summary>
        public static string ServerAddress { get; set; } = Environment.GetEnvironmentVariable("BANNERLORD_SERVER_ADDRESS") ?? "203.0.113.10";

        #region Patches Registration

        /// <summary>
        /// Each patch sits in its own try block, so one failure does not stop the rest, and
        /// patchCount counts only patches whose Harmony call returned. The patch methods are
        /// private, hence the NonPublic lookups.
        /// </summary>
        public static void ApplyPatches(Harmony harmony)
        {
            int patchCount = 0;

            // 1) Patch: InitialStateOption list (main menu)
            try
            {
                // Module.GetInitialStateOptions supplies the main menu entries, and a postfix lets
                // the filter replace the returned sequence.
                var getInitialOptions = AccessTools.Method(typeof(TaleWorlds.MountAndBlade.Module), "GetInitialStateOptions");
                if (getInitialOptions != null)
                {
                    var postfix = typeof(ClientPatches).GetMethod(nameof(Postfix_FilterMainMenu), BindingFlags.Static | BindingFlags.NonPublic);
                    harmony.Patch(getInitialOptions, postfix: new HarmonyMethod(postfix));
                    patchCount++;
                    Debug.Print("[ClientPatches] Main menu filter patch applied", 0, Debug.DebugColor.White);
                }
                else
                {
                    Debug.Print("[ClientPatches] GetInitialStateOptions not found", 0, Debug.DebugColor.White);
                }
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] Main menu patch error: " + ex.Message, 0, Debug.DebugColor.White);
            }

            // 2) Patch: MapScreen.GetEscapeMenuItems (ESC key pause menu)
            //    GetEscapeMenuItems returns List<EscapeMenuItemVM> — filter it via ActionText.
            try
            {
                // The type is resolved by name, so a missing type only skips both map-screen
                // patches instead of failing the whole method.
                var mapScreenType = AccessTools.TypeByName("SandBox.View.Map.MapScreen");
                if (mapScreenType != null)
                {
                    // Patch GetEscapeMenuItems
                    var getEscMenuItems = AccessTools.Method(mapScreenType, "GetEscapeMenuItems");
                    if (getEscMenuItems != null)
                    {
                        var postfix = typeof(ClientPatches).GetMethod(nameof(Postfix_FilterEscapeMenu), BindingFlags.Static | BindingFlags.NonPublic);
                        harmony.Patch(getEscMenuItems, postfix: new HarmonyMethod(postfix));
                        patchCount++;
                        Debug.Print("[ClientPatches] ESC menu filter patch applied", 0, Debug.DebugColor.White);
                    }
                    else
                    {
                        Debug.Print("[ClientPatches] GetEscapeMenuItems not found", 0, Debug.DebugColor.White);
                    }

                    // Patch OnExitToMainMenu to disconnect before going to main menu
                    var onExitToMainMenu = AccessTools.Method(mapScreenType, "OnExitToMainMenu");
                    if (onExitToMainMenu != null)
                    {
                        var prefix = typeof(ClientPatches).GetMethod(nameof(Prefix_OnExitDisconnect), BindingFlags.Static | BindingFlags.NonPublic);
                        harmony.Patch(onExitToMainMenu, prefix: new HarmonyMethod(prefix));
                        patchCount++;
                        Debug.Print("[ClientPatches] Exit-disconnect patch applied", 0, Debug.DebugColor.White);
                    }
                    else
                    {
                        Debug.Print("[ClientPatches] OnExitToMainMenu not found", 0, Debug.DebugColor.White);
                    }
                }
                else
                {
                    Debug.Print("[ClientPatches] MapScreen type not found — ESC menu patch skipped", 0, Debug.DebugColor.White);
                }
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] ESC/Exit patches error: " + ex.Message, 0, Debug.DebugColor.White);
            }

            // 3) Patch: ghost party encounters on client
            try
            {
                // Unlike the other targets, a missing encounter type or Start method is skipped
                // without a log line.
                var encType = AccessTools.TypeByName("TaleWorlds.CampaignSystem.Encounters.PlayerEncounter");
                if (encType != null)
                {
                    var startMethod = AccessTools.Method(encType, "Start");
                    if (startMethod != null)
                    {
                        var prefix = typeof(ClientPatches).GetMethod(nameof(Prefix_SkipGhostEncounter), BindingFlags.Static | BindingFlags.NonPublic);
                        // The prefix registered here always returns true, so PlayerEncounter.Start
                        // keeps its normal behaviour.
                        harmony.Patch(startMethod, prefix: new HarmonyMethod(prefix));
                        patchCount++;
                        Debug.Print("[ClientPatches] Ghost encounter skip patch applied", 0, Debug.DebugColor.White);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] Ghost encounter patch error: " + ex.Message, 0, Debug.DebugColor.White);
            }

            // 4) Patch: Skip ghost party AI tick on client
            try
            {
                var onAiTick = AccessTools.Method(typeof(TaleWorlds.CampaignSystem.Party.MobileParty), "OnAiTick");
                if (onAiTick != null)
                {
                    var prefix = typeof(ClientPatches).GetMethod(nameof(Prefix_SkipGhostAiTick), BindingFlags.Static | BindingFlags.NonPublic);
                    // Harmony skips the original OnAiTick whenever this prefix returns false.
                    harmony.Patch(onAiTick, prefix: new HarmonyMethod(prefix));
                    patchCount++;
                    Debug.Print("[ClientPatches] Ghost AI tick skip patch applied", 0, Debug.DebugColor.White);
                }
                else
                {
                    Debug.Print("[ClientPatches] MobileParty.OnAiTick not found", 0, Debug.DebugColor.White);
                }
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] Ghost daily tick patch error: " + ex.Message, 0, Debug.DebugColor.White);
            }

            Debug.Print($"[ClientPatches] Total patches applied: {patchCount}", 0, Debug.DebugColor.White);
        }

        #endregion

        #region Main Menu Filter

        /// <summary>
        /// Matched against InitialStateOption.Id, which renaming does not change; any option with
        /// another Id is dropped from the menu.
        /// </summary>
        private static readonly HashSet<string> KeepMainMenuItems = new HashSet<string>
        {
            "CampaignResumeGame",  // "Load Save" after rename
            "SandBoxNewGame",      // "New Online Game" after rename
            "Options",             // Options
            "Exit"                 // Exit
        };

        /// <summary>
        /// Renames and wraps the two game options in place, then replaces __result with the
        /// filtered list. If an exception occurs before that assignment, the unfiltered menu is
        /// shown, but any rename or wrap already made remains on the option objects.
        /// </summary>
        private static void Postfix_FilterMainMenu(ref IEnumerable<InitialStateOption> __result)
        {
            try
            {
                // Materialised once, so the lookups and the filter do not enumerate the original
                // sequence again.
                var list = __result.ToList();

                // Rename "Single Player" → "New Online Game" + add auto-connect wrapper
                var singlePlayer = list.FirstOrDefault(opt => opt.Id == "SandBoxNewGame");
                if (singlePlayer != null)
                {
                    RenameOption(singlePlayer, "New Online Game");
                    WrapActionWithAutoConnect(singlePlayer);
                }

                // Rename "Load Game" → "Load Save" + add auto-connect wrapper
                var loadGame = list.FirstOrDefault(opt => opt.Id == "CampaignResumeGame");
                if (loadGame != null)
                {
                    RenameOption(loadGame, "Load Save");
                    WrapActionWithAutoConnect(loadGame);
                }

                // Filter to keep only what we want
                __result = list.Where(opt => KeepMainMenuItems.Contains(opt.Id)).ToList();

                Debug.Print($"[ClientPatches] Main menu filtered → {__result.Count()} items", 0, Debug.DebugColor.White);
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] Main menu filter error: " + ex.Message, 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Tries a writable Name property first, then the auto-property's backing field. If neither
        /// exists, the option keeps its old name and nothing is logged.
        /// </summary>
        private static void RenameOption(InitialStateOption option, string newName)
        {
            // Use reflection to set Name property
            try
            {
                // Try direct property set first
                var prop = typeof(InitialStateOption).GetProperty("Name");
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(option, new TextObject(newName));
                    return;
                }

                // Fallback: set the auto-property backing field
                var field = typeof(InitialStateOption).GetField("<Name>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    field.SetValue(option, new TextObject(newName));
                    return;
                }
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] RenameOption error: " + ex.Message, 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Replaces the private _action delegate with a closure that sets AutoConnectPending, logs,
        /// then calls the original action. If the field is missing or does not hold an Action, the
        /// option is left untouched.
        /// </summary>
        private static void WrapActionWithAutoConnect(InitialStateOption option)
        {
            try
            {
                // Get the original action via _action field
                var actionField = typeof(InitialStateOption).GetField("_action",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (actionField == null) return;

                var originalAction = actionField.GetValue(option) as Action;
                if (originalAction == null) return;

                // Wrap with auto-connect flag
                var wrappedAction = new Action(() =>
                {
                    AutoConnectPending = true;
                    Debug.Print("[ClientPatches] Auto-connect flag set → server " + ServerAddress, 0, Debug.DebugColor.White);
                    originalAction();
                });

                actionField.SetValue(option, wrappedAction);
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] WrapAction error: " + ex.Message, 0, Debug.DebugColor.White);
            }
        }

        #endregion

        #region ESC Pause Menu Filter

        /// <summary>
        /// Resolved from the item type of the first non-empty list seen and kept for the life of
        /// the process. A null result is kept too, which selects the index fallback on every later
        /// call.
        /// </summary>
        private static PropertyInfo _actionTextProp = null;
        private static bool _propCached = false;

        // Text items to REMOVE from ESC menu (SP-only features)
        private static readonly string[] RemoveTextsEN = new[]
        {
            "Campaign Options",
            "Save And Exit",
            "Save As",
            "Save",
            "Load"
        };

        /// <summary>
        /// The same entries' labels in Russian, checked by ShouldRemove after the English list; a
        /// match in either list removes the item.
        /// </summary>
        private static readonly string[] RemoveTextsRU = new[]
        {
            "Параметры кампании",
            "Сохранить и выйти",
            "Сохранить как",
            "Сохранить",
            "Загрузить"
        };

        /// <summary>
        /// __result is object (List&lt;EscapeMenuItemVM&gt;); items are filtered by their ActionText.
        /// </summary>
        private static void Postfix_FilterEscapeMenu(ref object __result)
        {
            try
            {
                // When offline, the escape menu is left as the game built it.
                if (!ClientTest.IsOnline)
                    return;

                // Handled as a non-generic IList, so the item type need not be referenced at
                // compile time. A result that is not a list, or is empty, is left alone.
                var list = __result as System.Collections.IList;
                if (list == null || list.Count == 0)
                    return;

                // Cache reflection info once
                if (!_propCached)
                {
                    _actionTextProp = list[0].GetType().GetProperty("ActionText", BindingFlags.Instance | BindingFlags.Public);
                    _propCached = true;

                    if (_actionTextProp != null)
                        Debug.Print("[ClientPatches] ActionText property found on EscapeMenuItemVM", 0, Debug.DebugColor.White);
                    else
                        Debug.Print("[ClientPatches] ActionText property NOT found — using index fallback", 0, Debug.DebugColor.White);
                }

                if (_actionTextProp != null)
                {
                    // Filter by action text — iterate backwards to safely remove during iteration
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var item = list[i];
                        // A null or non-string ActionText becomes an empty string, which
                        // ShouldRemove always keeps.
                        string actionText = _actionTextProp.GetValue(item) as string ?? "";
                        if (ShouldRemove(actionText))
                        {
                            // Walking from the end means a removal never shifts the indices still
                            // to be visited.
                            list.RemoveAt(i);
                        }
                    }
                }
                else
                {
                    // Fallback: remove by index when the menu has the expected 8 items
                    if (list.Count == 8)
                    {
                        // Removing from the highest index down keeps each lower index pointing at
                        // its original item; ascending order would shift them. Items 0, 2 and 7
                        // remain, leaving 3. A list of any other length is left unchanged.
                        list.RemoveAt(6);
                        list.RemoveAt(5);
                        list.RemoveAt(4);
                        list.RemoveAt(3);
                        list.RemoveAt(1);
                    }
                }

                Debug.Print($"[ClientPatches] ESC menu filtered → {list.Count} items (online mode)", 0, Debug.DebugColor.White);
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] ESC menu filter error: " + ex.Message, 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Each text must match a whole listed label, ignoring case with ordinal comparison; this
        /// is not a substring test, so "Save" does not match "Save As" and each label needs its own
        /// entry.
        /// </summary>
        private static bool ShouldRemove(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            foreach (var r in RemoveTextsEN)
            {
                if (string.Equals(text, r, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            foreach (var r in RemoveTextsRU)
            {
                if (string.Equals(text, r, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Prefix on PlayerEncounter.Start; lets the original run.
        /// </summary>
        private static bool Prefix_SkipGhostEncounter()
        {
            return true; // Let original run — encounters start and user can walk away
        }

        /// <summary>
        /// Prefix: skip ghost party AI tick on client.
        /// Ghost parties are replayed but their AI should not run separately.
        /// </summary>
        private static bool Prefix_SkipGhostAiTick(TaleWorlds.CampaignSystem.Party.MobileParty __instance)
        {
            // Parties that GhostPartyManager identifies skip OnAiTick, and every other party runs
            // it unchanged.
            if (HeadlessCampaignServer.Coop.GhostPartyManager.IsGhostParty(__instance))
            {
                return false; // Skip AI tick for ghost parties
            }
            return true; // Normal party, run original AI tick
        }

        /// <summary>
        /// Prefix patch on OnExitToMainMenu — disconnect cleanly before leaving campaign.
        /// </summary>
        private static bool Prefix_OnExitDisconnect()
        {
            try
            {
                // Disconnects before the original exit runs. An exception is logged and swallowed,
                // so leaving to the main menu still proceeds.
                if (ClientTest.IsOnline)
                {
                    Debug.Print("[ClientPatches] Disconnecting before exit to main menu...", 0, Debug.DebugColor.White);
                    ClientTest.Disconnect();
                }
            }
            catch (Exception ex)
            {
                Debug.Print("[ClientPatches] Disconnect on exit error: " + ex.Message, 0, Debug.DebugColor.White);
            }
            return true; // Always run original OnExitToMainMenu
        }

        #endregion
    }
}
