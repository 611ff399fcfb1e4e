using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using HeadlessCampaignServer.Sync;

namespace HeadlessCampaignServer.Movement
{
    /// <summary>
    /// Server-side movement simulation for AI parties.
    /// Supports configurable time acceleration.
    /// </summary>
    public class MovementSimulator
    {
        private static MovementSimulator _instance;
        private readonly Dictionary<uint, PartyMovement> _movements = new Dictionary<uint, PartyMovement>();
        private HeadlessMapScene _mapScene;
        private bool _initialized;

        /// <summary>
        /// Lazy creation is not thread-safe; the first access should come from one thread.
        /// </summary>
        public static MovementSimulator Instance => _instance ?? (_instance = new MovementSimulator());

        /// <summary>
        /// Time scale multiplier. 1.0 = normal speed, 100.0 = 100x speed.
        /// </summary>
        public float TimeScale { get; set; } = 1.0f;

        /// <summary>
        /// Base movement speed in units per hour.
        /// </summary>
        public float BaseSpeed { get; set; } = 4.0f;

        /// <summary>
        /// Number of active movements.
        /// </summary>
        public int ActiveMovements => _movements.Values.Count(m => m.IsMoving);

        /// <summary>
        /// Total number of movements tracked.
        /// </summary>
        public int TotalMovements => _movements.Count;

        /// <summary>
        /// Last simulation tick processed.
        /// </summary>
        public long LastTickProcessed { get; private set; }

        private MovementSimulator() { }

        /// <summary>
        /// Initialize with minimal map scene for pathfinding.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // Initialize a minimal MapScene for pathfinding
                _mapScene = new HeadlessMapScene();
                _mapScene.Load();
                _initialized = true;
                Debug.Print("[MovementSimulator] Initialized with HeadlessMapScene", 0, Debug.DebugColor.White);
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[MovementSimulator] Init failed: {ex.Message}", 0, Debug.DebugColor.White);
                return false;
            }
        }

        /// <summary>
        /// Set movement for a party to a destination.
        /// </summary>
        public bool StartMovement(uint partyId, Vec2 startPos, Vec2 destination, float speed = 0)
        {
            if (!_initialized)
            {
                Debug.Print("[MovementSimulator] Not initialized!", 0, Debug.DebugColor.White);
                return false;
            }

            // One entry per party ID; a new order replaces the previous position, destination,
            // path and settlement or chase target.
            if (!_movements.TryGetValue(partyId, out var movement))
            {
                movement = new PartyMovement { PartyId = partyId };
                _movements[partyId] = movement;
            }

            movement.Position = startPos;
            movement.Destination = destination;
            movement.TargetSettlementId = 0;
            movement.TargetPartyId = 0;
            // A speed of zero or less falls back to BaseSpeed.
            movement.Speed = speed > 0 ? speed : BaseSpeed;

            // Calculate path
            var path = CalculatePath(startPos, destination);
            if (path == null || path.Count == 0)
            {
                Debug.Print($"[MovementSimulator] No path found for party {partyId}", 0, Debug.DebugColor.White);
                // On path failure the entry is kept but stopped, with the new position and
                // destination already written.
                movement.Stop();
                return false;
            }

            movement.SetPath(path);
            movement.UpdateBearing();

            Debug.Print($"[MovementSimulator] Party {partyId} moving: {path.Count} waypoints, {movement.DistanceToDestination:F0} units",
                0, Debug.DebugColor.White);
            return true;
        }

        /// <summary>
        /// Start movement to a settlement.
        /// </summary>
        public bool MoveToSettlement(uint partyId, Vec2 startPos, uint settlementId, Vec2 settlementPos, float speed = 0)
        {
            var result = StartMovement(partyId, startPos, settlementPos, speed);
            // The settlement target is recorded only when a path was found.
            if (result && _movements.TryGetValue(partyId, out var movement))
            {
                movement.TargetSettlementId = settlementId;
            }
            return result;
        }

        /// <summary>
        /// Chase a party (updates destination each tick).
        /// </summary>
        public bool ChaseParty(uint partyId, Vec2 startPos, uint targetPartyId, Vec2 targetPos, float speed = 0)
        {
            var result = StartMovement(partyId, startPos, targetPos, speed);
            if (result && _movements.TryGetValue(partyId, out var movement))
            {
                movement.TargetPartyId = targetPartyId;
            }
            return result;
        }

        /// <summary>
        /// Stop movement for a party.
        /// </summary>
        public void StopMovement(uint partyId)
        {
            if (_movements.TryGetValue(partyId, out var movement))
            {
                movement.Stop();
            }
        }

        /// <summary>
        /// Simulate one tick of movement.
        /// </summary>
        /// <param name="deltaHours">Time elapsed in hours (e.g., 0.0667 for 4 minutes)</param>
        /// <returns>Processed, arrived and settlement-arrived parties</returns>
        public MovementTickResult SimulateTick(float deltaHours)
        {
            var result = new MovementTickResult();
            // For example, 0.0667 hours at TimeScale 100 advances each party 6.67 hours' worth,
            // 26.7 units at speed 4.
            var scaledDelta = deltaHours * TimeScale;

            foreach (var movement in _movements.Values)
            {
                if (!movement.IsMoving) continue;

                result.PartiesProcessed++;

                // Calculate distance to move this tick
                var distanceToMove = movement.Speed * scaledDelta;

                // Move along path
                while (distanceToMove > 0 && movement.IsMoving)
                {
                    var distToWaypoint = movement.DistanceToWaypoint;

                    if (distToWaypoint <= distanceToMove)
                    {
                        // Reached waypoint
                        movement.Position = movement.CurrentWaypoint;
                        // A waypoint at zero distance still advances, so the loop cannot stall on
                        // a duplicate point.
                        distanceToMove -= distToWaypoint;

                        if (!movement.AdvanceWaypoint())
                        {
                            // Reached destination
                            movement.IsMoving = false;
                            result.ArrivedParties.Add(movement.PartyId);

                            // A settlement ID of 0 means no settlement target.
                            if (movement.TargetSettlementId > 0)
                            {
                                result.SettlementArrivals.Add((movement.PartyId, movement.TargetSettlementId));
                            }
                        }
                        else
                        {
                            movement.UpdateBearing();
                        }
                    }
                    else
                    {
                        // Move partway to waypoint
                        float fraction = distanceToMove / distToWaypoint;
                        var waypoint = movement.CurrentWaypoint;
                        movement.Position = new Vec2(
                            movement.Position.x + (waypoint.x - movement.Position.x) * fraction,
                            movement.Position.y + (waypoint.y - movement.Position.y) * fraction
                        );
                        movement.UpdateBearing();
                        distanceToMove = 0;
                    }
                }
            }

            // The tick counter advances even when no party moved.
            LastTickProcessed++;
            return result;
        }

        /// <summary>
        /// Calculate path between two points using map scene.
        /// </summary>
        private List<Vec2> CalculatePath(Vec2 from, Vec2 to)
        {
            try
            {
                // Both ends are converted to campaign vectors before face lookup; an endpoint off
                // any valid face returns null.
                var campaignVec2From = new CampaignVec2(from, true);
                var campaignVec2To = new CampaignVec2(to, true);

                // Get face indices for start and end
                var startFace = _mapScene.GetFaceIndex(in campaignVec2From);
                var endFace = _mapScene.GetFaceIndex(in campaignVec2To);

                if (!startFace.IsValid() || !endFace.IsValid())
                {
                    Debug.Print($"[MovementSimulator] Invalid face: start={startFace.FaceIndex}, end={endFace.FaceIndex}",
                        0, Debug.DebugColor.White);
                    return null;
                }

                // Calculate path
                var navPath = new NavigationPath();
                var success = _mapScene.GetPathBetweenAIFaces(
                    startFace,
                    endFace,
                    from,
                    to,
                    0f,
                    navPath,
                    null,
                    1f,
                    1,
                    1
                );

                // A successful query with an empty path is treated as no path.
                if (!success || navPath.Size == 0)
                {
                    return null;
                }

                // Convert to Vec2 list - PathPoints already contains Vec2 coordinates
                var waypoints = new List<Vec2>();
                for (int i = 0; i < navPath.Size; i++)
                {
                    waypoints.Add(navPath.PathPoints[i]);
                }

                return waypoints;
            }
            catch (Exception ex)
            {
                Debug.Print($"[MovementSimulator] Path calc error: {ex.Message}", 0, Debug.DebugColor.White);
                return null;
            }
        }

        /// <summary>
        /// Get movement data for a party.
        /// </summary>
        public PartyMovement GetMovement(uint partyId)
        {
            return _movements.TryGetValue(partyId, out var movement) ? movement : null;
        }

        /// <summary>
        /// Get all active movements.
        /// </summary>
        public IEnumerable<PartyMovement> GetActiveMovements()
        {
            return _movements.Values.Where(m => m.IsMoving);
        }

        /// <summary>
        /// Update chase targets (for parties chasing other parties).
        /// </summary>
        public void UpdateChaseTargets()
        {
            foreach (var movement in _movements.Values)
            {
                // Only moving parties with a nonzero target ID are re-aimed.
                if (!movement.IsMoving || movement.TargetPartyId == 0) continue;

                // Get target party's current position
                var targetState = StateManager.Instance.GetPartyState(movement.TargetPartyId);
                if (targetState != null)
                {
                    var targetPos = new Vec2(targetState.PosX, targetState.PosY);
                    // Update destination if target moved significantly
                    if (targetPos.Distance(movement.Destination) > 10f)
                    {
                        // StartMovement keeps the same entry but clears TargetPartyId, which is set
                        // again so the chase continues; a failed path stops the chase.
                        StartMovement(movement.PartyId, movement.Position, targetPos, movement.Speed);
                        movement.TargetPartyId = targetState.Id;
                    }
                }
            }
        }

        /// <summary>
        /// Clear all movements.
        /// </summary>
        public void Clear()
        {
            // Clearing drops chase and settlement targets along with positions.
            _movements.Clear();
            LastTickProcessed = 0;
        }

        /// <summary>
        /// Get status string.
        /// </summary>
        public string GetStatusString()
        {
            return $"MovementSimulator: {ActiveMovements}/{TotalMovements} active, tick {LastTickProcessed}";
        }
    }

    /// <summary>
    /// Result of a movement simulation tick.
    /// </summary>
    public class MovementTickResult
    {
        public int PartiesProcessed { get; set; }
        public List<uint> ArrivedParties { get; } = new List<uint>();
        public List<(uint partyId, uint settlementId)> SettlementArrivals { get; } = new List<(uint, uint)>();
    }
}
