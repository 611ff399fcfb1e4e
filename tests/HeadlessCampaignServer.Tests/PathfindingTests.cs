using System.Linq;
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
            Assert.Contains("HeadlessMapScene not loaded. Use /headless_init first.", game.Run("headless.path 50 50 550 600"));
            Assert.Contains("NavMesh: 4559 faces", game.Run("headless.init"));
            Assert.Contains("HeadlessMapScene already loaded.", game.Run("headless.init"));
            Assert.Contains("Faces: 4559", game.Run("headless.status"));

            var land = game.Run("headless.path 50 50 550 600");
            Assert.Contains("Last point: (550.0, 600.0)", land);
            Assert.True(int.Parse(land.First(l => l.StartsWith("Path points: ")).Substring(13)) > 10);
            Assert.Contains(game.Run("headless.path 50 300 775 315"), l => l.StartsWith("Path NOT FOUND"));
            Assert.Contains(game.Run("headless.path 100 300 650 300"), l => l.StartsWith("Path FOUND"));

            Assert.Contains("Terrain: Road", game.Run("headless.terrain 50 300"));
            Assert.Contains("Terrain: Mountain", game.Run("headless.terrain 320 200"));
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
            Assert.Contains("No active campaign!", game.Run("headless.compare_player 500 400"));
        }

        [Fact]
        public void KeysAndGotoRouteFromThePlayerOnTheMap()
        {
            using var game = new TestGame(server: false);
            game.StartCampaign();
            Assert.Contains("NavMesh: 4559 faces", game.Run("F5"));
            Assert.Contains("Player: (160.0, 260.0)", game.Run("F6"));
            var toTown = game.Run("F8");
            Assert.Contains("Testing path to Aurelia...", toTown);
            Assert.Contains("=== PATH FOUND ===", toTown);
            Assert.Contains(game.Run("F7"), l => l.StartsWith("Testing path to ("));
            var goTo = game.Run("headless.goto aUReL");
            Assert.Contains("Target: Aurelia at (150.0, 250.0)", goTo);
            Assert.Contains("Last point: (150.0, 250.0)", goTo);
            Assert.Contains("Settlement 'nowhere' not found!", game.Run("headless.goto nowhere"));
        }
    }
}
