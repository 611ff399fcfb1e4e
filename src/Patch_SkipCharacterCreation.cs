using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using SandBox;
using HarmonyLib;
using System;
using TaleWorlds.Library;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Prefix on SandBoxGameManager.OnLoadFinished that starts a new campaign straight on the map
    /// and leaves saved-game loads to the original method.
    /// </summary>
    [HarmonyPatch(typeof(SandBoxGameManager), "OnLoadFinished")]
    public class Patch_SkipCharacterCreation
    {
        /// <summary>
        /// Harmony skips this whole patch class when Prepare returns false, so outside headless
        /// mode the prefix is never installed.
        /// </summary>
        static bool Prepare()
        {
            return HeadlessCampaignModule.IsHeadlessMode;
        }

        static bool Prefix(SandBoxGameManager __instance)
        {
            // Repeats the Prepare check so the prefix stays harmless even if it is applied by some
            // other route.
            if (!HeadlessCampaignModule.IsHeadlessMode)
                return true;

            // Only intervene if we're NOT loading a saved game
            // If loading a saved game, let SandBox handle the transition to MapState normally
            if (!__instance.LoadingSavedGame)
            {
                Debug.Print("[HeadlessCampaignServer] Skipping character creation — pushing MapState directly", 0, Debug.DebugColor.White);

                // Hero setup failures are only logged so the MapState push below still runs.
                try
                {
                    // Ensure MainHero exists with a culture (normally done by character creation screen)
                    var mainHero = TaleWorlds.CampaignSystem.Hero.MainHero;
                    if (mainHero != null)
                    {
                        Debug.Print($"[HeadlessCampaignServer] MainHero exists: {mainHero.Name}", 0, Debug.DebugColor.White);

                        // Set culture if not already set
                        if (mainHero.Culture == null && Campaign.Current != null)
                        {
                            // Uses the "empire" culture object as a fallback. If the object
                            // manager is missing or has no such object, the hero keeps a null
                            // culture and nothing is thrown.
                            var cultureObj = Campaign.Current.ObjectManager?.GetObject<TaleWorlds.CampaignSystem.CultureObject>("empire");
                            if (cultureObj != null)
                            {
                                mainHero.Culture = cultureObj;
                                Debug.Print("[HeadlessCampaignServer] Set default culture: empire", 0, Debug.DebugColor.White);
                            }
                        }
                    }
                    else
                    {
                        Debug.Print("[HeadlessCampaignServer] WARNING: MainHero is null — character creation was expected", 0, Debug.DebugColor.White);
                    }
                }
                catch (Exception ex)
                {
                    Debug.Print($"[HeadlessCampaignServer] Hero setup warning: {ex.Message}", 0, Debug.DebugColor.White);
                }

                // Push MapState to start the campaign
                try
                {
                    // CleanAndPushState drops every state already on the stack, so the map becomes
                    // the only active game state.
                    var mapState = Game.Current.GameStateManager.CreateState<MapState>();
                    Game.Current.GameStateManager.CleanAndPushState(mapState);
                    Debug.Print("[HeadlessCampaignServer] MapState pushed — campaign map should be active", 0, Debug.DebugColor.White);
                }
                catch (Exception ex)
                {
                    // The useful cause is often wrapped in an inner exception, so up to two inner
                    // levels are logged along with the inner stack trace if there is one.
                    var innerMsg = ex.InnerException?.Message ?? "none";
                    var innerType = ex.InnerException?.GetType().Name ?? "none";
                    Debug.Print($"[HeadlessCampaignServer] Error pushing MapState: {ex.Message}", 0, Debug.DebugColor.White);
                    Debug.Print($"[HeadlessCampaignServer] Inner: [{innerType}] {innerMsg}", 0, Debug.DebugColor.White);
                    if (ex.InnerException?.InnerException != null)
                    {
                        Debug.Print($"[HeadlessCampaignServer] Inner2: {ex.InnerException.InnerException.Message}", 0, Debug.DebugColor.White);
                    }
                    Debug.Print($"[HeadlessCampaignServer] Stack: {ex.InnerException?.StackTrace ?? ex.StackTrace}", 0, Debug.DebugColor.White);

                    // Fallback: try to set IsLoaded directly so the game can continue
                    Debug.Print("[HeadlessCampaignServer] Trying fallback: setting IsLoaded without MapState push", 0, Debug.DebugColor.White);
                    // Fallback: mark the manager loaded without a map so the loading loop can
                    // still move on. Returning false still skips the original OnLoadFinished.
                    try
                    {
                        // IsLoaded is looked up on MBGameManager because that type declares the
                        // property. If it is missing or has no setter, nothing is set.
                        var prop = typeof(MBGameManager).GetProperty("IsLoaded");
                        if (prop != null && prop.CanWrite)
                            prop.SetValue(__instance, true);
                        return false;
                    }
                    catch
                    {
                        // If even the fallback throws, control goes back to the original method as
                        // a last resort.
                        return true;
                    }
                }

                // Set IsLoaded via reflection (it's owned by MBGameManager)
                try
                {
                    // Same reflection lookup as the fallback. Without IsLoaded set, the skipped
                    // original would leave the manager never reporting loaded.
                    var prop = typeof(MBGameManager).GetProperty("IsLoaded");
                    if (prop != null && prop.CanWrite)
                        prop.SetValue(__instance, true);
                }
                catch (Exception ex)
                {
                    Debug.Print($"[HeadlessCampaignServer] Warning: Could not set IsLoaded: {ex.Message}", 0, Debug.DebugColor.White);
                }

                // Returning false here means the original method never runs for new games.
                return false; // Skip original — we already set IsLoaded via reflection
            }

            // Loading a saved game — let original run
            return true;
        }
    }

    // Patch for OnGameInitializationFinished in SandBoxSubModule
    // This replaces the MapSceneCreator after the full game is initialized
    // At this point Campaign.Current exists, so we can safely replace the MapSceneCreator
    [HarmonyPatch(typeof(SandBoxSubModule), "OnGameInitializationFinished")]
    public class Patch_ReplaceMapSceneCreator
    {
        // Prepare() is called by Harmony BEFORE applying the patch.
        // This ensures we only patch in headless mode.
        static bool Prepare()
        {
            // The patch is installed only in headless mode.
            return HeadlessCampaignModule.IsHeadlessMode;
        }

        /// <summary>
        /// Priority 200 is below Harmony's default of 400, so this postfix runs after
        /// default-priority postfixes and its creator assignment is not overwritten by them.
        /// </summary>
        [HarmonyPriority(200)]
        static void Postfix(Game game)
        {
            Debug.Print("[HeadlessCampaignServer] OnGameInitializationFinished - Dedicated Server Mode", 0, Debug.DebugColor.White);
            
            // When there is no current campaign the default creator is left in place.
            if (Campaign.Current != null)
            {
                try
                {
                    var mapSceneCreator = new HeadlessMapSceneCreator();
                    Campaign.Current.MapSceneCreator = mapSceneCreator;
                    Debug.Print("[HeadlessCampaignServer] MapSceneCreator replaced for dedicated server!", 0, Debug.DebugColor.White);
                }
                catch (Exception ex)
                {
                    Debug.Print($"[HeadlessCampaignServer] ERROR replacing MapSceneCreator: {ex.Message}", 0, Debug.DebugColor.White);
                }
            }
        }
    }
}
