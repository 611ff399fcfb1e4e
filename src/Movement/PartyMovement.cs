/*
 * Holds one party's simulated movement: position, destination, an ordered waypoint path with a
 * cursor into it, speed, heading and target ids. SetPath loads a path and starts movement,
 * AdvanceWaypoint moves the cursor forward, and Stop clears everything. CurrentWaypoint falls back
 * to Destination when the path is empty or used up, so distance and bearing always have a point to
 * aim at.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace HeadlessCampaignServer.Movement
{
    /// <summary>
    /// Represents a party's movement state in our simulation.
    /// </summary>
    public class PartyMovement
    {
        /// <summary>
        /// Distance within which the party counts as at its destination, used by HasArrived.
        /// </summary>
        public const float ARRIVAL_THRESHOLD = 1f;
        public const float WAYPOINT_THRESHOLD = 2f;

        public uint PartyId { get; set; }
        public Vec2 Position { get; set; }
        public Vec2 Destination { get; set; }
        public List<Vec2> Path { get; private set; } = new List<Vec2>();
        public int CurrentWaypointIndex { get; set; }
        public float Speed { get; set; }
        public float Bearing { get; set; }
        public bool IsMoving { get; set; }
        public uint TargetSettlementId { get; set; }
        public uint TargetPartyId { get; set; }
        public long LastUpdateTick { get; set; }

        /// <summary>
        /// True either when movement has stopped or when the party is within 1 unit of the
        /// destination, even if IsMoving is still set.
        /// </summary>
        public bool HasArrived => !IsMoving || Position.Distance(Destination) < ARRIVAL_THRESHOLD;

        public Vec2 CurrentWaypoint
        {
            get
            {
                // An empty path, or an index past its end, means heading straight for Destination.
                if (Path.Count == 0 || CurrentWaypointIndex >= Path.Count)
                    return Destination;
                return Path[CurrentWaypointIndex];
            }
        }

        public float DistanceToWaypoint => Position.Distance(CurrentWaypoint);
        public float DistanceToDestination => Position.Distance(Destination);

        public void SetPath(IEnumerable<Vec2> waypoints)
        {
            Path.Clear();
            Path.AddRange(waypoints);
            CurrentWaypointIndex = 0;
            // An empty waypoint list leaves the party not moving instead of starting a trip with
            // no path.
            IsMoving = Path.Count > 0;
        }

        public void Stop()
        {
            Path.Clear();
            CurrentWaypointIndex = 0;
            IsMoving = false;
            TargetSettlementId = 0;
            TargetPartyId = 0;
        }

        public bool AdvanceWaypoint()
        {
            // Advances only while a later waypoint exists. At the last waypoint, or with an empty
            // path (0 < -1 is false), it returns false and the index stays put.
            if (CurrentWaypointIndex < Path.Count - 1)
            {
                CurrentWaypointIndex++;
                return true;
            }

            return false;
        }

        public void UpdateBearing()
        {
            Vec2 wp = CurrentWaypoint;
            float dx = wp.x - Position.x;
            float dy = wp.y - Position.y;
            // Atan2 gives the heading in radians from the +x axis, in the range -π to π. A
            // waypoint straight along +y gives π/2, and a waypoint at the current position gives
            // 0.
            Bearing = (float)Math.Atan2(dy, dx);
        }
    }
}
