/*
 * Drives the server on a dedicated background thread at a 500 ms cadence. Each tick pulls state
 * from the game, advances movement, lets the network server handle heartbeats and timeouts,
 * broadcasts the state delta and player presence, and then clears dirty flags. Because of that
 * order, changes gathered in a tick are sent before they are cleared. The loop also keeps running
 * counters for ticks, deltas sent, estimated bytes sent and an average tick time over blocks of
 * ten ticks, which GetStats formats as text.
 */
using System;
using System.Diagnostics;
using System.Threading;
using HeadlessCampaignServer.Coop;
using HeadlessCampaignServer.Movement;
using HeadlessCampaignServer.Sync;
using TaleWorlds.Library;
using Debug = TaleWorlds.Library.Debug;

namespace HeadlessCampaignServer.Network.Server
{
    /// <summary>
    /// Main server tick loop running at 2 ticks per second.
    /// Handles campaign simulation and state broadcasting.
    /// </summary>
    public class ServerLoop : IDisposable
    {
        private Thread? _loopThread;
        private bool _disposed;
        private NetworkServer _server;
        private Stopwatch _tickWatch;

        public static ServerLoop? Instance { get; private set; }
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Separate from NetworkServer.CurrentTick; Start resets it to 0, and it advances once per
        /// loop iteration that completes without an exception.
        /// </summary>
        public long CurrentTick { get; private set; }
        public int TicksPerSecond => 2;

        // Performance metrics
        public float AverageTickTime { get; private set; }
        public int TotalDeltasSent { get; private set; }
        /// <summary>
        /// Counts delta payload bytes multiplied by the client count, without message headers.
        /// </summary>
        public long TotalBytesSent { get; private set; }
        public int ClientsServed => _server?.ClientCount ?? 0;

        private float _tickTimeSum;
        private int _tickCount;

        public ServerLoop(NetworkServer server)
        {
            _server = server;
            _tickWatch = new Stopwatch();
            Instance = this;
        }

        /// <summary>
        /// Starts the server loop on a background thread.
        /// </summary>
        public void Start()
        {
            if (IsRunning)
            {
                Debug.Print("[ServerLoop] Already running", 0, Debug.DebugColor.White);
                return;
            }

            // Without a state manager, Start returns here and IsRunning stays false.
            if (StateManager.Instance == null)
            {
                Debug.Print("[ServerLoop] StateManager not available!", 0, Debug.DebugColor.White);
                return;
            }

            IsRunning = true;
            CurrentTick = 0;

            _loopThread = new Thread(LoopThread)
            {
                IsBackground = true,
                Name = "ServerLoop_Tick",
                Priority = ThreadPriority.AboveNormal
            };
            _loopThread.Start();

            Debug.Print($"[ServerLoop] Started at {TicksPerSecond} ticks/sec", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Stops the server loop.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }

            IsRunning = false;
            // The loop sees IsRunning as false only at the end of its current tick; after the
            // 1-second wait the reference is dropped even if the thread has not yet exited.
            _loopThread?.Join(1000); // Wait up to 1 second
            _loopThread = null;

            Debug.Print($"[ServerLoop] Stopped at tick {CurrentTick}", 0, Debug.DebugColor.White);
        }

        private void LoopThread()
        {
            TimeSpan targetInterval = TimeSpan.FromMilliseconds(500);
            DateTime lastTickTime = DateTime.UtcNow;

            while (IsRunning && !_disposed)
            {
                try
                {
                    _tickWatch.Restart();

                    // Update campaign state from game
                    UpdateStateFromGame();

                    // Simulate movement between campaign events
                    SimulateMovement();

                    // Run network server tick (handle timeouts, heartbeats)
                    _server?.Tick();

                    // Broadcast deltas to all clients
                    BroadcastDelta();

                    // Broadcast player presence
                    BroadcastPlayerPresence();

                    // Clear dirty flags
                    StateManager.Instance?.ClearAllDirtyFlags();

                    CurrentTick++;
                    _tickWatch.Stop();

                    // Track performance
                    UpdateTickStats((float)_tickWatch.Elapsed.TotalMilliseconds);

                    // Wait for next tick
                    TimeSpan elapsed = DateTime.UtcNow - lastTickTime;
                    TimeSpan sleepTime = targetInterval - elapsed;

                    if (sleepTime > TimeSpan.Zero)
                    {
                        Thread.Sleep(sleepTime);
                    }

                    lastTickTime = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    Debug.Print($"[ServerLoop] Tick error: {ex.Message}", 0, Debug.DebugColor.White);
                    Thread.Sleep(100); // Prevent tight error loop
                }
            }
        }

        private void UpdateStateFromGame()
        {
            StateManager.Instance?.UpdateFromGame();
        }

        private void SimulateMovement()
        {
            if (MovementSimulator.Instance == null)
            {
                return;
            }

            try
            {
                // 0.5 / 3600 is about 0.000139; the 0.5 matches the 500 ms tick interval.
                float dt = 0.5f / 3600f;
                MovementSimulator.Instance.SimulateTick(dt);
            }
            catch (Exception ex)
            {
                Debug.Print($"[ServerLoop] Movement error: {ex.Message}", 0, Debug.DebugColor.White);
            }
        }

        private void BroadcastDelta()
        {
            if (_server == null || StateManager.Instance == null)
            {
                return;
            }

            if (_server.ClientCount == 0)
            {
                return; // No clients = no work
            }

            try
            {
                // Serialize and broadcast
                byte[] deltaData = StateManager.Instance.SerializeDeltaUpdate();
                // Counters change only for a non-empty delta; a 200-byte delta with 3 clients adds
                // 600 to TotalBytesSent.
                if (deltaData.Length > 0)
                {
                    _server.BroadcastDelta();
                    TotalDeltasSent++;
                    TotalBytesSent += deltaData.Length * _server.ClientCount;
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[ServerLoop] Broadcast error: {ex.Message}", 0, Debug.DebugColor.White);
            }
        }

        private void BroadcastPlayerPresence()
        {
            if (_server == null || _server.ClientCount == 0)
            {
                return;
            }

            try
            {
                var tracker = Coop.PlayerPresenceTracker.Instance;
                if (tracker == null)
                {
                    return;
                }

                // Positions are refreshed before broadcasting, so the presence message carries
                // this tick's values.
                tracker.UpdatePositions();
                tracker.BroadcastPresence();
            }
            catch (Exception ex)
            {
                Debug.Print($"[ServerLoop] Presence broadcast error: {ex.Message}", 0, Debug.DebugColor.White);
            }
        }

        private void UpdateTickStats(float tickTimeMs)
        {
            _tickTimeSum += tickTimeMs;
            _tickCount++;

            // AverageTickTime stays 0 until the first 10 samples. Samples summing to 250 ms give
            // 25 ms, and then the sum and count start over.
            if (_tickCount >= 10) // Average over 10 ticks (5 seconds)
            {
                AverageTickTime = _tickTimeSum / _tickCount;
                _tickTimeSum = 0;
                _tickCount = 0;
            }
        }

        /// <summary>
        /// Forces an immediate state update (outside the normal loop).
        /// </summary>
        public void ForceStateUpdate()
        {
            StateManager.Instance?.UpdateFromGame();
        }

        /// <summary>
        /// Gets performance statistics.
        /// </summary>
        public string GetStats()
        {
            // Bytes are shown as whole kilobytes by integer division, so 5000 bytes prints as 4KB.
            return $"Tick: {CurrentTick}, Clients: {ClientsServed}, " +
                   $"Deltas: {TotalDeltasSent}, Sent: {TotalBytesSent / 1024}KB, " +
                   $"AvgTick: {AverageTickTime:F2}ms";
        }

        /// <summary>
        /// _disposed is set before Stop, so the loop condition also ends the thread.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Stop();
            Instance = null;
        }
    }
}
