/*
 * Installs Harmony patches on campaign models and on map, screen and engine-callback types through
 * one entry point, ApplyManualPatches, which runs nine steps in a fixed order and logs a final
 * total. Each helper finds its targets by reflection, by name or by parameter shape. It then
 * attaches either a prefix that returns false and writes __result, replacing the original, or a
 * finalizer that swallows selected exceptions. Every helper adds to the success and failure
 * counters passed by ref. The specific GetDistance prefixes must be installed before the catch-all
 * pass, which skips the same parameter shapes.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Library;
using TaleWorlds.Core;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Holds only static members, and every prefix and finalizer is passed to Harmony after a
    /// lookup by its string name, so renaming one of the private patch methods breaks that lookup.
    /// </summary>
    public static class HeadlessPatches
    {
        /// <summary>
        /// Scales straight-line distance in both specific GetDistance prefixes; a 50-unit gap
        /// becomes 65.
        /// </summary>
        private const float PATH_MULTIPLIER = 1.3f;
        /// <summary>
        /// Neighbor radius, compared inclusively against the raw straight-line distance without
        /// PATH_MULTIPLIER, so a fortification exactly 150 away still counts.
        /// </summary>
        private const float NEIGHBOR_DISTANCE = 150f;

        /// <summary>
        /// Apply manual Harmony patches for headless campaign server.
        /// </summary>
        public static void ApplyManualPatches(Harmony harmony)
        {
            // Shared tallies passed by ref through every helper, which bumps them per target
            // method, so the final totals count methods patched or failed, not steps.
            int success = 0;
            int fail = 0;

            // 1. Pathfinding: GetDistance(Settlement, Settlement, ...) with at least 5 parameters
            PatchGetDistance_Settlement(harmony, ref success, ref fail);

            // 2. Pathfinding: GetDistance(MobileParty, Settlement, ...) with at least 4 parameters
            PatchGetDistance_MobileParty(harmony, ref success, ref fail);

            // 3. Towns only see other fortified settlements within NEIGHBOR_DISTANCE
            PatchGetNeighborsOfFortification(harmony, ref success, ref fail);

            // 4. Patch ALL other GetDistance overloads with safe fallback
            PatchAllGetDistanceOverloads(harmony, ref success, ref fail);

            // 5. Weather model: fixed update frequency, no weather events
            PatchWeatherModel(harmony, ref success, ref fail);

            // 6. Universal finalizer patches for any remaining model crashes
            PatchAllWithFinalizer(harmony, typeof(DefaultMapDistanceModel), ref success, ref fail);
            // Together with step five, GetWeatherEventInPosition carries both a prefix and this
            // finalizer, while the weather getter is excluded by the special-name filter in
            // PatchAllWithFinalizer.
            PatchAllWithFinalizer(harmony, typeof(DefaultMapWeatherModel), ref success, ref fail);
            // This model gets only the finalizer, so its original methods still run and only the
            // four swallowed exception types are masked.
            PatchAllWithFinalizer(harmony, typeof(DefaultMilitaryPowerModel), ref success, ref fail);

            // 7. MapScreen / MapCursor / MapScene / MapView visual suppression
            PatchMapScreenVisuals(harmony, ref success, ref fail);

            // 8. Low-level screen system patches (EngineScreenManager, ScreenManager,
            //    ScreenBase, ScreenLayer and the screen callbacks of EngineCallbacksGenerated).
            PatchScreenSystemUpdate(harmony, ref success, ref fail);

            // Only summary line; the helpers log their own per-target details earlier, which is
            // where a nonzero failure count can be traced.
            TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] Patching complete: {success} OK, {fail} failed",
                0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
        }

        /// <summary>
        /// Apply a universal finalizer to all methods on a type so model failures
        /// in campaign events cannot propagate.
        /// </summary>
        private static void PatchAllWithFinalizer(Harmony harmony, Type targetType, ref int patched, ref int failed)
        {
            try
            {
                // Resolved once per target type; Harmony binds its __exception and
                // __originalMethod parameters by those exact names.
                var finalizer = typeof(HeadlessPatches).GetMethod("Universal_Finalizer",
                    BindingFlags.Static | BindingFlags.NonPublic);

                // DeclaredOnly limits the pass to the type's own instance methods, so inherited
                // base-class members are not wrapped through this type.
                var methods = targetType.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

                int count = 0;
                foreach (var method in methods)
                {
                    // Abstract methods have no body to wrap, and special-name methods such as
                    // property and event accessors or operators are left out, so the model's
                    // properties keep throwing normally.
                    if (method.IsAbstract || method.IsSpecialName) continue;
                    try
                    {
                        // Each method sits in its own try, so one rejected target only bumps
                        // failed and the loop continues with the rest.
                        harmony.Patch(method, finalizer: new HarmonyMethod(finalizer));
                        patched++;
                        count++;
                    }
                    catch { failed++; }
                }
                // count is this type's share only, while patched keeps accumulating across all
                // steps.
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] Finalizer on {targetType.Name}: {count} methods",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
            }
            catch (Exception ex)
            {
                // Reached only when reflection over the type itself throws; this path logs but
                // does not add to failed.
                Debug.Print($"[HeadlessCampaignServer] ERROR finalizer {targetType.Name}: {ex.Message}",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
            }
        }

        /// <summary>
        /// Universal finalizer: swallows NullReference, DivideByZero, InvalidOperation and
        /// ArgumentNull exceptions from any patched method; other exceptions pass through.
        /// </summary>
        private static Exception Universal_Finalizer(Exception __exception, MethodBase __originalMethod)
        {
            // Harmony calls a finalizer whether or not the original threw; on a normal return
            // __exception is null and is handed back unchanged.
            if (__exception != null)
            {
                // Swallow common crash types from model methods during headless
                if (__exception is NullReferenceException ||
                    __exception is DivideByZeroException ||
                    __exception is InvalidOperationException ||
                    __exception is ArgumentNullException)
                {
                    // Returning null marks the exception handled, and since __result is never
                    // assigned here the caller gets the method's default return value. Because the
                    // test uses is, subclasses such as ObjectDisposedException are swallowed as
                    // well, while other ArgumentException types are not.
                    return null; // Suppress
                }
            }
            // Any other exception type is returned, and Harmony rethrows it to the caller.
            return __exception;
        }

        // ========================================================================
        // PATHFINDING PATCHES
        // ========================================================================

        private static void PatchGetDistance_Settlement(Harmony harmony, ref int patched, ref int failed)
        {
            try
            {
                // Matching is by shape rather than exact signature: the first GetDistance with at
                // least five parameters whose first two are Settlement is taken, and the loop
                // stops there.
                var modelType = typeof(DefaultMapDistanceModel);
                MethodInfo method = null;
                // Without DeclaredOnly this also sees public and protected GetDistance methods
                // inherited from base classes.
                foreach (var m in modelType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name != "GetDistance") continue;
                    var p = m.GetParameters();
                    if (p.Length >= 5 && p[0].ParameterType == typeof(Settlement) && p[1].ParameterType == typeof(Settlement))
                    {
                        method = m;
                        break;
                    }
                }
                // A missing target counts as one failure and leaves the original distance logic
                // untouched.
                if (method == null)
                {
                    TaleWorlds.Library.Debug.Print("[HeadlessCampaignServer] GetDistance(Settlement,Settlement) not found",
                        0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                    failed++;
                    return;
                }
                // The prefix returns false, so it replaces the original computation entirely
                // rather than adjusting its result.
                var prefix = typeof(HeadlessPatches).GetMethod("GetDistance_Settlement_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                TaleWorlds.Library.Debug.Print("[HeadlessCampaignServer] GetDistance(Settlement,Settlement) patched OK",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                patched++;
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] ERROR patching GetDistance(Settlement): {ex.Message}",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                failed++;
            }
        }

        /// <summary>
        /// Harmony injects fromSettlement and toSettlement by matching these names to the
        /// original's parameter names, so they must stay identical; the original's other parameters
        /// are ignored. For example, (0,0) to (30,40) is 50, multiplied by 1.3 to give 65.
        /// </summary>
        private static bool GetDistance_Settlement_Prefix(Settlement fromSettlement, Settlement toSettlement, ref float __result)
        {
            try
            {
                // Nulls are checked here, before EuclideanDistance, so its float.MaxValue sentinel
                // is never multiplied by 1.3, which would overflow to infinity.
                if (fromSettlement == null || toSettlement == null) { __result = float.MaxValue; return false; }
                __result = EuclideanDistance(fromSettlement, toSettlement) * PATH_MULTIPLIER;
            }
            catch { __result = 100f; }
            // Every path returns false, so the original never runs, including after the fallback
            // of 100 when reading a position throws.
            return false;
        }

        /// <summary>
        /// Same search as the settlement variant, but for the overload that starts with MobileParty
        /// and Settlement and has four or more parameters.
        /// </summary>
        private static void PatchGetDistance_MobileParty(Harmony harmony, ref int patched, ref int failed)
        {
            try
            {
                var modelType = typeof(DefaultMapDistanceModel);
                MethodInfo method = null;
                foreach (var m in modelType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name != "GetDistance") continue;
                    var p = m.GetParameters();
                    // The first overload matching this shape wins; PatchAllGetDistanceOverloads
                    // skips the same shape so it does not overwrite this choice.
                    if (p.Length >= 4 && p[0].ParameterType == typeof(MobileParty) && p[1].ParameterType == typeof(Settlement))
                    {
                        method = m;
                        break;
                    }
                }
                if (method == null)
                {
                    TaleWorlds.Library.Debug.Print("[HeadlessCampaignServer] GetDistance(MobileParty,Settlement) not found",
                        0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                    failed++;
                    return;
                }
                var prefix = typeof(HeadlessPatches).GetMethod("GetDistance_MobileParty_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                TaleWorlds.Library.Debug.Print("[HeadlessCampaignServer] GetDistance(MobileParty,Settlement) patched OK",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                patched++;
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] ERROR patching GetDistance(MobileParty): {ex.Message}",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                failed++;
            }
        }

        /// <summary>
        /// Computes the same scaled straight-line distance inline from the party's map position,
        /// because EuclideanDistance accepts only settlements; the parameter names again bind by
        /// name to the original's.
        /// </summary>
        private static bool GetDistance_MobileParty_Prefix(MobileParty fromMobileParty, Settlement toSettlement, ref float __result)
        {
            try
            {
                // A null party or settlement gives float.MaxValue, which is not scaled, so it
                // stays finite.
                if (fromMobileParty == null || toSettlement == null) { __result = float.MaxValue; return false; }
                Vec2 fp = fromMobileParty.GetPosition2D;
                Vec2 tp = toSettlement.GetPosition2D;
                // Example: party at (10,10) and settlement at (40,50) give dx 30 and dy 40, a
                // distance of 50, and a result of 65.
                float dx = tp.x - fp.x, dy = tp.y - fp.y;
                __result = MathF.Sqrt(dx * dx + dy * dy) * PATH_MULTIPLIER;
            }
            catch { __result = 100f; }
            return false;
        }

        /// <summary>
        /// Patch GetNeighborsOfFortification to only include fortified settlements
        /// within NEIGHBOR_DISTANCE.
        /// </summary>
        private static void PatchGetNeighborsOfFortification(Harmony harmony, ref int patched, ref int failed)
        {
            try
            {
                // Unlike the GetDistance searches, this takes the first method with the name
                // regardless of its parameters.
                var modelType = typeof(DefaultMapDistanceModel);
                MethodInfo method = null;
                foreach (var m in modelType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name == "GetNeighborsOfFortification") { method = m; break; }
                }
                if (method == null)
                {
                    TaleWorlds.Library.Debug.Print("[HeadlessCampaignServer] GetNeighborsOfFortification not found",
                        0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                    failed++;
                    return;
                }
                // The prefix binds the original's town argument by its name, town.
                var prefix = typeof(HeadlessPatches).GetMethod("GetNeighborsOfFortification_Prefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                TaleWorlds.Library.Debug.Print("[HeadlessCampaignServer] GetNeighborsOfFortification patched OK",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                patched++;
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] ERROR patching GetNeighborsOfFortification: {ex.Message}",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                failed++;
            }
        }

        /// <summary>
        /// Replaces the original neighbor list with a linear scan over every settlement on each
        /// call, building a fresh list each time. The result is non-null on every path: empty for a
        /// missing town or on error.
        /// </summary>
        private static bool GetNeighborsOfFortification_Prefix(Town town, ref MBReadOnlyList<Settlement> __result)
        {
            try
            {
                // Covers both a null town and a town without a settlement in one null-conditional
                // test.
                if (town?.Settlement == null)
                {
                    __result = new MBReadOnlyList<Settlement>(new MBList<Settlement>());
                    return false;
                }
                // townPos is not read afterwards; distance is measured through EuclideanDistance.
                Vec2 townPos = town.Settlement.GetPosition2D;
                MBList<Settlement> closeList = new MBList<Settlement>();
                // The IsFortification test keeps only fortified candidates, and the reference
                // check drops the town's own settlement, which would otherwise match at distance
                // zero.
                foreach (Settlement candidate in Settlement.All)
                {
                    // With a radius of 150, a fortification offset (90,120) is exactly 150 away
                    // and kept, while one at (90,121) is about 150.8 away and dropped.
                    if (candidate != town.Settlement &&
                        candidate.IsFortification &&
                        EuclideanDistance(town.Settlement, candidate) <= NEIGHBOR_DISTANCE)
                    {
                        closeList.Add(candidate);
                    }
                }
                // Wrapped as MBReadOnlyList to match the return type that __result is declared
                // with.
                __result = new MBReadOnlyList<Settlement>(closeList);
            }
            catch (Exception ex)
            {
                Debug.Print($"[HeadlessCampaignServer] GetNeighborsOfFortification error: {ex.Message}",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                // Errors yield no neighbors rather than falling back to the original, because the
                // prefix still returns false below.
                __result = new MBReadOnlyList<Settlement>(new MBList<Settlement>());
            }
            return false; // Skip original
        }

        // ========================================================================
        // MAPSCREEN / VISUAL SUPPRESSION PATCHES
        // ========================================================================

        /// <summary>
        /// Skip the MapScreen and MapCursor constructors and every declared MapScreen method
        /// with a prefix that returns false; put the universal finalizer on the methods of
        /// MapCursor, MapScene and MapView.
        /// </summary>
        private static void PatchMapScreenVisuals(Harmony harmony, ref int patched, ref int failed)
        {
            // Both patch methods are resolved before the try; the same no-argument prefix skips
            // constructors and methods alike.
            var skipPrefix = typeof(HeadlessPatches).GetMethod("SkipMethod_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
            var universalFinalizer = typeof(HeadlessPatches).GetMethod("Universal_Finalizer", BindingFlags.Static | BindingFlags.NonPublic);

            try
            {
                // --- MapScreen ---
                var mapScreenType = AccessTools.TypeByName("SandBox.View.Map.MapScreen");
                // Types are resolved by full name at run time. A missing MapScreen counts as one
                // failure, while a missing MapCursor, MapScene or MapView is skipped without
                // counting.
                if (mapScreenType != null)
                {
                    // Skip constructors
                    foreach (var ctor in mapScreenType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        try
                        {
                            // A false-returning prefix on a constructor skips its body, so a
                            // MapScreen that still gets created keeps every field at its default.
                            harmony.Patch(ctor, prefix: new HarmonyMethod(skipPrefix));
                            TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] MapScreen constructor patched (skip), params={ctor.GetParameters().Length}",
                                0, Debug.DebugColor.White, 17592186044416UL);
                            patched++;
                        }
                        catch (Exception ex)
                        {
                            TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] MapScreen ctor patch failed: {ex.Message}",
                                0, Debug.DebugColor.White, 17592186044416UL);
                            failed++;
                        }
                    }

                    // Skip every declared MapScreen method
                    var methods = mapScreenType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    int skipped = 0;
                    foreach (var m in methods)
                    {
                        // Unlike the finalizer passes, special-name methods are included here, so
                        // MapScreen property getters also return their type's default value.
                        if (m.IsAbstract) continue;
                        try
                        {
                            // Every skipped method that returns a value hands its default (null,
                            // zero or false) back to the caller.
                            harmony.Patch(m, prefix: new HarmonyMethod(skipPrefix));
                            skipped++;
                            patched++;
                        }
                        catch { failed++; }
                    }
                    TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] MapScreen methods skipped: {skipped}",
                        0, Debug.DebugColor.White, 17592186044416UL);
                }
                else
                {
                    TaleWorlds.Library.Debug.Print("[HeadlessCampaignServer] MapScreen type not found", 0, Debug.DebugColor.White, 17592186044416UL);
                    failed++;
                }

                // --- MapCursor ---
                var mapCursorType = AccessTools.TypeByName("SandBox.View.Map.MapCursor");
                // MapCursor construction is skipped as for MapScreen, but its methods keep running
                // under the finalizer, so code that reads fields the constructor would have set
                // can throw and be swallowed.
                if (mapCursorType != null)
                {
                    // Skip constructors
                    foreach (var ctor in mapCursorType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        try
                        {
                            harmony.Patch(ctor, prefix: new HarmonyMethod(skipPrefix));
                            patched++;
                        }
                        catch { failed++; }
                    }
                    // Finalizer on all declared methods
                    int cursorCount = 0;
                    // Accessors are included here because there is no IsSpecialName filter.
                    foreach (var m in mapCursorType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (m.IsAbstract) continue;
                        // The finalizer skips nothing: the original bodies still run.
                        try { harmony.Patch(m, finalizer: new HarmonyMethod(universalFinalizer)); cursorCount++; patched++; }
                        catch { failed++; }
                    }
                    if (cursorCount > 0) TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] MapCursor finalizer: {cursorCount} methods",
                        0, Debug.DebugColor.White, 17592186044416UL);
                }

                // --- MapScene (non-abstract, non-special-name methods) ---
                var mapSceneType = AccessTools.TypeByName("SandBox.View.Map.MapScene");
                // MapScene uses the same filter as PatchAllWithFinalizer, leaving its accessors
                // unwrapped; MapView below wraps its accessors too.
                if (mapSceneType != null)
                {
                    int sceneCount = 0;
                    foreach (var m in mapSceneType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (m.IsAbstract || m.IsSpecialName) continue;
                        try { harmony.Patch(m, finalizer: new HarmonyMethod(universalFinalizer)); sceneCount++; patched++; }
                        catch { failed++; }
                    }
                    if (sceneCount > 0) TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] MapScene finalizer: {sceneCount} methods", 0, Debug.DebugColor.White, 17592186044416UL);
                }

                // --- MapView (all non-abstract methods) ---
                var mapViewType = AccessTools.TypeByName("SandBox.View.Map.MapView");
                if (mapViewType != null)
                {
                    int viewCount = 0;
                    foreach (var m in mapViewType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (m.IsAbstract) continue;
                        try { harmony.Patch(m, finalizer: new HarmonyMethod(universalFinalizer)); viewCount++; patched++; }
                        catch { failed++; }
                    }
                    if (viewCount > 0) TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] MapView finalizer: {viewCount} methods", 0, Debug.DebugColor.White, 17592186044416UL);
                }
            }
            catch (Exception ex)
            {
                // Only errors outside the per-target tries land here, such as a failing type
                // lookup; anything patched before the error stays patched.
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] ERROR patching MapScreen visuals: {ex.Message}",
                    0, Debug.DebugColor.White, 17592186044416UL);
                failed++;
            }
        }

        /// <summary>
        /// Declares no parameters, so Harmony can attach it to any method or constructor regardless
        /// of signature.
        /// </summary>
        private static bool SkipMethod_Prefix()
        {
            // Returning false skips the original method body entirely.
            return false;
        }

        // ========================================================================
        // ENGINE / SCREENSYSTEM PATCHES
        // ========================================================================

        private static void PatchScreenSystemUpdate(Harmony harmony, ref int patched, ref int failed)
        {
            // Uses the same finalizer as the model passes; counts are kept locally and merged into
            // the caller's totals at the end.
            var universalFinalizer = typeof(HeadlessPatches).GetMethod("Universal_Finalizer", BindingFlags.Static | BindingFlags.NonPublic);
            int screenPatched = 0, screenFailed = 0;
            BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // staticBf keeps Instance as well, so the two manager types get both their static and
            // instance declared methods, while ScreenBase and ScreenLayer get only instance ones.
            BindingFlags staticBf = bf | BindingFlags.Static;

            // Each type is looked up by full name; an absent type is only logged and is not
            // counted as failed.
            PatchAllMethodsOnType(harmony, "TaleWorlds.Engine.EngineScreenManager", "EngineScreenManager", staticBf, universalFinalizer, ref screenPatched, ref screenFailed);
            PatchAllMethodsOnType(harmony, "TaleWorlds.ScreenSystem.ScreenManager", "ScreenManager", staticBf, universalFinalizer, ref screenPatched, ref screenFailed);
            PatchAllMethodsOnType(harmony, "TaleWorlds.ScreenSystem.ScreenBase", "ScreenBase", bf, universalFinalizer, ref screenPatched, ref screenFailed);
            PatchAllMethodsOnType(harmony, "TaleWorlds.ScreenSystem.ScreenLayer", "ScreenLayer", bf, universalFinalizer, ref screenPatched, ref screenFailed);

            // ---- EngineCallbacksGenerated: finalizer on every callback whose
            //      name contains "Screen". ----
            try
            {
                var callbacksType = AccessTools.TypeByName("ManagedCallbacks.EngineCallbacksGenerated");
                if (callbacksType != null)
                {
                    int callbackCount = 0;
                    // The flags include DeclaredOnly, so only callbacks defined on this type
                    // itself are considered.
                    foreach (var m in callbacksType.GetMethods(staticBf))
                    {
                        // Case-sensitive substring match: only callbacks whose names contain
                        // exactly "Screen" are wrapped, and the rest run unpatched.
                        if (!m.Name.Contains("Screen")) continue;
                        try { harmony.Patch(m, finalizer: new HarmonyMethod(universalFinalizer)); callbackCount++; screenPatched++; }
                        catch { screenFailed++; }
                    }
                    TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] EngineCallbacksGenerated screen callbacks: {callbackCount} patched",
                        0, Debug.DebugColor.White, 17592186044416UL);
                }
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] Callbacks patch error: {ex.Message}",
                    0, Debug.DebugColor.White, 17592186044416UL);
                screenFailed++;
            }

            // Merged even when the callbacks step threw, so counts from the earlier types are
            // kept.
            patched += screenPatched;
            failed += screenFailed;
        }

        /// <summary>
        /// Patch every non-abstract method on a type, found with the given flags, with a finalizer.
        /// </summary>
        private static void PatchAllMethodsOnType(Harmony harmony, string typeName, string label, BindingFlags flags, MethodInfo finalizer, ref int patched, ref int failed)
        {
            try
            {
                var type = AccessTools.TypeByName(typeName);
                if (type == null) { TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] {label}: type not found", 0, Debug.DebugColor.White, 17592186044416UL); return; }
                int n = 0;
                // The caller's flags decide whether static, instance or both kinds of declared
                // methods are wrapped.
                foreach (var m in type.GetMethods(flags))
                {
                    if (m.IsAbstract) continue;
                    try { harmony.Patch(m, finalizer: new HarmonyMethod(finalizer)); n++; patched++; }
                    catch { failed++; }
                }
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] {label}: {n} methods patched (finalizer)", 0, Debug.DebugColor.White, 17592186044416UL);
            }
            catch (Exception ex)
            {
                // A reflection error here does count as one failure, unlike a type that is simply
                // missing.
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] {label} error: {ex.Message}", 0, Debug.DebugColor.White, 17592186044416UL);
                failed++;
            }
        }

        // ========================================================================
        // ANY REMAINING MODEL GETDISTANCE OVERLOADS
        // This catches any GetDistance overload not handled above.
        // ========================================================================

        private static void PatchAllGetDistanceOverloads(Harmony harmony, ref int patched, ref int failed)
        {
            try
            {
                // Runs after steps one and two. The skip tests below repeat their search shapes so
                // those overloads keep the scaled straight-line prefixes instead of this fixed
                // fallback.
                var modelType = typeof(DefaultMapDistanceModel);
                var prefix = typeof(HeadlessPatches).GetMethod("GetDistance_Universal_Prefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                int overloads = 0;
                foreach (var method in modelType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.Name != "GetDistance") continue;
                    // Only overloads declared on DefaultMapDistanceModel itself are taken;
                    // inherited GetDistance methods that the flags also return are left alone.
                    if (method.DeclaringType != modelType) continue;
                    var parms = method.GetParameters();
                    // Only patch the ones not already patched above
                    if (parms.Length >= 5 &&
                        parms[0].ParameterType == typeof(Settlement) &&
                        parms[1].ParameterType == typeof(Settlement)) continue; // handled above
                    if (parms.Length >= 4 &&
                        parms[0].ParameterType == typeof(MobileParty) &&
                        parms[1].ParameterType == typeof(Settlement)) continue; // handled above
                    try
                    {
                        harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                        overloads++; patched++;
                    }
                    catch { failed++; }
                }
                // Nothing is logged when every overload was already handled by the earlier steps.
                if (overloads > 0)
                {
                    TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] Additional GetDistance overloads patched: {overloads}",
                        0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-method try are logged here but not added to failed.
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] ERROR patching GetDistance overloads: {ex.Message}",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
            }
        }

        /// <summary>
        /// Binds none of the original's arguments, so it fits any overload; every call it
        /// intercepts returns 100 whatever the inputs, which makes all such distances equal.
        /// </summary>
        private static bool GetDistance_Universal_Prefix(ref float __result)
        {
            __result = 100f; // safe fallback distance
            return false;
        }

        #region Weather Model Suppression / Crash Prevention

        private static void PatchWeatherModel(Harmony harmony, ref int patched, ref int failed)
        {
            try
            {
                var weatherModelType = typeof(DefaultMapWeatherModel);
                // Records whether the loop patched the getter, so the fallback below does not
                // attach the prefix a second time.
                bool getterPatched = false;
                // Without DeclaredOnly this includes public and protected base-class methods.
                // Every method named GetWeatherEventInPosition gets the prefix, so all overloads
                // of that name are covered.
                foreach (var m in weatherModelType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    try
                    {
                        if (m.Name == "get_WeatherUpdateFrequency")
                        {
                            var prefix = typeof(HeadlessPatches).GetMethod("WeatherUpdateFrequency_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                            harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                            TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] {m.Name} patched OK (DeclaringType={m.DeclaringType.Name})",
                                0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                            patched++;
                            getterPatched = true;
                        }
                        else if (m.Name == "GetWeatherEventInPosition")
                        {
                            var prefix = typeof(HeadlessPatches).GetMethod("GetWeatherEventInPosition_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                            harmony.Patch(m, prefix: new HarmonyMethod(prefix));
                            TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] {m.Name} patched OK",
                                0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                            patched++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one method is logged and counted, and the loop carries on
                        // with the remaining methods.
                        TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] Weather patch skip {m.Name}: {ex.Message}",
                            0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                        failed++;
                    }
                }

                // AccessTools fallback for the getter, when the loop above did not patch it
                var getter = AccessTools.Method(weatherModelType, "get_WeatherUpdateFrequency");
                // Runs when the loop found no getter, or found one whose patch threw and left
                // getterPatched false.
                if (getter != null && !getterPatched)
                {
                    try
                    {
                        var prefix = typeof(HeadlessPatches).GetMethod("WeatherUpdateFrequency_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                        harmony.Patch(getter, prefix: new HarmonyMethod(prefix));
                        TaleWorlds.Library.Debug.Print("[HeadlessCampaignServer] WeatherUpdateFrequency via AccessTools OK",
                            0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                        patched++;
                    }
                    catch { failed++; }
                }
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[HeadlessCampaignServer] ERROR patching weather model: {ex.Message}",
                    0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
                failed++;
            }
        }

        /// <summary>
        /// The original getter never runs; every caller sees a fixed interval of six campaign
        /// hours.
        /// </summary>
        private static bool WeatherUpdateFrequency_Prefix(ref CampaignTime __result)
        {
            // Fixed six-hour weather update interval
            __result = CampaignTime.Hours(6f);
            return false; // skip original
        }

        /// <summary>
        /// Ignores any position arguments and skips the original for every overload it was attached
        /// to.
        /// </summary>
        private static bool GetWeatherEventInPosition_Prefix(ref object __result)
        {
            // No weather event
            __result = null;
            return false; // skip original
        }

        #endregion

        /// <summary>
        /// Helper: Euclidean distance between two settlement positions.
        /// </summary>
        public static float EuclideanDistance(Settlement a, Settlement b)
        {
            // Null input gives float.MaxValue, which the neighbor scan then treats as beyond
            // NEIGHBOR_DISTANCE. Only 2D map positions are compared.
            if (a == null || b == null) return float.MaxValue;
            Vec2 ap = a.GetPosition2D;
            Vec2 bp = b.GetPosition2D;
            float dx = bp.x - ap.x, dy = bp.y - ap.y;
            // Returned unscaled, e.g. 50 for (0,0) to (30,40); the GetDistance prefixes apply
            // PATH_MULTIPLIER themselves, while the neighbor test uses this value directly.
            return MathF.Sqrt(dx * dx + dy * dy);
        }
    }
}
