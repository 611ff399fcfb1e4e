/*
 * Finds routes across a navigation mesh of faces with A*. FindPath expands faces using neighbours
 * from the spatial index and orders open faces in a small priority queue by cost so far plus
 * straight-line distance to the goal. Each step is costed by centre distance, island transitions
 * and the target face's terrain. Once the goal face leaves the queue, ReconstructPath walks the
 * predecessor map back to the start and writes face centres, thinned on long routes, into the
 * caller's NavigationPath. CalculatePathDistance measures such a filled path from the start
 * position.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.Core; // TerrainType
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;

namespace HeadlessCampaignServer
{
    #region SimplePriorityQueue

    /// <summary>
    /// Simple priority queue for face-level pathfinding.
    /// </summary>
    internal class SimplePriorityQueue<T>
    {
        /// <summary>
        /// Entries sort by priority, then by insertion counter. The counter makes every entry
        /// distinct: SortedSet drops an element that compares equal to one it already holds, so two
        /// items with the same priority would otherwise lose one.
        /// </summary>
        private readonly SortedSet<(float priority, int counter, T item)> _set;
        private int _counter;

        public SimplePriorityQueue()
        {
            _set = new SortedSet<(float, int, T)>(Comparer<(float priority, int counter, T item)>.Create((a, b) =>
            {
                int c = a.priority.CompareTo(b.priority);
                // Equal priorities fall back to the counter, so among ties the earlier enqueue is
                // dequeued first, and the comparer never returns 0 for two different enqueues.
                return c != 0 ? c : a.counter.CompareTo(b.counter);
            }));
        }

        public int Count => _set.Count;

        /// <summary>
        /// The same item may be queued several times with different priorities, and nothing removes
        /// older copies, so callers must skip stale ones.
        /// </summary>
        public void Enqueue(T item, float priority)
        {
            _set.Add((priority, _counter++, item));
        }

        /// <summary>
        /// Takes the lowest-priority entry. On an empty queue SortedSet.Min yields the default
        /// tuple, so this would return default(T); FindPath checks Count first.
        /// </summary>
        public T Dequeue()
        {
            var min = _set.Min;
            _set.Remove(min);
            return min.item;
        }
    }

    #endregion

    #region AStarPathfinder — uses NavMesh + SpatialIndex

    /// <summary>
    /// A* pathfinder using NavMesh face adjacency.
    /// Handles land ↔ sea transitions with penalties.
    /// </summary>
    public class AStarPathfinder
    {
        private readonly NavMeshData _navMesh;
        private readonly SpatialIndex _spatialIndex;

        public AStarPathfinder(NavMeshData navMesh, SpatialIndex spatialIndex)
        {
            _navMesh = navMesh;
            _spatialIndex = spatialIndex;
        }

        /// <summary>
        /// Find a path between two faces.
        /// </summary>
        /// <param name="startFace">Face containing start position</param>
        /// <param name="endFace">Face containing end position</param>
        /// <param name="startPos">Actual start position (for distance calc)</param>
        /// <param name="endPos">Actual end position (for distance calc)</param>
        /// <param name="result">NavigationPath to populate</param>
        /// <param name="excludedFaces">Faces to exclude from search</param>
        /// <param name="extraCostMultiplier">Multiplier for heuristic</param>
        /// <param name="seaCostFromLand">Cost for land→sea transition</param>
        /// <param name="landCostFromSea">Cost for sea→land transition</param>
        /// <returns>True if path found</returns>
        public bool FindPath(
            int startFace,
            int endFace,
            TaleWorlds.Library.Vec2 startPos,
            TaleWorlds.Library.Vec2 endPos,
            TaleWorlds.Library.NavigationPath result,
            int[] excludedFaces,
            float extraCostMultiplier,
            int seaCostFromLand,
            int landCostFromSea)
        {
            // Out-of-range face indices fail at once, before any face data is read.
            if (startFace < 0 || endFace < 0 ||
                startFace >= _navMesh.FaceCount || endFace >= _navMesh.FaceCount)
                return false;

            // When start and goal share a face, the path is just the end position as its only
            // point.
            if (startFace == endFace)
            {
                result.PathPoints[0] = endPos;
                result.Size = 1;
                return true;
            }

            // The start face is never tested against this set. An excluded goal can never be
            // reached, so the search then ends false.
            var excluded = excludedFaces != null
                ? new HashSet<int>(excludedFaces)
                : new HashSet<int>();

            // The queue may hold several copies of one face. costSoFar keeps the best known cost
            // from the start, cameFrom the predecessor on that route, and closed the faces already
            // expanded.
            var frontier = new SimplePriorityQueue<int>();
            var cameFrom = new Dictionary<int, int>();
            var costSoFar = new Dictionary<int, float>();
            var priorities = new Dictionary<int, float>();
            var closed = new HashSet<int>();

            costSoFar[startFace] = 0f;
            priorities[startFace] = Heuristic(startFace, endFace);
            frontier.Enqueue(startFace, priorities[startFace]);

            int iterations = 0;
            // Counts dequeues, stale copies included; when the cap is hit the method returns false
            // even if a route exists.
            const int MAX_ITERATIONS = 50000;

            while (frontier.Count > 0 && iterations < MAX_ITERATIONS)
            {
                iterations++;
                int current = frontier.Dequeue();

                // Skips a stale queue copy of a face that was already expanded.
                if (closed.Contains(current))
                    continue;

                // Testing the goal when it is dequeued rather than when it is discovered lets a
                // cheaper route found later replace the first one while the goal is still queued.
                if (current == endFace)
                {
                    ReconstructPath(cameFrom, current, startPos, endPos, result);
                    return true;
                }

                closed.Add(current);

                foreach (var neighbor in _spatialIndex.GetNeighbors(current))
                {
                    if (closed.Contains(neighbor) || excluded.Contains(neighbor))
                        continue;

                    float stepCost = GetMoveCost(current, neighbor, extraCostMultiplier,
                        seaCostFromLand, landCostFromSea);
                    float totalCost = costSoFar[current] + stepCost;

                    // Only a new or strictly cheaper route updates the neighbour. For example, 12
                    // so far plus a step of 5 gives 17, which replaces a recorded 20. The
                    // neighbour is re-queued with cost plus distance to the goal, and any older
                    // copy is skipped later.
                    if (!costSoFar.ContainsKey(neighbor) || totalCost < costSoFar[neighbor])
                    {
                        cameFrom[neighbor] = current;
                        costSoFar[neighbor] = totalCost;
                        priorities[neighbor] = totalCost + Heuristic(neighbor, endFace);
                        frontier.Enqueue(neighbor, priorities[neighbor]);
                    }
                }
            }

            return false; // No path found
        }

        /// <summary>
        /// Straight-line distance between the two faces' centre points; GetMoveCost also uses it as
        /// the base length of one step.
        /// </summary>
        private float Heuristic(int fromFace, int toFace)
        {
            var from = _navMesh.Faces[fromFace];
            var to = _navMesh.Faces[toFace];
            float dx = to.CenterX - from.CenterX;
            float dy = to.CenterY - from.CenterY;
            return TaleWorlds.Library.MathF.Sqrt(dx * dx + dy * dy);
        }

        private float GetMoveCost(int fromFace, int toFace, float extraCostMultiplier,
            int seaCostFromLand, int landCostFromSea)
        {
            var from = _navMesh.Faces[fromFace];
            var to = _navMesh.Faces[toFace];

            // extraCostMultiplier scales the step cost only; the heuristic used for queue priority
            // stays unscaled.
            float cost = Heuristic(fromFace, toFace) * extraCostMultiplier;

            // Land ↔ sea transition penalty
            bool fromIsland = from.IslandIndex == 1;
            // Entering a face with IslandIndex 1 from one without adds landCostFromSea, and
            // leaving such a face adds seaCostFromLand. A move between two faces of the same kind
            // adds nothing.
            bool toIsland = to.IslandIndex == 1;

            if (!fromIsland && toIsland)
                cost += landCostFromSea;
            else if (fromIsland && !toIsland)
                cost += seaCostFromLand;

            // Terrain-based cost modifiers
            TaleWorlds.Core.TerrainType terrain = (TaleWorlds.Core.TerrainType)to.GroupIndex;
            // The terrain factor multiplies the transition penalty as well. With centre distance
            // 10, multiplier 1, a penalty of 5 for entering an IslandIndex 1 face, and Mountain
            // terrain, the step costs (10 + 5) × 2 = 30.
            cost *= GetTerrainCostModifier(terrain);

            return cost;
        }

        /// <summary>
        /// Terrain cost modifier — higher = slower movement.
        /// Based on TerrainType from NavMesh face data.
        /// </summary>
        private float GetTerrainCostModifier(TaleWorlds.Core.TerrainType terrain)
        {
            // Keyed on the target face's terrain (its GroupIndex); unlisted values cost 1.0.
            switch (terrain)
            {
                case TerrainType.Plain: return 1.0f;
                case TerrainType.RuralArea: return 1.0f;
                case TerrainType.Steppe: return 1.2f;
                case TerrainType.Snow: return 1.5f;
                case TerrainType.Hills: return 1.3f;
                case TerrainType.Mountain: return 2.0f;
                case TerrainType.Forest: return 1.4f;
                case TerrainType.Lake: return 1.0f;
                case TerrainType.Coast: return 1.0f;
                // Road is the only listed value below 1, which makes road faces cheaper than their
                // straight-line distance.
                case TerrainType.Road: return 0.8f;
                case TerrainType.Dune: return 1.2f;
                case TerrainType.Bridge: return 1.0f;
                case TerrainType.Swamp: return 1.5f;
                case TerrainType.Desert: return 1.3f;
                case TerrainType.Fording: return 1.0f;
                case TerrainType.ShallowRiver: return 1.0f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Follows predecessors from the goal back to the start face, then reverses the list so it
        /// runs from start to goal. The start face has no cameFrom entry because it is closed
        /// before any neighbour is examined.
        /// </summary>
        private void ReconstructPath(Dictionary<int, int> cameFrom, int current,
            TaleWorlds.Library.Vec2 startPos, TaleWorlds.Library.Vec2 endPos,
            TaleWorlds.Library.NavigationPath result)
        {
            var path = new List<int>();
            while (cameFrom.ContainsKey(current))
            {
                path.Add(current);
                current = cameFrom[current];
            }
            path.Add(current);
            path.Reverse();

            // Convert to positions (downsample if too long)
            const int MAX_PATH_POINTS = 128;
            // Long paths keep every Nth face: 300 faces gives rate 3 (300 / 127 rounded up), so at
            // most 127 face centres plus the end point.
            int downsampleRate = path.Count > MAX_PATH_POINTS - 1 ? (path.Count + MAX_PATH_POINTS - 2) / (MAX_PATH_POINTS - 1) : 1;

            int ptr = 0;
            // ptr stops at 127 so that one slot stays free for endPos. With 127 faces the rate is
            // 1: slots 0 to 126 are filled and Size is 128. With 128 faces the rate is 2, giving
            // 64 centres plus the end point. The first point is the start face's centre, and when
            // thinning applies the goal face's centre may be skipped.
            for (int i = 0; i < path.Count && ptr < MAX_PATH_POINTS - 1; i += downsampleRate)
            {
                var face = _navMesh.Faces[path[i]];
                result.PathPoints[ptr] = new TaleWorlds.Library.Vec2(face.CenterX, face.CenterY);
                ptr++;
            }

            // Set final destination
            result.PathPoints[ptr] = endPos;
            result.Size = ptr + 1;
        }

        /// <summary>
        /// Calculate total path distance.
        /// </summary>
        public float CalculatePathDistance(TaleWorlds.Library.NavigationPath path,
            TaleWorlds.Library.Vec2 startPos, TaleWorlds.Library.Vec2 endPos)
        {
            // With no path this falls back to straight-line distance. Otherwise endPos is not
            // read, because paths built here already end at the end position.
            if (path == null || path.Size == 0)
                return startPos.Distance(endPos);

            // Adds the leg from the start position to the first point, then each consecutive leg.
            // For a one-point path the total is just the distance from start to that point.
            float dist = startPos.Distance(path.PathPoints[0]);

            for (int i = 0; i < path.Size - 1; i++)
            {
                dist += path.PathPoints[i].Distance(path.PathPoints[i + 1]);
            }

            return dist;
        }
    }

    #endregion
}
