/*
 * Test commands for MovementSimulator, mapped to F1–F6. They initialize the simulator, give the
 * main party a path to a settlement, advance simulated time, run batches and print status.
 * _initialized is set only when F1's Initialize succeeds, and every other command except F5 checks
 * it through EnsureInitialized. F2 stores the main party's id in _testPartyId, which F3, F4 and F5
 * then use to report on that party's movement. Time is advanced only through SimulateTick with a
 * number of game hours per tick.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Movement
{
    /// <summary>
    /// Test utilities for Movement Simulator.
    /// </summary>
    public static class MovementTest
    {
        /// <summary>
        /// True only after MovementSimulator.Initialize has returned success. A failed F1 leaves it
        /// false, so the other commands stay blocked.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Party id recorded by F2. Zero means no test movement has been started yet.
        /// </summary>
        private static uint _testPartyId = 0;
        
        /// <summary>
        /// F1: Initialize movement simulator.
        /// </summary>
        public static void Initialize()
        {
            ShowMessage("Initializing MovementSimulator...", Colors.Yellow);
            
            // The stopwatch times only the simulator's Initialize call, so the reported
            // milliseconds measure setup cost.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool success = MovementSimulator.Instance.Initialize();
            sw.Stop();
            
            if (success)
            {
                _initialized = true;
                ShowMessage($"MovementSimulator initialized in {sw.ElapsedMilliseconds}ms", Colors.Green);
            }
            else
            {
                ShowMessage("MovementSimulator init FAILED!", Colors.Red);
            }
        }
        
        /// <summary>
        /// F2: Test movement to nearest settlement.
        /// </summary>
        public static void TestMoveToSettlement()
        {
            if (!EnsureInitialized()) return;
            
            var party = MobileParty.MainParty;
            if (party == null) { ShowMessage("No main party!", Colors.Red); return; }
            
            Vec2 origin = party.GetPosition2D;
            
            // Find nearest town or castle
            Settlement nearest = null;
            // Starts at MaxValue so the first eligible town or castle always becomes the
            // candidate.
            float nearestDist = float.MaxValue;
            
            foreach (var s in Settlement.All)
            {
                if (s.IsTown || s.IsCastle)
                {
                    float d = origin.Distance(s.GetPosition2D);
                    // Settlements within 20 units are skipped, so a party standing in or beside a
                    // town gets a distant target. If every town and castle is within 20 units,
                    // nothing is chosen and the test stops.
                    if (d > 20f && d < nearestDist) // Skip if too close
                    {
                        nearestDist = d;
                        nearest = s;
                    }
                }
            }
            
            if (nearest == null) { ShowMessage("No nearby settlement found!", Colors.Red); return; }
            
            _testPartyId = party.Id.InternalValue;
            Vec2 dest = nearest.GetPosition2D;
            
            ShowMessage($"=== MOVEMENT TEST ===", Colors.Magenta);
            ShowMessage($"From: ({origin.x:F0}, {origin.y:F0})", Colors.White);
            ShowMessage($"To: {nearest.Name} ({dest.x:F0}, {dest.y:F0})", Colors.White);
            ShowMessage($"Distance: {nearestDist:F0} units", Colors.White);
            
            // Passes the settlement id together with its position, so the movement can record
            // which settlement it targets as well as where to go.
            bool success = MovementSimulator.Instance.MoveToSettlement(
                _testPartyId, origin, nearest.Id.InternalValue, dest, party.Speed);
            
            if (success)
            {
                var movement = MovementSimulator.Instance.GetMovement(_testPartyId);
                ShowMessage($"Path created: {movement.Path.Count} waypoints", Colors.Green);
                ShowMessage($"Speed: {movement.Speed:F1} units/hour", Colors.Green);
                
                // Calculate ETA
                float etaHours = nearestDist / movement.Speed;
                ShowMessage($"ETA: {etaHours:F1} game hours", Colors.Cyan);
            }
            else
            {
                ShowMessage("Failed to create movement path!", Colors.Red);
            }
        }
        
        /// <summary>
        /// F3: Run simulation ticks.
        /// </summary>
        public static void SimulateTicks(int count = 10, float hoursPerTick = 0.5f)
        {
            if (!EnsureInitialized()) return;
            
            ShowMessage($"=== SIMULATING {count} TICKS ===", Colors.Magenta);
            ShowMessage($"Hours per tick: {hoursPerTick}", Colors.White);
            
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            int totalArrivals = 0;
            for (int i = 0; i < count; i++)
            {
                var result = MovementSimulator.Instance.SimulateTick(hoursPerTick);
                totalArrivals += result.ArrivedParties.Count;
                
                if (result.ArrivedParties.Count > 0)
                {
                    ShowMessage($"Tick {i+1}: {result.ArrivedParties.Count} arrived!", Colors.Green);
                }
            }
            
            sw.Stop();
            ShowMessage($"Simulated {count} ticks in {sw.ElapsedMilliseconds}ms", Colors.Cyan);
            ShowMessage($"Total arrivals: {totalArrivals}", Colors.Cyan);
            
            // Show test party position
            if (_testPartyId > 0)
            {
                var movement = MovementSimulator.Instance.GetMovement(_testPartyId);
                if (movement != null)
                {
                    ShowMessage($"Test party: ({movement.Position.x:F0}, {movement.Position.y:F0})", Colors.White);
                    ShowMessage($"Distance remaining: {movement.DistanceToDestination:F0}", Colors.White);
                    ShowMessage($"Status: {(movement.IsMoving ? "MOVING" : "ARRIVED")}", movement.IsMoving ? Colors.Yellow : Colors.Green);
                }
            }
        }
        
        /// <summary>
        /// F4: Run until arrival.
        /// </summary>
        public static void RunUntilArrival()
        {
            if (!EnsureInitialized()) return;
            
            // F4 needs F2's test party. Otherwise there is no movement to run to completion.
            if (_testPartyId == 0)
            {
                ShowMessage("No test movement active! Use F2 first.", Colors.Red);
                return;
            }
            
            var movement = MovementSimulator.Instance.GetMovement(_testPartyId);
            if (movement == null || !movement.IsMoving)
            {
                ShowMessage("Test party not moving!", Colors.Red);
                return;
            }
            
            ShowMessage($"=== RUNNING TO ARRIVAL ===", Colors.Magenta);
            
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int ticks = 0;
            float totalHours = 0;
            
            // Checks IsMoving on the movement fetched before the loop. The 1000-tick cap bounds
            // the loop at 1000 × 0.5 = 500 game hours (about 20.8 days) if the party never stops.
            while (movement.IsMoving && ticks < 1000)
            {
                MovementSimulator.Instance.SimulateTick(0.5f);
                ticks++;
                // Game time is counted here rather than read from the simulator. For example, 37
                // ticks report 18.5 hours (0.8 days).
                totalHours += 0.5f;
            }
            
            sw.Stop();
            
            ShowMessage($"Completed in {ticks} ticks ({sw.ElapsedMilliseconds}ms)", Colors.Green);
            ShowMessage($"Game time: {totalHours:F1} hours ({totalHours/24:F1} days)", Colors.Cyan);
            ShowMessage($"Final pos: ({movement.Position.x:F0}, {movement.Position.y:F0})", Colors.White);
        }
        
        /// <summary>
        /// F5: Show movement status.
        /// </summary>
        public static void ShowStatus()
        {
            // Checks the flag directly instead of calling EnsureInitialized, which shows the same
            // message.
            if (!_initialized)
            {
                ShowMessage("MovementSimulator not initialized! Press F1.", Colors.Red);
                return;
            }
            
            ShowMessage($"=== MOVEMENT STATUS ===", Colors.Magenta);
            ShowMessage(MovementSimulator.Instance.GetStatusString(), Colors.Cyan);
            
            // Lists at most five active movements, followed by the test party's waypoint progress.
            var active = MovementSimulator.Instance.GetActiveMovements().Take(5);
            foreach (var m in active)
            {
                ShowMessage($"Party {m.PartyId}: ({m.Position.x:F0},{m.Position.y:F0}) -> " +
                    $"({m.Destination.x:F0},{m.Destination.y:F0}) d={m.DistanceToDestination:F0}", Colors.White);
            }
            
            if (_testPartyId > 0)
            {
                var test = MovementSimulator.Instance.GetMovement(_testPartyId);
                if (test != null)
                {
                    ShowMessage($"--- Test Party ---", Colors.Yellow);
                    ShowMessage($"Position: ({test.Position.x:F1}, {test.Position.y:F1})", Colors.White);
                    // Shows the index of the current waypoint against the path length, for example
                    // 3/12.
                    ShowMessage($"Waypoint: {test.CurrentWaypointIndex}/{test.Path.Count}", Colors.White);
                    ShowMessage($"Distance: {test.DistanceToDestination:F1}", Colors.White);
                    ShowMessage($"Moving: {test.IsMoving}", Colors.White);
                }
            }
        }
        
        /// <summary>
        /// F6: Batch test - simulate many parties.
        /// </summary>
        public static void BatchTest()
        {
            if (!EnsureInitialized()) return;
            
            ShowMessage($"=== BATCH MOVEMENT TEST ===", Colors.Magenta);
            
            // Get some parties
            Sync.StateManager.Instance.UpdateFromGame();
            
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            // Create movements for all moving parties
            int created = 0;
            // Only the first 100 entries of MobileParty.All are considered. Null or inactive
            // parties among them are skipped and do not count toward the limit.
            var parties = MobileParty.All.Take(100).ToList();
            var random = new Random();
            foreach (var party in parties)
            {
                if (party == null || !party.IsActive) continue;
                
                // Find random settlement destination
                var towns = Settlement.All.Where(s => s.IsTown).ToList();
                if (towns.Count == 0) continue;
                
                var dest = towns[random.Next(towns.Count)];
                
                Vec2 from = party.GetPosition2D;
                Vec2 to = dest.GetPosition2D;
                
                // Only trips longer than 50 units are started, so parties already at or near the
                // chosen town get no movement.
                if (from.Distance(to) > 50f)
                {
                    // Unlike F2, this uses StartMovement with raw positions and no target
                    // settlement id.
                    bool ok = MovementSimulator.Instance.StartMovement(
                        party.Id.InternalValue, from, to, party.Speed);
                    if (ok) created++;
                }
            }
            
            sw.Stop();
            ShowMessage($"Created {created} movements in {sw.ElapsedMilliseconds}ms", Colors.Green);
            
            // Simulate some ticks
            sw.Restart();
            int arrivals = 0;
            for (int i = 0; i < 100; i++)
            {
                var result = MovementSimulator.Instance.SimulateTick(0.5f);
                arrivals += result.ArrivedParties.Count;
            }
            sw.Stop();
            
            ShowMessage($"Simulated 100 ticks in {sw.ElapsedMilliseconds}ms", Colors.Cyan);
            ShowMessage($"Arrivals: {arrivals}", Colors.Cyan);
            // ActiveMovements includes any movements started before this batch, such as the F2
            // test party.
            ShowMessage($"Still moving: {MovementSimulator.Instance.ActiveMovements}", Colors.Cyan);
        }
        
        /// <summary>
        /// Shared guard for commands that need a working simulator. It shows the F1 hint and
        /// returns false until initialization has succeeded.
        /// </summary>
        private static bool EnsureInitialized()
        {
            if (!_initialized)
            {
                ShowMessage("MovementSimulator not initialized! Press F1.", Colors.Red);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Same dual output as the economy tests: the on-screen message plus a debug log line
        /// tagged with this class's prefix.
        /// </summary>
        private static void ShowMessage(string message, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(message, color));
            TaleWorlds.Library.Debug.Print("[MovementTest] " + message, 0, TaleWorlds.Library.Debug.DebugColor.White, 17592186044416UL);
        }
    }
}
