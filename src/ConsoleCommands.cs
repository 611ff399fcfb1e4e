/*
 * Registers developer console commands under the headless group that turn text arguments into
 * calls on HeadlessPathfindingTest for setup, status, pathfinding, terrain and comparison checks.
 * Each command returns a short string to the console, while the detailed results appear as in-game
 * messages from the called method. The coordinate commands share one pattern: check the argument
 * count, parse floats, build Vec2 values, then turn any exception into an error string. The help
 * text suggests running init first, but none of the commands check that init has run, and unload
 * can be called at any time.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using HarmonyLib;

namespace HeadlessCampaignServer
{
    /// <summary>
    /// Console commands for headless server management.
    /// </summary>
    public static class ConsoleCommands
    {
        /// <summary>
        /// headless.init - Initialize the headless server
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("init", "headless")]
        public static string InitHeadless(List<string> args)
        {
            // Initialize HeadlessMapScene
            var result = HeadlessPathfindingTest.Initialize();
            // Initialize reports success as a bool, and false becomes a failure message rather
            // than an exception.
            if (!result)
                return "Failed to initialize HeadlessMapScene.";
            
            return "HeadlessMapScene initialized successfully.";
        }
        
        /// <summary>
        /// headless.status - Show server status
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("status", "headless")]
        public static string HeadlessStatus(List<string> args)
        {
            // ShowStatus writes to game messages and returns nothing, so the console only gets a
            // pointer to them.
            HeadlessPathfindingTest.ShowStatus();
            return "Status shown in game messages.";
        }
        
        /// <summary>
        /// headless.path x1 y1 x2 y2 - Test pathfinding between two positions
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("path", "headless")]
        public static string TestPath(List<string> args)
        {
            // Fewer than four arguments return usage text, and any arguments after the fourth are
            // ignored.
            if (args.Count < 4)
                return "Usage: headless.path x1 y1 x2 y2\nExample: headless.path 400 300 500 400";
            
            try
            {
                // float.Parse uses the current culture's number format. A value such as "abc"
                // throws FormatException, which the catch below turns into the returned text so it
                // never reaches the console as an exception.
                var x1 = float.Parse(args[0]);
                var y1 = float.Parse(args[1]);
                var x2 = float.Parse(args[2]);
                var y2 = float.Parse(args[3]);
                
                // Argument order is x1 y1 x2 y2, so "400 300 500 400" becomes start (400, 300) and
                // end (500, 400).
                HeadlessPathfindingTest.TestPathfinding(
                    new Vec2(x1, y1),
                    new Vec2(x2, y2));
                    
                return "Pathfinding test complete. See game messages.";
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside TestPathfinding are caught here too and reported
                // through the same text.
                return $"Error parsing coordinates: {ex.Message}";
            }
        }
        
        /// <summary>
        /// headless.goto settlement - Test path from player to settlement
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("goto", "headless")]
        public static string TestGoTo(List<string> args)
        {
            if (args.Count < 1)
                return "Usage: headless.goto settlement_name\nExample: headless.goto Pravend";
            
            // The console splits input on spaces, so the arguments are rejoined with single spaces
            // to rebuild the full name: ["Pravend"] gives "Pravend" and ["A", "B"] gives "A B".
            var settlementName = string.Join(" ", args);
            // Unlike the coordinate commands there is no try/catch here, so an exception from
            // TestPathToSettlement leaves this method.
            HeadlessPathfindingTest.TestPathToSettlement(settlementName);
            
            return $"Test complete. See game messages.";
        }
        
        /// <summary>
        /// headless.compare x1 y1 x2 y2 - Compare headless vs native pathfinding
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("compare", "headless")]
        public static string ComparePathfinding(List<string> args)
        {
            // Same argument check and parsing as headless.path; only the called test differs.
            if (args.Count < 4)
                return "Usage: headless.compare x1 y1 x2 y2\nExample: headless.compare 400 300 500 400";
            
            try
            {
                var x1 = float.Parse(args[0]);
                var y1 = float.Parse(args[1]);
                var x2 = float.Parse(args[2]);
                var y2 = float.Parse(args[3]);
                
                HeadlessPathfindingTest.CompareWithNative(
                    new Vec2(x1, y1),
                    new Vec2(x2, y2));
                    
                return "Comparison complete. See game messages.";
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }
        
        /// <summary>
        /// headless.compare_player x y - Compare from player position to target
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("compare_player", "headless")]
        public static string CompareFromPlayer(List<string> args)
        {
            // The campaign check comes before the argument check, so without an active campaign
            // the usage text is never shown.
            if (Campaign.Current == null || MobileParty.MainParty == null)
                return "No active campaign!";
                
            if (args.Count < 2)
                return "Usage: headless.compare_player x y\nExample: headless.compare_player 500 400";
            
            try
            {
                var x = float.Parse(args[0]);
                var y = float.Parse(args[1]);
                
                // The start point is the main party's current 2D position, so the user types only
                // the target.
                var playerPos = MobileParty.MainParty.GetPosition2D;
                HeadlessPathfindingTest.CompareWithNative(playerPos, new Vec2(x, y));
                    
                return "Comparison complete. See game messages.";
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }
        
        /// <summary>
        /// headless.terrain x y - Get terrain type at position
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("terrain", "headless")]
        public static string GetTerrain(List<string> args)
        {
            // Takes two arguments, x and y. Parse failures and exceptions from TestTerrainType
            // both become the returned error text.
            if (args.Count < 2)
                return "Usage: headless.terrain x y\nExample: headless.terrain 400 300";
            
            try
            {
                var x = float.Parse(args[0]);
                var y = float.Parse(args[1]);
                
                HeadlessPathfindingTest.TestTerrainType(new Vec2(x, y));
                return "See game messages.";
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }
        
        /// <summary>
        /// headless.pos - Show player position
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("pos", "headless")]
        public static string GetPlayerPosition(List<string> args)
        {
            if (Campaign.Current == null || MobileParty.MainParty == null)
                return "No active campaign!";
            
            var pos = MobileParty.MainParty.GetPosition2D;
            // F1 rounds to one decimal place, so 412.347 shows as 412.3. The same text is shown on
            // screen and returned to the console.
            var msg = $"Player position: ({pos.x:F1}, {pos.y:F1})";
            InformationManager.DisplayMessage(new InformationMessage(msg, Colors.Cyan));
            
            return msg;
        }
        
        /// <summary>
        /// headless.unload - Unload HeadlessMapScene
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("unload", "headless")]
        public static string UnloadHeadless(List<string> args)
        {
            HeadlessPathfindingTest.Unload();
            // The reply is fixed and does not depend on what Unload did.
            return "HeadlessMapScene unloaded.";
        }
        
        /// <summary>
        /// headless.help - Show available commands
        /// </summary>
        [CommandLineFunctionality.CommandLineArgumentFunction("help", "headless")]
        public static string ShowHelp(List<string> args)
        {
            // A verbatim string, so the line breaks and column spacing below print as written,
            // starting with an empty line.
            return @"
=== HeadlessMapScene Test Commands ===

headless.init              - Initialize HeadlessMapScene (load NavMesh)
headless.status            - Show current status
headless.unload            - Unload HeadlessMapScene

headless.path x1 y1 x2 y2  - Test pathfinding between coordinates
headless.goto name         - Test path from player to settlement
headless.terrain x y       - Get terrain type at position
headless.pos               - Show player's current position

headless.compare x1 y1 x2 y2    - Compare headless vs native pathfinding
headless.compare_player x y     - Compare from player position to target

Example workflow:
1. headless.init
2. headless.pos (get your position)
3. headless.compare_player 500 400 (compare pathfinding to target)
";
        }
    }
}
