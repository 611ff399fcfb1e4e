/*
 * Drives the campaign network server from in-game commands and reports every outcome through the
 * in-game message feed. One NetworkServer and its ServerLoop live in static fields shared by all
 * methods. StartServer creates both, StartLoop and StopLoop start and stop ticking, and StopServer
 * or Cleanup tear them down. ManualTick and ForceUpdate pull game state through StateManager and
 * broadcast a delta by hand. TestLocalConnect acts as a loopback client: it frames a handshake as
 * header plus CRC32-checked payload, then reads back a header and its payload.
 */
using System;
using System.Diagnostics;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Network.Server;
using HeadlessCampaignServer.Sync;
using TaleWorlds.Library;
using Debug = TaleWorlds.Library.Debug;

namespace HeadlessCampaignServer.Network
{
    /// <summary>
    /// Pruebas de red y utilidades
    /// </summary>
    public static class NetworkTest
    {
        /// <summary>
        /// The one server instance shared by every method; null means it was never created or was
        /// stopped and disposed by StopServer.
        /// </summary>
        private static NetworkServer _server;
        /// <summary>
        /// Only assigned after Start succeeds, so StartLoop treats a non-null loop as proof that
        /// the server is up.
        /// </summary>
        private static ServerLoop _serverLoop;

        /// <summary>
        /// Inicia el servidor de red
        /// </summary>
        public static void StartServer()
        {
            ShowMessage("=== STARTING NETWORK SERVER ===", Colors.Magenta);

            // A server that exists but is not running falls through here and is replaced by a
            // fresh instance.
            if (_server != null && _server.IsRunning)
            {
                ShowMessage("Server already running", Colors.Yellow);
                return;
            }

            try
            {
                // Timing covers construction, handler wiring, Start and loop creation; it is only
                // reported when Start succeeds.
                Stopwatch swStart = Stopwatch.StartNew();
                
                _server = new NetworkServer();
                
                // The handlers are attached before Start, so events raised once the server runs
                // are already reported on screen.
                _server.OnClientConnected += (client) =>
                {
                    ShowMessage($"Client connected: {client.PlayerName} (ID: {client.PlayerId})", Colors.Green);
                };
                
                _server.OnClientDisconnected += (client) =>
                {
                    ShowMessage($"Client disconnected: {client.PlayerName}", Colors.Yellow);
                };
                
                _server.OnMessageReceived += (client, type, payload) =>
                {
                    ShowMessage($"Message from {client.PlayerId}: {type}", Colors.White);
                };

                // On a false result _server stays assigned but not running, and the other methods
                // then treat it as stopped.
                if (_server.Start())
                {
                    // Iniciar el loop del servidor
                    _serverLoop = new ServerLoop(_server);
                    
                    swStart.Stop();
                    // The literal 7210 is the same port that TestLocalConnect dials and ShowStatus
                    // prints.
                    ShowMessage($"Server started on port {7210}", Colors.Green);
                    ShowMessage($"Startup time: {swStart.ElapsedMilliseconds}ms", Colors.Green);
                    // The loop is created but not started, so ticking begins only when StartLoop
                    // runs.
                    ShowMessage("Use [ to start tick loop, ] to stop", Colors.Yellow);
                }
                else
                {
                    ShowMessage("Failed to start server", Colors.Red);
                }
            }
            catch (Exception ex)
            {
                // The screen shows only the message, while the debug log gets the full exception
                // with its stack trace.
                ShowMessage($"Error: {ex.Message}", Colors.Red);
                Debug.Print($"[NetworkTest] StartServer error: {ex}");
            }
        }

        /// <summary>
        /// Detiene el servidor de red
        /// </summary>
        public static void StopServer()
        {
            ShowMessage("=== STOPPING NETWORK SERVER ===", Colors.Magenta);

            if (_server == null || !_server.IsRunning)
            {
                ShowMessage("Server not running", Colors.Yellow);
                return;
            }

            // The loop is stopped and disposed before the server it was built on, so it is no
            // longer running when that server stops.
            if (_serverLoop != null)
            {
                _serverLoop.Stop();
                _serverLoop.Dispose();
                _serverLoop = null;
            }

            _server.Stop();
            _server.Dispose();
            // Clearing the field lets StartServer build a new server and makes ShowStatus report
            // NOT CREATED.
            _server = null;

            ShowMessage("Server stopped", Colors.Green);
        }

        /// <summary>
        /// Muestra el estado del servidor
        /// </summary>
        public static void ShowStatus()
        {
            ShowMessage("=== NETWORK STATUS ===", Colors.Magenta);
            
            if (_server == null)
            {
                ShowMessage("Server: NOT CREATED", Colors.Yellow);
                return;
            }

            // The colour follows the same flag as the text: green when running, red otherwise.
            ShowMessage($"Running: {_server.IsRunning}", _server.IsRunning ? Colors.Green : Colors.Red);
            ShowMessage($"Clients: {_server.ClientCount}", Colors.White);
            ShowMessage($"Port: {7210}", Colors.White);
            
            if (_serverLoop != null)
            {
                ShowMessage($"Loop: {(_serverLoop.IsRunning ? "ACTIVE" : "stopped")}", _serverLoop.IsRunning ? Colors.Green : Colors.Yellow);
                ShowMessage($"Tick: {_serverLoop.CurrentTick}, AvgTime: {_serverLoop.AverageTickTime:F2}ms", Colors.White);
                // Bytes are shown in whole kilobytes, so 3072 bytes shows as 3KB.
                ShowMessage($"Deltas: {_serverLoop.TotalDeltasSent}, Sent: {_serverLoop.TotalBytesSent / 1024}KB", Colors.White);
            }
            
            // Every client the server still holds is listed, including ones whose IsConnected is
            // already false.
            foreach (var client in _server.GetAllClients())
            {
                ShowMessage($"  - {client.PlayerName} (ID: {client.PlayerId}, Connected: {client.IsConnected})", Colors.Cyan);
            }
        }

        /// <summary>
        /// Prueba envío de evento local (simula cliente)
        /// </summary>
        public static void TestLocalConnect()
        {
            ShowMessage("=== LOCAL CONNECTION TEST ===", Colors.Magenta);
            
            // The test needs a listening server, because it connects through a real socket rather
            // than calling server methods.
            if (_server == null || !_server.IsRunning)
            {
                ShowMessage("Start server first (key 7)", Colors.Yellow);
                return;
            }

            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                
                // Conectar como cliente
                using var tcpClient = new System.Net.Sockets.TcpClient();
                // Dialling the loopback address on the server's port sends the test through the
                // same accept path as a remote client.
                tcpClient.Connect("127.0.0.1", 7210);
                ShowMessage("TCP connected", Colors.Green);
                
                // Enviar handshake
                var handshake = new HandshakeMessage
                {
                    ClientId = Guid.NewGuid().ToString(),
                    PlayerName = "TestPlayer",
                    Version = "1.0.0",
                    LastKnownTick = 0
                };
                
                // The frame is the header followed by the payload, and the checksum is CRC32 over
                // the payload bytes alone.
                var payload = handshake.Serialize();
                uint checksum = Crc32.Compute(payload);
                var header = MessageHeader.Create(MessageType.Handshake, payload.Length, checksum);
                
                // Enviar
                var networkStream = tcpClient.GetStream();
                // Header and payload are assembled in one buffer and sent with a single Write, so
                // the server reads them back to back.
                using (var ms = new System.IO.MemoryStream())
                using (var writer = new System.IO.BinaryWriter(ms))
                {
                    header.Write(writer);
                    writer.Write(payload);
                    var data = ms.ToArray();
                    networkStream.Write(data, 0, data.Length);
                }
                
                ShowMessage("Handshake sent", Colors.Green);
                
                // Recibir respuesta
                var buffer = new byte[65536];
                // With throwOnEndOfStream false, a server that closes early yields fewer bytes;
                // the size check below then skips the response without an error.
                var bytesRead = networkStream.ReadAtLeast(buffer.AsSpan(0, MessageHeader.HeaderSize), MessageHeader.HeaderSize, false);
                
                if (bytesRead == MessageHeader.HeaderSize)
                {
                    using (var ms = new System.IO.MemoryStream(buffer, 0, MessageHeader.HeaderSize))
                    using (var reader = new System.IO.BinaryReader(ms))
                    {
                        var recvHeader = MessageHeader.Read(reader);
                        ShowMessage($"Response type: {recvHeader.Type}", Colors.White);
                        
                        // The payload length comes from the received header, and ReadExactly
                        // throws if the stream ends before that many bytes arrive, which the catch
                        // below reports.
                        if (recvHeader.PayloadSize > 0)
                        {
                            var respPayload = new byte[recvHeader.PayloadSize];
                            networkStream.ReadExactly(respPayload, 0, recvHeader.PayloadSize);
                            
                            // Responses of any other type are read off the stream but not decoded.
                            if (recvHeader.Type == MessageType.HandshakeAck)
                            {
                                var ack = HandshakeAckMessage.Deserialize(respPayload);
                                ShowMessage($"Ack: Success={ack.Success}, PlayerId={ack.PlayerId}", ack.Success ? Colors.Green : Colors.Red);
                            }
                        }
                    }
                }
                
                sw.Stop();
                ShowMessage($"Test completed in {sw.ElapsedMilliseconds}ms", Colors.Green);
                
                System.Threading.Thread.Sleep(100);
                tcpClient.Close();
                ShowMessage("Test client disconnected", Colors.Yellow);
            }
            catch (Exception ex)
            {
                ShowMessage($"Error: {ex.Message}", Colors.Red);
                Debug.Print($"[NetworkTest] TestLocalConnect error: {ex}");
            }
        }

        /// <summary>
        /// Simula un tick manual del servidor
        /// </summary>
        public static void ManualTick()
        {
            if (_server == null || !_server.IsRunning)
            {
                ShowMessage("Server not running", Colors.Yellow);
                return;
            }

            // Actualizar estado
            if (StateManager.Instance != null)
            {
                // Game state is copied into StateManager before the tick, so the broadcast carries
                // current values; without an instance, the tick and broadcast still run on
                // whatever state exists.
                StateManager.Instance.UpdateFromGame();
            }

            // Tick del servidor
            _server.Tick();

            // Broadcast de cambios
            _server.BroadcastDelta();

            // The tick number is read back from the server after Tick has run.
            ShowMessage($"Tick {_server.CurrentTick} completed", Colors.White);
        }

        /// <summary>
        /// Inicia el game loop del servidor
        /// </summary>
        public static void StartLoop()
        {
            ShowMessage("=== STARTING SERVER LOOP ===", Colors.Magenta);
            
            // A null loop means StartServer has not succeeded yet.
            if (_serverLoop == null)
            {
                ShowMessage("Start server first (key 7)", Colors.Yellow);
                return;
            }

            if (_serverLoop.IsRunning)
            {
                ShowMessage("Loop already running", Colors.Yellow);
                return;
            }

            // A state refresh is pushed once before the loop starts ticking.
            _serverLoop.ForceStateUpdate();
            _serverLoop.Start();
            ShowMessage($"Loop started: {_serverLoop.TicksPerSecond} ticks/sec", Colors.Green);
        }

        /// <summary>
        /// Detiene el game loop del servidor
        /// </summary>
        public static void StopLoop()
        {
            ShowMessage("=== STOPPING SERVER LOOP ===", Colors.Magenta);
            
            if (_serverLoop == null || !_serverLoop.IsRunning)
            {
                ShowMessage("Loop not running", Colors.Yellow);
                return;
            }

            // The loop object is kept, so StartLoop can call Start on it again and the tick shown
            // below is still readable.
            _serverLoop.Stop();
            ShowMessage($"Loop stopped at tick {_serverLoop.CurrentTick}", Colors.Green);
        }

        /// <summary>
        /// Fuerza actualización del estado manualmente
        /// </summary>
        public static void ForceUpdate()
        {
            ShowMessage("=== FORCE STATE UPDATE ===", Colors.Magenta);
            
            if (StateManager.Instance == null)
            {
                ShowMessage("StateManager not available", Colors.Yellow);
                return;
            }

            try
            {
                // Any exception from the update is shown on screen only, unlike StartServer, which
                // also writes it to the debug log.
                StateManager.Instance.UpdateFromGame();
                ShowMessage($"State updated: {StateManager.Instance.PartyCount} parties, " +
                           $"{StateManager.Instance.SettlementCount} settlements", Colors.Green);
                
                // Broadcast si hay clientes
                if (_server != null && _server.IsRunning && _server.ClientCount > 0)
                {
                    // The broadcast happens only when at least one client is counted, so an update
                    // with no clients touches state alone.
                    _server.BroadcastDelta();
                    ShowMessage($"Delta sent to {_server.ClientCount} client(s)", Colors.Green);
                }
            }
            catch (Exception ex)
            {
                ShowMessage($"Error: {ex.Message}", Colors.Red);
            }
        }

        /// <summary>
        /// Limpia recursos
        /// </summary>
        public static void Cleanup()
        {
            // The loop is disposed here and its field cleared, so StopServer then skips its loop
            // block and only stops and disposes the server.
            if (_serverLoop != null)
            {
                _serverLoop.Dispose();
                _serverLoop = null;
            }
            
            // If the server is already gone or stopped, this prints the stopping banner followed
            // by "Server not running".
            StopServer();
        }

        private static void ShowMessage(string message, Color color)
        {
            // All feedback from this class goes to the in-game message feed, tinted with the given
            // colour.
            InformationManager.DisplayMessage(new InformationMessage(message, color));
        }
    }
}
