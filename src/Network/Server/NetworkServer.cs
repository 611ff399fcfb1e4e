/*
 * Accepts TCP connections, gives each one a numeric player id and routes its decoded messages.
 * Connections live in a concurrent map keyed by player id. Handshake, heartbeat, disconnect,
 * sync-request and position messages are handled here, and every other type is passed on through
 * OnMessageReceived. A successful handshake sends an acknowledgment, raises OnClientConnected and
 * sends a full state snapshot; after that the client receives deltas and broadcasts. Tick must be
 * called periodically to advance CurrentTick, send heartbeats and drop silent clients. Party moves
 * from position updates go to the main-thread dispatcher instead of being applied on the receiving
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Sync;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using Debug = TaleWorlds.Library.Debug;

namespace HeadlessCampaignServer.Network.Server
{
    /// <summary>
    /// TCP server that listens for headless client connections.
    /// Handles client lifecycle and message routing.
    /// </summary>
    public class NetworkServer : IDisposable
    {
        private TcpListener _listener;
        /// <summary>
        /// Keyed by the player id assigned on accept; entries are added in OnClientAccepted and
        /// removed when a connection reports disconnection or when Stop clears the map.
        /// </summary>
        private ConcurrentDictionary<int, ClientConnection> _clients;
        /// <summary>
        /// Entries are written on handshake but never removed here, including on disconnect, so a
        /// returning client id still finds its last mapping.
        /// </summary>
        private ConcurrentDictionary<string, int> _clientIdToPlayerId;  // Maps persistent client ID -> player ID
        /// <summary>
        /// Incremented atomically before use, so the first accepted connection receives player id
        /// 2, and concurrent accepts never share an id.
        /// </summary>
        private int _nextPlayerId;
        private bool _disposed;

        /// <summary>
        /// Set by the constructor, so the most recently constructed server is the one exposed;
        /// Dispose resets it to null.
        /// </summary>
        public static NetworkServer? Instance { get; private set; }
        public bool IsRunning { get; private set; }
        public int ClientCount => _clients.Count;
        /// <summary>
        /// Advanced only by Tick, and stamped into handshake acknowledgments, snapshots, deltas and
        /// heartbeats.
        /// </summary>
        public long CurrentTick { get; private set; }

        public event Action<ClientConnection>? OnClientConnected;
        public event Action<ClientConnection>? OnClientDisconnected;
        public event Action<ClientConnection, MessageType, byte[]>? OnMessageReceived;

        public NetworkServer()
        {
            _clients = new ConcurrentDictionary<int, ClientConnection>();
            _clientIdToPlayerId = new ConcurrentDictionary<string, int>();
            _nextPlayerId = 1;
            // Position updates are applied through the dispatcher, which the game thread drains.
            if (MainThreadDispatcher.Instance == null)
                new MainThreadDispatcher();
            Instance = this;
        }

        /// <summary>
        /// Starts the server listening for connections.
        /// </summary>
        public bool Start(int port = 0)
        {
            // A second Start call does nothing more and ignores the port argument.
            if (IsRunning)
            {
                return true;
            }

            try
            {
                // A port of zero or below selects the default listening port.
                int listenPort = port > 0 ? port : 7210;
                _listener = new TcpListener(IPAddress.Any, listenPort);
                _listener.Start();
                IsRunning = true;

                Debug.Print($"[NetworkServer] Started on port {listenPort}", 0, Debug.DebugColor.White);

                // Start accepting connections
                _listener.BeginAcceptTcpClient(OnClientAccepted, null);

                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[NetworkServer] Failed to start: {ex.Message}", 0, Debug.DebugColor.White);
                return false;
            }
        }

        /// <summary>
        /// Stops the server and disconnects all clients.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }

            IsRunning = false;

            // Disconnect all clients
            foreach (var client in _clients.Values)
            {
                client.Dispose();
            }
            _clients.Clear();

            _listener?.Stop();
            _listener = null;

            Debug.Print("[NetworkServer] Stopped", 0, Debug.DebugColor.White);
        }

        private void OnClientAccepted(IAsyncResult ar)
        {
            // After Stop the listener is closed, so the pending accept completes here; returning
            // without re-arming ends the accept chain.
            if (!IsRunning)
            {
                return;
            }

            try
            {
                TcpClient tcpClient = _listener.EndAcceptTcpClient(ar);

                // Check if server is full
                if (_clients.Count >= 32)
                {
                    Debug.Print("[NetworkServer] Max clients reached, rejecting connection", 0, Debug.DebugColor.White);
                    tcpClient.Close();
                }
                else
                {
                    int playerId = Interlocked.Increment(ref _nextPlayerId);
                    var connection = new ClientConnection(tcpClient, playerId);

                    // Handlers are attached and the connection stored before receiving starts, so
                    // even the first message finds both the handlers and the map entry.
                    connection.OnMessageReceived += HandleClientMessage;
                    connection.OnDisconnected += HandleClientDisconnect;

                    _clients[playerId] = connection;
                    connection.StartReceiving();

                    Debug.Print($"[NetworkServer] Client connected, assigned PlayerId {playerId}", 0, Debug.DebugColor.White);
                }

                // Continue accepting
                _listener.BeginAcceptTcpClient(OnClientAccepted, null);
            }
            catch (Exception ex)
            {
                // A failure after Stop is expected and stays silent; while running, the accept is
                // re-armed so one failed accept does not stop new connections.
                if (IsRunning)
                {
                    Debug.Print($"[NetworkServer] Accept error: {ex.Message}", 0, Debug.DebugColor.White);
                    _listener?.BeginAcceptTcpClient(OnClientAccepted, null);
                }
            }
        }

        private void HandleClientMessage(ClientConnection client, MessageType type, byte[] payload)
        {
            // Exceptions from any handler are logged here and not rethrown into the connection's
            // callback.
            try
            {
                switch (type)
                {
                    case MessageType.Handshake:
                        HandleHandshake(client, payload);
                        break;

                    case MessageType.Heartbeat:
                        // A client's heartbeat answers ours; receiving it refreshed LastActivity.
                        break;

                    case MessageType.Disconnect:
                        client.Disconnect();
                        break;

                    case MessageType.RequestSync:
                        HandleSyncRequest(client, payload);
                        break;

                    case MessageType.PositionUpdate:
                        HandlePositionUpdate(client, payload);
                        break;

                    // Types the server does not handle itself are forwarded to subscribers
                    // together with the raw payload.
                    default:
                        OnMessageReceived?.Invoke(client, type, payload);
                        break;
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[NetworkServer] Message handling error: {ex.Message}", 0, Debug.DebugColor.White);
            }
        }

        private void HandleHandshake(ClientConnection client, byte[] payload)
        {
            var handshake = HandshakeMessage.Deserialize(payload);

            Debug.Print($"[NetworkServer] Handshake from {handshake.PlayerName} (ClientId: {handshake.ClientId})", 0, Debug.DebugColor.White);

            // Check protocol version
            if (handshake.Version != "1.0.0")
            {
                var ack = new HandshakeAckMessage
                {
                    Success = false,
                    ErrorMessage = $"Version mismatch. Server: 1.0.0, Client: {handshake.Version}"
                };
                client.Send(MessageType.HandshakeAck, ack.Serialize());
                client.Disconnect();
                return;
            }

            // Check for reconnection with existing identity
            if (!string.IsNullOrEmpty(handshake.ClientId) && _clientIdToPlayerId.TryGetValue(handshake.ClientId, out _))
            {
                Debug.Print($"[NetworkServer] Reconnection detected for ClientId {handshake.ClientId}", 0, Debug.DebugColor.White);
            }

            client.SetClientInfo(handshake.ClientId, handshake.PlayerName);
            client.LastKnownTick = handshake.LastKnownTick;

            // Store character data from handshake
            if (handshake.HasCharacterData)
            {
                client.HeroName = handshake.HeroName;
                client.ClanName = handshake.ClanName;
                client.ClanShortName = handshake.ClanShortName;
                client.BannerCode = handshake.BannerCode;
                client.CultureId = handshake.CultureId;
                client.BodyProperties = handshake.BodyProperties;
                client.IsFemale = handshake.IsFemale;
                Debug.Print($"[NetworkServer] Character data: Hero='{handshake.HeroName}', " +
                           $"Clan='{handshake.ClanName}', Culture='{handshake.CultureId}', " +
                           $"Banner={handshake.BannerCode?.Length ?? 0} chars, " +
                           $"Body={handshake.BodyProperties?.Length ?? 0} chars, " +
                           $"Female={handshake.IsFemale}", 0, Debug.DebugColor.White);
            }
            else
            {
                Debug.Print($"[NetworkServer] No character data in handshake (old client?)", 0, Debug.DebugColor.White);
            }

            // Store client ID mapping for future reconnections
            if (!string.IsNullOrEmpty(handshake.ClientId))
            {
                _clientIdToPlayerId[handshake.ClientId] = client.PlayerId;
            }

            // Send acknowledgment
            var response = new HandshakeAckMessage
            {
                Success = true,
                PlayerId = client.PlayerId,
                ServerTick = CurrentTick
            };
            client.Send(MessageType.HandshakeAck, response.Serialize());

            // Notify that client is connected
            OnClientConnected?.Invoke(client);

            // Send full state snapshot
            SendFullSnapshot(client);
        }

        private void HandlePositionUpdate(ClientConnection client, byte[] payload)
        {
            try
            {
                var update = PositionUpdateMessage.Deserialize(payload);
                // NaN or infinite coordinates or bearing are dropped before they reach either the
                // presence tracker or the party position.
                if (!IsFinite(update.PosX) || !IsFinite(update.PosY) || !IsFinite(update.Bearing))
                {
                    Debug.Print($"[NetworkServer] Ignoring non-finite position from {client.PlayerId}", 0, Debug.DebugColor.White);
                    return;
                }

                var tracker = Coop.PlayerPresenceTracker.Instance;
                if (tracker != null)
                {
                    // The tracker is updated directly on the receiving thread, unlike the party
                    // move below.
                    tracker.UpdatePlayerPosition(client.PlayerId, update.PosX, update.PosY, update.Bearing, update.Flags, update.ClanId);
                }

                // Move the client's party on the server map
                var coopManager = Coop.CoopManager.Instance;
                if (coopManager != null)
                {
                    MobileParty party = coopManager.GetClientParty(client.PlayerId);
                    // The cast to object forces a plain reference null check; the party must also
                    // still be active to be moved.
                    if ((object)party != null && party.IsActive)
                    {
                        Vec2 position = new Vec2(update.PosX, update.PosY);
                        // This runs on the connection's receive callback, so the move is queued for
                        // the game thread, which ticks the parties.
                        MainThreadDispatcher.Instance?.Enqueue(() => party.Position = new CampaignVec2(position, true));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[NetworkServer] PositionUpdate error from {client.PlayerId}: {ex.Message}", 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// True for ordinary numbers, false for NaN and for positive or negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void HandleSyncRequest(ClientConnection client, byte[] payload)
        {
            // The request's reason is only logged; every sync request is answered with a full
            // snapshot.
            var request = RequestSyncMessage.Deserialize(payload);
            Debug.Print($"[NetworkServer] Sync request from {client.PlayerId}: {request.Reason}", 0, Debug.DebugColor.White);

            SendFullSnapshot(client);
        }

        /// <summary>
        /// Sends a full state snapshot to a client.
        /// </summary>
        public void SendFullSnapshot(ClientConnection client)
        {
            // Without a state manager nothing is sent, so the client gets no snapshot and no error
            // reply.
            if (StateManager.Instance == null)
            {
                Debug.Print($"[NetworkServer] StateManager not initialized, cannot send snapshot", 0, Debug.DebugColor.White);
                return;
            }

            // Serialize current state
            byte[] stateData = StateManager.Instance.SerializeFullSnapshot();

            var snapshot = new FullSnapshotMessage
            {
                ServerTick = CurrentTick,
                StateData = stateData
            };

            client.Send(MessageType.FullSnapshot, snapshot.Serialize());

            Debug.Print($"[NetworkServer] Sent full snapshot to {client.PlayerId} ({stateData.Length} bytes)", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Broadcasts a delta update to all connected clients.
        /// </summary>
        public void BroadcastDelta()
        {
            // Returns early when no one is connected, so the delta is not serialized on an empty
            // server.
            if (StateManager.Instance == null || _clients.Count == 0)
            {
                return;
            }

            byte[] deltaData = StateManager.Instance.SerializeDeltaUpdate();
            if (deltaData.Length == 0)
            {
                return; // No changes
            }

            // BaseTick assumes the client holds the previous tick's state; with CurrentTick 42 the
            // delta is labelled as going from 41 to 42.
            var delta = new DeltaUpdateMessage
            {
                ServerTick = CurrentTick,
                BaseTick = CurrentTick - 1,
                DeltaData = deltaData
            };

            // Serialized once, and the same byte array is sent to every connected client.
            byte[] payload = delta.Serialize();

            foreach (var client in _clients.Values)
            {
                if (client.IsConnected)
                {
                    client.Send(MessageType.DeltaUpdate, payload);
                }
            }
        }

        /// <summary>
        /// Broadcasts a message to all connected clients.
        /// </summary>
        public void Broadcast(MessageType type, byte[] payload, int? excludePlayerId = null)
        {
            // With excludePlayerId set to 3, every connected client except player 3 receives the
            // message; null sends it to all.
            foreach (var client in _clients.Values)
            {
                if (client.IsConnected && (excludePlayerId == null || client.PlayerId != excludePlayerId.Value))
                {
                    client.Send(type, payload);
                }
            }
        }

        private void HandleClientDisconnect(ClientConnection client)
        {
            // TryRemove does nothing if the entry is already gone, for example after Stop cleared
            // the map; subscribers are notified either way.
            _clients.TryRemove(client.PlayerId, out _);
            OnClientDisconnected?.Invoke(client);
            Debug.Print($"[NetworkServer] Client {client.PlayerId} removed, {_clients.Count} remaining", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Called each server tick to send heartbeats and check timeouts.
        /// </summary>
        public void Tick()
        {
            if (!IsRunning)
            {
                return;
            }

            // CurrentTick advances even when no clients are connected.
            CurrentTick++;

            // Send heartbeats to idle clients
            var now = DateTime.UtcNow;
            // ConcurrentDictionary.Values returns a snapshot, so disconnections that remove
            // entries during the loop don't disturb it.
            foreach (var client in _clients.Values)
            {
                // Check for timeout
                if ((now - client.LastActivity).TotalMilliseconds > 15000)
                {
                    Debug.Print($"[NetworkServer] Client {client.PlayerId} timed out", 0, Debug.DebugColor.White);
                    client.Disconnect();
                    continue;
                }

                // Send heartbeat if needed
                if ((now - client.LastHeartbeatSent).TotalMilliseconds > 5000)
                {
                    SendHeartbeat(client);
                }
            }
        }

        private void SendHeartbeat(ClientConnection client)
        {
            try
            {
                var msg = new HeartbeatMessage { ServerTick = CurrentTick };
                client.Send(MessageType.Heartbeat, msg.Serialize());
                // Marked only after Send returns without throwing, so a failed heartbeat is tried
                // again on the next tick.
                client.MarkHeartbeatSent();
            }
            catch (Exception ex)
            {
                Debug.Print($"[NetworkServer] Heartbeat error: {ex.Message}", 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Gets a client by player ID.
        /// </summary>
        public ClientConnection? GetClient(int playerId)
        {
            _clients.TryGetValue(playerId, out var client);
            return client;
        }

        /// <summary>
        /// Gets all connected clients.
        /// </summary>
        public IEnumerable<ClientConnection> GetAllClients()
        {
            // Returns a snapshot of the current connections, not a live view.
            return _clients.Values;
        }

        /// <summary>
        /// Repeated calls do nothing; the first one stops the server and clears the static
        /// instance.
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
