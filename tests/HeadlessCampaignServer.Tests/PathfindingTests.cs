/*
 * Tests headless pathfinding from two sides. One side uses the console commands and the F5 to F8
 * keys of a client-mode TestGame over the shipped navmesh. The other calls SpatialIndex and
 * AStarPathfinder directly on small meshes built by Mesh. The commands need the map scene loaded
 * by headless.init or F5, and they report refusals and failures as printed lines that the tests
 * look for. Mesh writes a temporary binary file in the layout NavMeshData.LoadFromFile reads,
 * loads it and deletes it, so each test gets faces exactly where it asks.
 */
using System.IO;
using System.Linq;
using TaleWorlds.Library;
using Xunit;

namespace HeadlessCampaignServer.Tests
{
    /// <summary>The headless.* console commands and keys F5 to F8 over the shipped navmesh.</summary>
    public class PathfindingTests
    {
        [Fact]
        public void ConsoleCommandsFindPathsAndTerrainOverTheShippedNavmesh()
        {
            using var game = new TestGame(server: false);
            // Before init, a path query is refused with a hint to load the scene first.
            Assert.Contains("HeadlessMapScene not loaded. Use /headless_init first.", game.Run("headless.path 50 50 550 600"));
            Assert.Contains("NavMesh: 4559 faces", game.Run("headless.init"));
            // A second init does nothing and says so.
            Assert.Contains("HeadlessMapScene already loaded.", game.Run("headless.init"));
            Assert.Contains("Faces: 4559", game.Run("headless.status"));

            var land = game.Run("headless.path 50 50 550 600");
            Assert.Contains("Last point: (550.0, 600.0)", land);
            // "Path points: " is 13 characters long, so Substring(13) leaves just the count. A
            // land route of more than ten points is expected.
            Assert.True(int.Parse(land.First(l => l.StartsWith("Path points: ")).Substring(13)) > 10);
            // A goal at x 775 gives no path, while a goal at x 650 on nearly the same line does.
            Assert.Contains(game.Run("headless.path 50 300 775 315"), l => l.StartsWith("Path NOT FOUND"));
            Assert.Contains(game.Run("headless.path 100 300 650 300"), l => l.StartsWith("Path FOUND"));

            Assert.Contains("Terrain: Road", game.Run("headless.terrain 50 300"));
            Assert.Contains("Terrain: Mountain", game.Run("headless.terrain 320 200"));
            // After unloading, the scene is back to not loaded, so terrain queries are refused
            // again.
            game.Run("headless.unload");
            Assert.Contains("HeadlessMapScene not loaded. Use /headless_init first.", game.Run("headless.terrain 50 300"));
        }

        [Fact]
        public void ConsoleCommandsRejectBadArguments()
        {
            using var game = new TestGame(server: false);
            Assert.Contains(game.Run("headless.path 1 2"), l => l.StartsWith("Usage: headless.path x1 y1 x2 y2"));
            Assert.Contains(game.Run("headless.path a b c d"), l => l.StartsWith("Error parsing coordinates"));
            Assert.Contains(game.Run("headless.terrain 5"), l => l.StartsWith("Usage: headless.terrain"));
            // compare_player needs a running campaign, and this test never starts one.
            Assert.Contains("No active campaign!", game.Run("headless.compare_player 500 400"));
        }

        [Fact]
        public void KeysAndGotoRouteFromThePlayerOnTheMap()
        {
            using var game = new TestGame(server: false);
            game.StartCampaign();
            Assert.Contains("NavMesh: 4559 faces", game.Run("F5"));
            // F6 prints the player's position, which is (160, 260) at the start of this campaign.
            Assert.Contains("Player: (160.0, 260.0)", game.Run("F6"));
            var toTown = game.Run("F8");
            Assert.Contains("Testing path to Aurelia...", toTown);
            Assert.Contains("=== PATH FOUND ===", toTown);
            Assert.Contains(game.Run("F7"), l => l.StartsWith("Testing path to ("));
            // The settlement is found by part of its name regardless of case: "aUReL" finds
            // Aurelia, and the route ends exactly on its position.
            var goTo = game.Run("headless.goto aUReL");
            Assert.Contains("Target: Aurelia at (150.0, 250.0)", goTo);
            Assert.Contains("Last point: (150.0, 250.0)", goTo);
            Assert.Contains("Settlement 'nowhere' not found!", game.Run("headless.goto nowhere"));
        }

        /// <summary>Writes a navmesh file (format of NavMeshData.LoadFromFile) with faces at the given centres.</summary>
        private static NavMeshData Mesh(params (float x, float y)[] centres)
        {
            // A fresh temporary file for each mesh, deleted once it has been loaded.
            string path = Path.GetTempFileName();
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Header words go first, with the face count as the third. The other words and the
                // floats that follow are written in the order LoadFromFile reads them.
                foreach (uint word in new uint[] { 0x424E4C52, 1, (uint)centres.Length, 0 }) writer.Write(word);
                foreach (float f in new[] { 0f, 0f, 2000f, 2000f, 0f }) writer.Write(f);
                writer.Write(0u);
                for (int i = 0; i < centres.Length; i++)
                {
                    // Each face record starts with three ints, the first being the face's own
                    // index, followed by its centre as x, y and a zero.
                    foreach (int n in new[] { i, 1, 0 }) writer.Write(n);
                    foreach (float f in new[] { centres[i].x, centres[i].y, 0f }) writer.Write(f);
                }
            }
            // The mesh is read completely before the file is deleted.
            var mesh = NavMeshData.LoadFromFile(path);
            File.Delete(path);
            return mesh;
        }

        [Fact]
        public void SpatialIndexAndPathfinderKeepNearFacesAndLongPaths()
        {
            // Faces 0 and 1 sit in cells 0 and 1 of the query point (9, 5); faces 2 and 3 are 11 apart in cells 3 and 5.
            var index = new SpatialIndex(Mesh((1, 5), (11, 5), (9, 39.5f), (9, 50.5f)));
            // Face 1 at (11, 5) is 2 away from (9, 5), while face 0 at (1, 5) is 8 away, so face 1
            // is the nearest.
            Assert.Equal(1, index.GetNearestFace(9, 5).FaceIndex);
            // Faces 2 and 3 must still count as neighbours even though they are 11 apart.
            Assert.Contains(3, index.GetNeighbors(2));

            // A chain of 200 faces 10 apart: the downsampled path keeps points along the whole chain.
            var chain = Mesh(Enumerable.Range(0, 200).Select(i => (5f + 10 * i, 105f)).ToArray());
            var path = new NavigationPath();
            // Routes from face 0 to face 199, that is from (5, 105) to (1995, 105), 1990 units
            // along one line.
            Assert.True(new AStarPathfinder(chain, new SpatialIndex(chain)).FindPath(0, 199, new Vec2(5, 105), new Vec2(1995, 105), path, null, 1f, 0, 0));
            // The last path point is the exact goal, not the centre of the last face.
            Assert.Equal(new Vec2(1995, 105), path.PathPoints[path.Size - 1]);
            // No two consecutive points are more than 20 apart, twice the face spacing. A
            // downsampling that dropped a long stretch would fail here.
            Assert.All(Enumerable.Range(1, path.Size - 1), i => Assert.True(path.PathPoints[i].Distance(path.PathPoints[i - 1]) <= 20f));
        }
    }
}
