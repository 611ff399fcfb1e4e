/*
 * Loads a HeadlessMapScene into static state and runs diagnostic navmesh queries against it,
 * printing results on screen and to the debug log. Initialize must succeed before any query: each
 * query method calls EnsureLoaded, which refuses to run until _isLoaded is true, and Unload
 * destroys the scene and clears that flag again. TestPathfinding turns two map points into navmesh
 * faces, checks both are valid, asks the scene for a path and times that call.
 * TestPathToSettlement finds a settlement by name and feeds the main party's position and the
 * settlement's position into TestPathfinding. CompareWithNative runs the same path query and also
 * prints the terrain type of both end faces.
 */
using System;
using System.Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Debug = TaleWorlds.Library.Debug;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Test pathfinding with HeadlessMapScene.
    /// </summary>
    public static class HeadlessPathfindingTest
    {
        /// <summary>
        /// Shared by every method. It is assigned from the start of Initialize until Unload, and it
        /// stays assigned without _isLoaded being true when Load throws.
        /// </summary>
        private static HeadlessMapScene _testMapScene;
        /// <summary>
        /// Set only after Load returns, so queries never run against a scene whose loading failed.
        /// Unload resets it.
        /// </summary>
        private static bool _isLoaded = false;
        
        /// <summary>
        /// Initialize HeadlessMapScene for testing.
        /// </summary>
        public static bool Initialize()
        {
            // A second call returns true without loading again, so the existing scene and its
            // navmesh are reused until Unload.
            if (_isLoaded)
            {
                ShowMessage("HeadlessMapScene already loaded.", Colors.Yellow);
                return true;
            }
            
            try
            {
                ShowMessage("Loading HeadlessMapScene for testing...", Colors.Cyan);
                // The timing covers both constructing the scene and Load.
                var sw = Stopwatch.StartNew();
                
                _testMapScene = new HeadlessMapScene();
                _testMapScene.Load();
                
                sw.Stop();
                _isLoaded = true;
                
                // Load time, face count and bounds are printed only when loading succeeded.
                ShowMessage($"HeadlessMapScene loaded in {sw.ElapsedMilliseconds}ms", Colors.Green);
                
                // Show some stats
                int faces = _testMapScene.GetNumberOfNavigationMeshFaces();
                _testMapScene.GetMapBorders(out Vec2 min, out Vec2 max, out float maxHeight);
                
                ShowMessage($"NavMesh: {faces} faces", Colors.Green);
                ShowMessage($"Map bounds: ({min.x:F0}, {min.y:F0}) to ({max.x:F0}, {max.y:F0})", Colors.Green);
                
                return true;
            }
            catch (Exception ex)
            {
                // On failure the method returns false and leaves _isLoaded false, so EnsureLoaded
                // keeps blocking queries. The full exception with its stack trace goes only to the
                // debug log.
                ShowMessage($"ERROR loading HeadlessMapScene: {ex.Message}", Colors.Red);
                Debug.Print($"[HeadlessTest] Error: {ex}");
                return false;
            }
        }
        
        /// <summary>
        /// Test pathfinding between two positions.
        /// </summary>
        public static void TestPathfinding(Vec2 from, Vec2 to)
        {
            if (!EnsureLoaded())
            {
                return;
            }
            
            try
            {
                ShowMessage($"Testing path: ({from.x:F1}, {from.y:F1}) -> ({to.x:F1}, {to.y:F1})", Colors.Cyan);
                
                // Find faces
                var fromVec = new CampaignVec2(from, true);
                var toVec = new CampaignVec2(to, true);
                
                // Face records are looked up before validation and their indices are printed
                // either way, so an off-mesh point still shows the index the scene returned.
                var faceStart = _testMapScene.GetFaceIndex(fromVec);
                var faceEnd = _testMapScene.GetFaceIndex(toVec);
                
                ShowMessage($"Start face: {faceStart.FaceIndex}, End face: {faceEnd.FaceIndex}", Colors.White);
                
                // Both ends must lie on a valid face. The start is checked first, so when both are
                // off the mesh only the start error appears.
                if (!faceStart.IsValid())
                {
                    ShowMessage("ERROR: Start position not on NavMesh!", Colors.Red);
                    return;
                }
                
                if (!faceEnd.IsValid())
                {
                    ShowMessage("ERROR: End position not on NavMesh!", Colors.Red);
                    return;
                }
                
                // Create navigation path
                var path = new NavigationPath();
                
                // The stopwatch brackets only the path query, not the face lookups, so the
                // reported milliseconds are search time alone.
                var sw = Stopwatch.StartNew();
                
                // The bool result alone decides success; the call fills path in place rather than
                // returning it.
                bool found = _testMapScene.GetPathBetweenAIFaces(
                    faceStart, 
                    faceEnd, 
                    from, 
                    to, 
                    0f,      // agentRadius
                    path,    // outputPath
                    null,    // forbiddenTerrains
                    1f,      // speedLimit multiplier
                    1,       // agentIslandIndex
                    1        // navMeshDrivenAgentIslandIndex
                );
                
                sw.Stop();
                
                if (found)
                {
                    ShowMessage($"Path FOUND in {sw.ElapsedMilliseconds}ms", Colors.Green);
                    ShowMessage($"Path points: {path.Size}", Colors.Green);
                    
                    // A found path may still hold no points, so indexing is guarded. With Size 3,
                    // the first point is PathPoints[0] and the last is PathPoints[2].
                    if (path.Size > 0)
                    {
                        var first = path.PathPoints[0];
                        var last = path.PathPoints[path.Size - 1];
                        ShowMessage($"First point: ({first.x:F1}, {first.y:F1})", Colors.White);
                        ShowMessage($"Last point: ({last.x:F1}, {last.y:F1})", Colors.White);
                    }
                }
                else
                {
                    ShowMessage($"Path NOT FOUND (took {sw.ElapsedMilliseconds}ms)", Colors.Yellow);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported and swallowed, so a failing query does not escape to the
                // command that called it.
                ShowMessage($"ERROR in pathfinding: {ex.Message}", Colors.Red);
                Debug.Print($"[HeadlessTest] Pathfinding error: {ex}");
            }
        }
        
        /// <summary>
        /// Test pathfinding to a named settlement.
        /// </summary>
        public static void TestPathToSettlement(string settlementName)
        {
            if (!EnsureLoaded())
            {
                return;
            }
            
            // Both the campaign and the main party are required, because the start point is the
            // main party's position.
            if (Campaign.Current == null || MobileParty.MainParty == null)
            {
                ShowMessage("ERROR: No active campaign!", Colors.Red);
                return;
            }
            
            try
            {
                // Find settlement
                Settlement target = null;
                // Matching is a case-insensitive substring test, and the first hit in
                // Settlement.All order wins. For example, "ton" picks whichever listed settlement
                // first has "ton" in its name, and an empty string matches the very first
                // settlement.
                foreach (var s in Settlement.All)
                {
                    // A null settlementName throws here and is caught below as a plain error
                    // message.
                    if (s.Name.ToString().ToLower().Contains(settlementName.ToLower()))
                    {
                        target = s;
                        break;
                    }
                }
                
                if (target == null)
                {
                    ShowMessage($"Settlement '{settlementName}' not found!", Colors.Red);
                    return;
                }
                
                // Both ends are current 2D positions read at the moment of the call.
                var from = MobileParty.MainParty.GetPosition2D;
                var to = target.GetPosition2D;
                
                ShowMessage($"Player position: ({from.x:F1}, {from.y:F1})", Colors.Cyan);
                ShowMessage($"Target: {target.Name} at ({to.x:F1}, {to.y:F1})", Colors.Cyan);
                
                // TestPathfinding repeats the load check and has its own catch, so errors from the
                // path query are reported there and not by this method's handler.
                TestPathfinding(from, to);
            }
            catch (Exception ex)
            {
                ShowMessage($"ERROR: {ex.Message}", Colors.Red);
            }
        }
        
        /// <summary>
        /// Detailed HeadlessMapScene pathfinding test including terrain types.
        /// </summary>
        public static void CompareWithNative(Vec2 from, Vec2 to)
        {
            if (!EnsureLoaded())
            {
                return;
            }
            
            try
            {
                ShowMessage("=== HEADLESS PATHFINDING TEST ===", Colors.Magenta);
                ShowMessage($"From: ({from.x:F1}, {from.y:F1}) To: ({to.x:F1}, {to.y:F1})", Colors.White);
                
                // Find faces
                var fromVec = new CampaignVec2(from, true);
                var toVec = new CampaignVec2(to, true);
                
                var faceStart = _testMapScene.GetFaceIndex(fromVec);
                var faceEnd = _testMapScene.GetFaceIndex(toVec);
                
                ShowMessage($"Start face: {faceStart.FaceIndex}, End face: {faceEnd.FaceIndex}", Colors.White);
                
                if (!faceStart.IsValid())
                {
                    ShowMessage("ERROR: Start position not on NavMesh!", Colors.Red);
                    return;
                }
                if (!faceEnd.IsValid())
                {
                    ShowMessage("ERROR: End position not on NavMesh!", Colors.Red);
                    return;
                }
                
                // Get terrain types
                var terrainStart = _testMapScene.GetFaceTerrainType(faceStart);
                // Terrain types are read only from faces that already passed validation, so they
                // appear only when both ends lie on the navmesh.
                var terrainEnd = _testMapScene.GetFaceTerrainType(faceEnd);
                ShowMessage($"Terrain: {terrainStart} -> {terrainEnd}", Colors.White);
                
                // Create path
                var path = new NavigationPath();
                
                var sw = Stopwatch.StartNew();
                
                // The arguments match those in TestPathfinding, so the two methods differ only in
                // the terrain line and the report layout.
                bool found = _testMapScene.GetPathBetweenAIFaces(
                    faceStart, faceEnd, from, to, 
                    0f, path, null, 1f, 1, 1
                );
                
                sw.Stop();
                
                if (found)
                {
                    ShowMessage($"=== PATH FOUND ===", Colors.Green);
                    ShowMessage($"Points: {path.Size}", Colors.Green);
                    ShowMessage($"Time: {sw.ElapsedMilliseconds}ms", Colors.Green);
                    
                    if (path.Size > 0)
                    {
                        var first = path.PathPoints[0];
                        var last = path.PathPoints[path.Size - 1];
                        ShowMessage($"Start: ({first.x:F1}, {first.y:F1})", Colors.White);
                        ShowMessage($"End: ({last.x:F1}, {last.y:F1})", Colors.White);
                    }
                }
                else
                {
                    ShowMessage($"=== NO PATH FOUND ===", Colors.Yellow);
                    ShowMessage($"Time: {sw.ElapsedMilliseconds}ms", Colors.Yellow);
                }
            }
            catch (Exception ex)
            {
                ShowMessage($"ERROR: {ex.Message}", Colors.Red);
                Debug.Print($"[HeadlessTest] Error: {ex}");
            }
        }
        
        /// <summary>
        /// Test terrain type lookup.
        /// </summary>
        public static void TestTerrainType(Vec2 pos)
        {
            if (!EnsureLoaded())
            {
                return;
            }
            
            // There is no try/catch here, so exceptions from the scene reach the caller. Terrain
            // is looked up by position, and the face is fetched separately and printed without an
            // IsValid check.
            var posVec = new CampaignVec2(pos, true);
            var terrain = _testMapScene.GetTerrainTypeAtPosition(posVec);
            var face = _testMapScene.GetFaceIndex(posVec);
            
            ShowMessage($"Position: ({pos.x:F1}, {pos.y:F1})", Colors.Cyan);
            ShowMessage($"Face: {face.FaceIndex}", Colors.White);
            ShowMessage($"Terrain: {terrain}", Colors.Green);
        }
        
        /// <summary>
        /// Show HeadlessMapScene status.
        /// </summary>
        public static void ShowStatus()
        {
            ShowMessage("=== HeadlessMapScene Status ===", Colors.Cyan);
            ShowMessage($"Loaded: {_isLoaded}", _isLoaded ? Colors.Green : Colors.Yellow);
            
            // Scene queries run only while loaded; before Initialize, only the Loaded line is
            // printed.
            if (_isLoaded)
            {
                int faces = _testMapScene.GetNumberOfNavigationMeshFaces();
                _testMapScene.GetMapBorders(out Vec2 min, out Vec2 max, out float maxHeight);
                
                ShowMessage($"Faces: {faces}", Colors.White);
                ShowMessage($"Bounds: ({min.x:F0}, {min.y:F0}) to ({max.x:F0}, {max.y:F0})", Colors.White);
            }
        }
        
        /// <summary>
        /// Unload HeadlessMapScene.
        /// </summary>
        public static void Unload()
        {
            // Destroy runs whenever a scene object exists, including one left behind by a failed
            // Load.
            if (_testMapScene != null)
            {
                _testMapScene.Destroy();
                _testMapScene = null;
            }
            // The flag is cleared even when no scene existed, so every query needs Initialize
            // again afterwards.
            _isLoaded = false;
            ShowMessage("HeadlessMapScene unloaded.", Colors.Yellow);
        }
        
        /// <summary>
        /// Returns false and prints a hint when nothing is loaded; every query method returns at
        /// once on false.
        /// </summary>
        private static bool EnsureLoaded()
        {
            if (!_isLoaded)
            {
                ShowMessage("HeadlessMapScene not loaded. Use /headless_init first.", Colors.Yellow);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Each message goes both to the in-game message log and to Debug.Print with a
        /// [HeadlessTest] prefix.
        /// </summary>
        private static void ShowMessage(string msg, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(msg, color));
            Debug.Print($"[HeadlessTest] {msg}");
        }
    }
}
