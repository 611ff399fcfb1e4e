using System;
using System.IO;
using System.Linq;
using System.Threading;
using Game;
using HeadlessCampaignServer;
using HeadlessCampaignServer.Coop;
using TaleWorlds.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeadlessCampaignServer.Tests
{
    /// <summary>
    /// The stand-in game run in-process, as a server (BANNERLORD_HEADLESS=1) or a client, with the
    /// module loaded from Modules/ as the game loads it. Saves of earlier runs are removed first.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        public GameHost Host { get; } = new GameHost();

        public TestGame(bool server, bool keepSaves = false)
        {
            Environment.SetEnvironmentVariable("BANNERLORD_HEADLESS", server ? "1" : null);
            ClientPatches.ServerAddress = "127.0.0.1";
            foreach (var dir in keepSaves ? new string[0] : new[] { "Saves", "Modules/HeadlessCampaignServer/ServerSaves" })
            {
                var path = Path.Combine(AppContext.BaseDirectory, dir);
                if (Directory.Exists(path)) foreach (var file in Directory.GetFiles(path)) File.Delete(file);
            }
            // Singletons of an earlier game in this process would stay bound to its server.
            PlayerPresenceTracker.Instance?.Dispose();
            CoopManager.Instance.Cleanup();
            GhostPartyManager.Instance?.Dispose();
            Persistence.PlayerRegistry.Instance.Clear();
            Sync.SafeStateApplicator.Instance?.InvalidateCache();
            Host.Start();
        }

        /// <summary>Types the lines and runs frames until each is handled, plus one frame.</summary>
        public string[] Run(params string[] lines)
        {
            int start = Host.Lines.Length;
            foreach (var line in lines) Host.Type(line);
            while (Host.Busy) Host.Tick();
            Host.Tick();
            return Host.Lines.Skip(start).ToArray();
        }

        /// <summary>Runs frames in real time until the condition holds or the time is up.</summary>
        public bool RunUntil(Func<bool> condition, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                Host.Tick();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Starts a new campaign from the main menu (client) and waits for the map.</summary>
        public void StartCampaign(string option = "New Online Game")
        {
            Run("menu " + option);
            Assert.True(RunUntil(() => Host.Lines.Contains("[Game] State: MapState") && TaleWorlds.CampaignSystem.Campaign.Current != null));
            Run();
        }

        public bool Printed(string text) => Host.Lines.Any(l => l.Contains(text));

        /// <summary>Runs the stand-in game executable as a client pointed at this machine, types the lines, returns its output.</summary>
        public static string RunProcess(string typedLines)
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", "Game.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.Environment["BANNERLORD_SERVER_ADDRESS"] = "127.0.0.1";
            start.Environment.Remove("BANNERLORD_HEADLESS");
            using var process = System.Diagnostics.Process.Start(start);
            process.StandardInput.WriteLine(typedLines);
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));
            return output;
        }

        public void Dispose()
        {
            Host.Quit();
            Environment.SetEnvironmentVariable("BANNERLORD_HEADLESS", null);
        }
    }
}
