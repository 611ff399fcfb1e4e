using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using TaleWorlds.Library;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;

namespace HeadlessCampaignServer.Network.Client
{
    /// <summary>
    /// Client for connecting to HeadlessCampaignServer.
    /// Handles connection, handshake, and state synchronization.
    /// </summary>
    public class NetworkClient : IDisposable
    {
        private TcpClient _client;
        private NetworkStream _stream;
        private byte[] _receiveBuffer;
        private Thread _receiveThread;
        private bool _disposed;
        private readonly object _disconnectLock = new object();
        private string _clientId;
        private string _playerName;

        // Thread-safe queue for main thread callbacks
        private readonly ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();

        // Recent log lines
        private readonly ConcurrentQueue<string> _messageLog = new ConcurrentQueue<string>();

        /// <summary>
        /// Event fired when connected to server.
        /// </summary>
        public event Action OnConnected;

        /// <summary>
        /// Event fired when disconnected from server.
        /// </summary>
        public event Action<string> OnDisconnected;

        /// <summary>
        /// Event fired when full snapshot is received.
        /// </summary>
        public event Action<byte[]> OnSnapshotReceived;

        /// <summary>
        /// Event fired when delta update is received.
        /// </summary>
        public event Action<byte[]> OnDeltaReceived;

        /// <summary>
        /// Event fired when server sends a message.
        /// </summary>
        public event Action<string> OnServerMessage;

        /// <summary>
        /// Event fired when player presence list is received.
        /// </summary>
        public event Action<byte[]> OnPlayerPresenceReceived;

        /// <summary>
        /// Event fired when a player joins.
        /// </summary>
        public event Action<byte[]> OnPlayerJoinedReceived;

        /// <summary>
        /// Event fired when a player leaves.
        /// </summary>
        public event Action<byte[]> OnPlayerLeftReceived;

        /// <summary>
        /// Event fired when party assignment is received.
        /// </summary>
        public event Action<byte[]> OnPartyAssignmentReceived;

        /// <summary>
        /// Event fired when another player's character data is received (for 3D rendering).
        /// </summary>
        public event Action<byte[]> OnPlayerCharacterBroadcast;

        /// <summary>
        /// Current connection state.
        /// </summary>
        public ClientState State { get; private set; } = ClientState.Disconnected;

        /// <summary>
        /// Whether connected to server.
        /// </summary>
        public bool IsConnected => _client?.Connected ?? false;

        /// <summary>
        /// Assigned player ID.
        /// </summary>
        public int PlayerId { get; private set; }

        /// <summary>
        /// Current server tick.
        /// </summary>
        public long ServerTick { get; private set; }

        /// <summary>
        /// Server address.
        /// </summary>
        public string ServerAddress { get; private set; }

        /// <summary>
        /// Player's hero name (set before connect for join payload).
        /// </summary>
        public string CharHeroName { get; set; }

        /// <summary>
        /// Player's clan name (set before connect for join payload).
        /// </summary>
        public string CharClanName { get; set; }

        /// <summary>
        /// Player's clan short name (set before connect for join payload).
        /// </summary>
        public string CharClanShortName { get; set; }

        /// <summary>
        /// Player's banner code (set before connect for join payload).
        /// </summary>
        public string CharBannerCode { get; set; }

        /// <summary>
        /// Player's culture ID (set before connect for join payload).
        /// </summary>
        public string CharCultureId { get; set; }

        /// <summary>
        /// Player's body properties key (set before connect for join payload).
        /// </summary>
        public string CharBodyProperties { get; set; }

        /// <summary>
        /// Whether the player's character is female (set before connect for join payload).
        /// </summary>
        public bool CharIsFemale { get; set; }

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static NetworkClient Instance { get; private set; }

        /// <summary>
        /// Create a new NetworkClient.
        /// </summary>
        public NetworkClient()
        {
            // One reusable buffer serves the 13-byte header read and every payload chunk; only the
            // receive thread touches it, so payloads must be copied out before the next read.
            _receiveBuffer = new byte[65536];
            // The ID is loaded from disk when present, so the same machine presents the same
            // ClientId across sessions and reconnects.
            _clientId = GenerateClientId();
            _playerName = "Player";

            // The last constructed client becomes Instance; Dispose clears it only while it is
            // still this client.
            Instance = this;
        }

        /// <summary>
        /// Connect to server.
        /// </summary>
        public void Connect(string address, int port = 0, string playerName = null)
        {
            // Only a fully disconnected client may start a connection; Connecting and Connected
            // both reject a second call.
            if (State != ClientState.Disconnected)
            {
                Log("Already connected or connecting");
                return;
            }

            // A port of zero or below selects 7210.
            int serverPort = port > 0 ? port : 7210;
            ServerAddress = $"{address}:{serverPort}";
            // A null name keeps the previous name, which starts as "Player".
            _playerName = playerName ?? _playerName;

            // State becomes Connecting before the asynchronous connect, so a second Connect call
            // made before the callback is rejected.
            State = ClientState.Connecting;
            Log($"Connecting to {ServerAddress}...");

            try
            {
                _client = new TcpClient();
                // Completion runs OnConnectCallback on a thread-pool thread, not the game thread;
                // only synchronous errors reach the catch below.
                _client.BeginConnect(address, serverPort, OnConnectCallback, null);
            }
            catch (Exception ex)
            {
                Log($"Connect failed: {ex.Message}");
                State = ClientState.Disconnected;
            }
        }

        /// <summary>
        /// Callback when TCP connection completes.
        /// </summary>
        private void OnConnectCallback(IAsyncResult ar)
        {
            try
            {
                // EndConnect rethrows any connection failure, which the catch turns into
                // Disconnected plus a queued OnDisconnected.
                _client.EndConnect(ar);
                _stream = _client.GetStream();
                Log("TCP connected, sending handshake...");

                // Send handshake with character appearance data so server can broadcast it
                var handshake = new HandshakeMessage
                {
                    ClientId = _clientId,
                    PlayerName = _playerName,
                    Version = "1.0.0",
                    LastKnownTick = ServerTick,
                    HeroName = CharHeroName ?? "",
                    ClanName = CharClanName ?? "",
                    ClanShortName = CharClanShortName ?? "",
                    BannerCode = CharBannerCode ?? "",
                    CultureId = CharCultureId ?? "",
                    BodyProperties = CharBodyProperties ?? "",
                    IsFemale = CharIsFemale
                };

                // The log shows the raw properties, so a null shows as empty quotes even though
                // the handshake carries "".
                Log($"Handshake includes char data: Hero='{CharHeroName}', Clan='{CharClanName}', Culture='{CharCultureId}'");

                // The handshake must be written before the receive thread starts, so the server's
                // first reply answers this handshake.
                Send(MessageType.Handshake, handshake.Serialize());

                // Start receive thread
                _receiveThread = new Thread(ReceiveLoop)
                {
                    IsBackground = true,
                    Name = "NetworkClient_Receive"
                };
                // State stays Connecting until a successful HandshakeAck arrives; until then
                // SendPositionUpdate and the other senders drop their calls.
                _receiveThread.Start();
            }
            catch (Exception ex)
            {
                Log($"Connection failed: {ex.Message}");
                _client?.Close();
                State = ClientState.Disconnected;
                EnqueueMainThread(() => OnDisconnected?.Invoke(ex.Message));
            }
        }

        /// <summary>
        /// Receive loop running on background thread.
        /// </summary>
        private void ReceiveLoop()
        {
            // The loop ends once the socket reports disconnected or Dispose has run; Disconnect
            // nulls _client, which makes IsConnected false. A reconnect replaces _client, so a
            // loop left over from the old connection neither reads from nor disconnects the new one.
            var client = _client;
            while (client == _client && IsConnected && !_disposed)
            {
                try
                {
                    // Read header
                    var bytesRead = ReadFully(_receiveBuffer, 0, MessageHeader.HeaderSize);

                    // ReadFully returns 0 only when the stream ends before all 13 bytes arrive.
                    if (bytesRead == 0)
                    {
                        // Connection closed
                        if (client == _client) Disconnect("Server closed connection");
                        break;
                    }

                    MessageHeader header;
                    // The header is parsed from the first 13 bytes of the shared buffer, so header
                    // reads and header size must stay in step.
                    using (var ms = new MemoryStream(_receiveBuffer, 0, MessageHeader.HeaderSize))
                    using (var reader = new BinaryReader(ms))
                    {
                        header = MessageHeader.Read(reader);
                    }

                    // A header that fails IsValid drops the whole connection, because the frame
                    // boundary can no longer be trusted.
                    if (!header.IsValid)
                    {
                        Log("Invalid magic number, disconnecting");
                        Disconnect("Protocol error");
                        break;
                    }

                    // Read payload
                    byte[] payload = new byte[0];
                    // With a zero PayloadSize the payload stays an empty array and no checksum
                    // check is made.
                    if (header.PayloadSize > 0)
                    {
                        payload = ReadPayload(header.PayloadSize);
                        if (payload == null)
                        {
                            if (client == _client) Disconnect("Server closed connection");
                            break;
                        }

                        // Verify checksum
                        var checksum = Crc32.Compute(payload);
                        // A checksum mismatch is only logged and the payload is still processed.
                        if (checksum != header.Checksum)
                        {
                            Log("Checksum mismatch, packet may be corrupted");
                        }
                    }

                    // Process message
                    ProcessMessage(header.Type, payload);
                }
                catch (Exception ex)
                {
                    // After Dispose or Disconnect the socket close makes Read throw; the checks keep
                    // that expected exception from being logged or disconnecting a second time.
                    if (!_disposed && client == _client)
                    {
                        Log($"Receive error: {ex.Message}");
                        Disconnect("Connection error");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Read a payload of the given size in chunks, so memory grows only with the data actually received.
        /// Returns null if the connection closes first.
        /// </summary>
        private byte[] ReadPayload(int size)
        {
            using (var ms = new MemoryStream())
            {
                int remaining = size;
                while (remaining > 0)
                {
                    // For example, a 150000-byte payload with the 65536-byte buffer arrives in
                    // chunks of 65536, 65536 and 18928.
                    int chunk = Math.Min(remaining, _receiveBuffer.Length);
                    // A connection closing partway through yields null, discarding the partial
                    // payload.
                    if (ReadFully(_receiveBuffer, 0, chunk) == 0) return null;
                    ms.Write(_receiveBuffer, 0, chunk);
                    remaining -= chunk;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Read exactly the specified number of bytes.
        /// </summary>
        private int ReadFully(byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = _stream.Read(buffer, offset + totalRead, count - totalRead);
                // A partial read before the close still returns 0, so callers treat any short read
                // as a closed connection.
                if (read == 0) return 0; // Connection closed
                totalRead += read;
            }
            return totalRead;
        }

        /// <summary>
        /// Process a received message.
        /// </summary>
        private void ProcessMessage(MessageType type, byte[] payload)
        {
            switch (type)
            {
                case MessageType.HandshakeAck:
                    HandleHandshakeAck(payload);
                    break;

                case MessageType.FullSnapshot:
                    HandleFullSnapshot(payload);
                    break;

                case MessageType.DeltaUpdate:
                    HandleDeltaUpdate(payload);
                    break;

                case MessageType.Heartbeat:
                    HandleHeartbeat(payload);
                    break;

                case MessageType.Disconnect:
                    Disconnect("Server disconnected");
                    break;

                case MessageType.ServerMessage:
                    HandleServerMessage(payload);
                    break;

                case MessageType.PlayerPresence:
                    // The payload array is captured by the closure; it is freshly allocated per
                    // message, so later reads do not overwrite it.
                    EnqueueMainThread(() => OnPlayerPresenceReceived?.Invoke(payload));
                    break;

                case MessageType.PlayerJoined:
                    EnqueueMainThread(() => OnPlayerJoinedReceived?.Invoke(payload));
                    break;

                case MessageType.PlayerLeft:
                    EnqueueMainThread(() => OnPlayerLeftReceived?.Invoke(payload));
                    break;

                case MessageType.PartyAssignment:
                    EnqueueMainThread(() => OnPartyAssignmentReceived?.Invoke(payload));
                    break;

                case MessageType.PlayerCharacterBroadcast:
                    EnqueueMainThread(() => OnPlayerCharacterBroadcast?.Invoke(payload));
                    break;

                default:
                    Log($"Unknown message type: {type}");
                    break;
            }
        }

        /// <summary>
        /// Handle handshake acknowledgment.
        /// </summary>
        private void HandleHandshakeAck(byte[] payload)
        {
            var ack = HandshakeAckMessage.Deserialize(payload);

            // A rejected handshake disconnects, passing the server's error text as the reason.
            if (ack.Success)
            {
                PlayerId = ack.PlayerId;
                // Seeding ServerTick here means a later reconnect reports it as LastKnownTick in
                // the handshake.
                ServerTick = ack.ServerTick;
                State = ClientState.Connected;

                Log($"Connected! PlayerId: {PlayerId}, ServerTick: {ServerTick}");
                EnqueueMainThread(() => OnConnected?.Invoke());
            }
            else
            {
                Log($"Handshake rejected: {ack.ErrorMessage}");
                Disconnect(ack.ErrorMessage);
            }
        }

        /// <summary>
        /// Handle full state snapshot.
        /// </summary>
        private void HandleFullSnapshot(byte[] payload)
        {
            var snapshot = FullSnapshotMessage.Deserialize(payload);
            ServerTick = snapshot.ServerTick;

            Log($"Received full snapshot: {snapshot.StateData.Length} bytes, tick {ServerTick}");
            EnqueueMainThread(() => OnSnapshotReceived?.Invoke(snapshot.StateData));
        }

        /// <summary>
        /// Handle delta update.
        /// </summary>
        private void HandleDeltaUpdate(byte[] payload)
        {
            var delta = DeltaUpdateMessage.Deserialize(payload);
            ServerTick = delta.ServerTick;

            // Empty deltas still advance ServerTick but raise no event.
            if (delta.DeltaData.Length > 0)
            {
                EnqueueMainThread(() => OnDeltaReceived?.Invoke(delta.DeltaData));
            }
        }

        /// <summary>
        /// Handle heartbeat.
        /// </summary>
        private void HandleHeartbeat(byte[] payload)
        {
            var heartbeat = HeartbeatMessage.Deserialize(payload);
            // The heartbeat payload is echoed back unchanged.
            ServerTick = heartbeat.ServerTick;

            // Send heartbeat back
            Send(MessageType.Heartbeat, payload);
        }

        /// <summary>
        /// Handle server message.
        /// </summary>
        private void HandleServerMessage(byte[] payload)
        {
            using (var ms = new MemoryStream(payload))
            using (var reader = new BinaryReader(ms))
            {
                // Server text is a UInt16 length prefix followed by that many UTF-8 bytes, so at
                // most 65535 bytes.
                var length = reader.ReadUInt16();
                var message = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length));

                Log($"Server: {message}");
                EnqueueMainThread(() => OnServerMessage?.Invoke(message));
            }
        }

        /// <summary>
        /// Send position update.
        /// </summary>
        public void SendPositionUpdate(float posX, float posY, float bearing, byte flags, string clanId = null)
        {
            // Position updates are dropped silently when not connected, unlike move and resync
            // requests, which log.
            if (State != ClientState.Connected) return;

            var update = new PositionUpdateMessage
            {
                PosX = posX,
                PosY = posY,
                Bearing = bearing,
                Flags = flags,
                ClanId = clanId ?? ""
            };

            Send(MessageType.PositionUpdate, update.Serialize());
        }

        /// <summary>
        /// Send move party command.
        /// </summary>
        public void SendMoveCommand(uint partyId, float x, float y, uint? targetSettlement = null, uint? targetParty = null)
        {
            if (State != ClientState.Connected)
            {
                Log("Not connected");
                return;
            }

            var move = new MovePartyMessage
            {
                PartyId = partyId,
                DestinationX = x,
                DestinationY = y,
                TargetSettlementId = targetSettlement,
                TargetPartyId = targetParty
            };

            Send(MessageType.MoveParty, move.Serialize());
            Log($"Sent move command: Party {partyId} to ({x:F1}, {y:F1})");
        }

        /// <summary>
        /// Request full resync.
        /// </summary>
        public void RequestResync(string reason = "Manual request")
        {
            if (State != ClientState.Connected)
            {
                Log("Not connected");
                return;
            }

            var request = new RequestSyncMessage
            {
                LastKnownTick = ServerTick,
                Reason = reason
            };

            Send(MessageType.RequestSync, request.Serialize());
            Log($"Requested resync: {reason}");
        }

        /// <summary>
        /// Send a message to server.
        /// </summary>
        private void Send(MessageType type, byte[] payload)
        {
            // Sends after disconnect are silently ignored; Disconnect has nulled _stream.
            if (_stream == null || !IsConnected) return;

            try
            {
                // An empty payload carries checksum 0 without computing a CRC.
                var checksum = payload.Length > 0 ? Crc32.Compute(payload) : 0u;
                var header = MessageHeader.Create(type, payload.Length, checksum);

                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    header.Write(writer);
                    if (payload.Length > 0)
                        writer.Write(payload);

                    // Header and payload are assembled into one buffer and written in one call so
                    // the receive thread's heartbeat replies and game-thread sends cannot
                    // interleave under the lock.
                    var data = ms.ToArray();
                    lock (_stream)
                    {
                        _stream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // Send failures are only logged; a broken socket is noticed by the receive loop.
                Log($"Send error: {ex.Message}");
            }
        }

        /// <summary>
        /// Disconnect from server.
        /// </summary>
        public void Disconnect(string reason = "User requested")
        {
            // The state check and set are made under one lock, so Disconnect runs once, whether it
            // is reached from the receive thread, a server message, the user or Dispose.
            lock (_disconnectLock)
            {
                if (State == ClientState.Disconnected) return;

                // State is set before the goodbye message, and Send does not check State, so the
                // Disconnect message is still written.
                State = ClientState.Disconnected;
            }

            try
            {
                if (IsConnected)
                {
                    Send(MessageType.Disconnect, new byte[0]);
                }
            }
            catch { }

            // Closing the stream unblocks a pending Read on the receive thread, which then exits
            // through its catch.
            _stream?.Close();
            _client?.Close();
            _stream = null;
            _client = null;

            Log($"Disconnected: {reason}");
            EnqueueMainThread(() => OnDisconnected?.Invoke(reason));
        }

        /// <summary>
        /// Process queued actions on main thread.
        /// Call this from your main thread (e.g., in a Harmony patch).
        /// </summary>
        public void Update()
        {
            // Actions run in arrival order; one failing action is logged and does not stop the
            // rest.
            while (_mainThreadActions.TryDequeue(out var action))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.Print($"[NetworkClient] Main thread action error: {ex.Message}", 0, Debug.DebugColor.White);
                }
            }
        }

        /// <summary>
        /// Get the most recent log lines.
        /// </summary>
        public string[] GetRecentLogs(int count = 10)
        {
            // For example, 100 stored lines with count 10 copy lines 90 to 99; fewer stored lines
            // than count return all of them.
            var logs = _messageLog.ToArray();
            int start = Math.Max(0, logs.Length - count);
            var result = new string[Math.Min(count, logs.Length)];
            Array.Copy(logs, start, result, 0, result.Length);
            return result;
        }

        private void EnqueueMainThread(Action action)
        {
            _mainThreadActions.Enqueue(action);
        }

        private void Log(string message)
        {
            var entry = $"[{DateTime.Now:HH:mm:ss}] {message}";
            _messageLog.Enqueue(entry);
            // The log is capped at 100 entries, discarding the oldest first.
            while (_messageLog.Count > 100)
            {
                _messageLog.TryDequeue(out _);
            }

            Debug.Print($"[NetworkClient] {message}", 0, Debug.DebugColor.White);
        }

        private string GenerateClientId()
        {
            // Generate or load persistent client ID
            var idPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HeadlessCampaignServer",
                "client_id.txt"
            );

            try
            {
                if (System.IO.File.Exists(idPath))
                {
                    // An existing file's trimmed content is used as-is, even if empty.
                    return System.IO.File.ReadAllText(idPath).Trim();
                }

                var id = Guid.NewGuid().ToString();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(idPath));
                System.IO.File.WriteAllText(idPath, id);
                return id;
            }
            catch
            {
                // If the file cannot be read or written, a fresh ID is used for this session only.
                return Guid.NewGuid().ToString();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // _disposed is set before disconnecting so the receive loop stops without logging the
            // socket error.
            _disposed = true;

            Disconnect("Disposing");
            if (Instance == this) Instance = null;
        }
    }
}
