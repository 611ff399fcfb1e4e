/*
 * Wraps one accepted TcpClient and turns its byte stream into framed messages, each a fixed-size
 * header followed by a payload. Receiving runs as a chain: StartReceiving begins an asynchronous
 * header read, OnHeaderReceived finishes and validates the header, and ReadPayload or the
 * empty-payload branch hands the message to OnMessageReceived. After that, StartReceiving is armed
 * again, so only one read is pending at a time. Send frames outgoing messages the same way under a
 * lock on the stream. Any failure goes through Disconnect, which raises OnDisconnected and then
 * Dispose; the _disposed flag then stops every entry point.
 */
using System;
using System.IO;
using System.Net.Sockets;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Network.Server
{
    /// <summary>
    /// Representa una conexión de cliente al servidor
    /// </summary>
    public class ClientConnection : IDisposable
    {
        /// <summary>
        /// Cleared in Dispose, which makes IsConnected false for any callback still running.
        /// </summary>
        private TcpClient _client;
        private NetworkStream _stream;
        /// <summary>
        /// A 64 KiB buffer reused for header bytes and payload chunks; its length is also the
        /// largest payload accepted.
        /// </summary>
        private byte[] _receiveBuffer;
        /// <summary>
        /// Set on the first Dispose and checked by every public and callback entry, so work that
        /// arrives after closing returns at once.
        /// </summary>
        private bool _disposed;

        public int PlayerId { get; private set; }
        public string ClientId { get; private set; }
        public string PlayerName { get; private set; }
        /// <summary>
        /// TcpClient.Connected reflects the socket state as of the last I/O operation, and it reads
        /// false once the client is nulled.
        /// </summary>
        public bool IsConnected => _client?.Connected ?? false;
        public long LastKnownTick { get; set; }
        /// <summary>
        /// Refreshed on every received message, never on sends.
        /// </summary>
        public DateTime LastActivity { get; private set; }
        /// <summary>
        /// Holds the default DateTime until MarkHeartbeatSent is first called.
        /// </summary>
        public DateTime LastHeartbeatSent { get; private set; }

        // Datos del personaje elegidos por el jugador
        public string HeroName { get; set; }
        public string ClanName { get; set; }
        public string ClanShortName { get; set; }
        public string BannerCode { get; set; }
        public string CultureId { get; set; }
        public string BodyProperties { get; set; }
        public bool IsFemale { get; set; }

        // Eventos
        public event Action<ClientConnection, MessageType, byte[]> OnMessageReceived;
        public event Action<ClientConnection> OnDisconnected;

        /// <summary>
        /// The connection takes the client and its stream; Dispose later closes both.
        /// </summary>
        public ClientConnection(TcpClient client, int playerId)
        {
            _client = client;
            _stream = client.GetStream();
            _receiveBuffer = new byte[65536];
            PlayerId = playerId;
            LastActivity = DateTime.UtcNow;
        }

        /// <summary>
        /// ClientId and PlayerName stay null until this runs, so an earlier disconnect logs an
        /// empty name.
        /// </summary>
        public void SetClientInfo(string clientId, string playerName)
        {
            ClientId = clientId;
            PlayerName = playerName;
        }

        public void MarkHeartbeatSent()
        {
            LastHeartbeatSent = DateTime.UtcNow;
        }

        /// <summary>
        /// Each completed message calls this again, which keeps exactly one header read
        /// outstanding.
        /// </summary>
        public void StartReceiving()
        {
            if (_disposed || !IsConnected) return;

            try
            {
                // Leer header primero
                _stream.BeginRead(_receiveBuffer, 0, MessageHeader.HeaderSize, 
                    new AsyncCallback(OnHeaderReceived), null);
            }
            catch (Exception ex)
            {
                Debug.Print($"[ClientConnection] StartReceiving error: {ex.Message}");
                Disconnect();
            }
        }

        private void OnHeaderReceived(IAsyncResult ar)
        {
            if (_disposed || !IsConnected) return;

            try
            {
                // A zero count from EndRead means the peer closed the connection.
                int bytesRead = _stream.EndRead(ar);
                
                if (bytesRead == 0)
                {
                    Disconnect();
                    return;
                }

                // Completar el header si llegó fragmentado
                while (bytesRead < MessageHeader.HeaderSize)
                {
                    // Header bytes still missing are read synchronously at the right offset; if 3
                    // bytes arrived, this reads HeaderSize minus 3 bytes into offset 3.
                    int read = _stream.Read(_receiveBuffer, bytesRead, MessageHeader.HeaderSize - bytesRead);
                    if (read == 0)
                    {
                        Disconnect();
                        return;
                    }
                    bytesRead += read;
                }

                // Parsear header
                using (var ms = new MemoryStream(_receiveBuffer, 0, MessageHeader.HeaderSize))
                using (var reader = new BinaryReader(ms))
                {
                    // IsValid decides whether the header's magic number matches, as the debug
                    // message below reports.
                    var header = MessageHeader.Read(reader);

                    if (!header.IsValid)
                    {
                        Debug.Print($"[ClientConnection] Invalid magic number from {PlayerId}");
                        Disconnect();
                        return;
                    }

                    // Los mensajes de un cliente caben en el buffer de recepción; uno mayor no se acumula
                    if (header.PayloadSize > _receiveBuffer.Length)
                    {
                        Debug.Print($"[ClientConnection] Payload of {header.PayloadSize} bytes too large from {PlayerId}");
                        Disconnect();
                        return;
                    }

                    // Leer payload si existe
                    if (header.PayloadSize > 0)
                    {
                        // ReadPayload re-arms receiving itself after the message is handled.
                        ReadPayload(header);
                    }
                    else
                    {
                        // A zero-length message is passed on as an empty array, not null.
                        ProcessMessage(header.Type, new byte[0]);
                        StartReceiving(); // Continuar escuchando
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[ClientConnection] OnHeaderReceived error: {ex.Message}");
                Disconnect();
            }
        }

        private void ReadPayload(MessageHeader header)
        {
            byte[] payload;
            int totalRead = 0;

            try
            {
                // El payload se acumula a medida que llega, por bloques del buffer de recepción
                using (var payloadStream = new MemoryStream())
                {
                    while (totalRead < header.PayloadSize)
                    {
                        // Reads are capped at the buffer size and the bytes still owed; a
                        // 1000-byte payload arriving as 600 and then 400 bytes takes two passes.
                        int toRead = Math.Min(_receiveBuffer.Length, header.PayloadSize - totalRead);
                        int read = _stream.Read(_receiveBuffer, 0, toRead);
                        if (read == 0)
                        {
                            Disconnect();
                            return;
                        }
                        // Bytes are copied out of the shared buffer because the next header read
                        // overwrites it.
                        payloadStream.Write(_receiveBuffer, 0, read);
                        totalRead += read;
                    }

                    payload = payloadStream.ToArray();
                }

                // Verificar checksum
                uint calculatedChecksum = Crc32.Compute(payload);
                if (calculatedChecksum != header.Checksum)
                {
                    Debug.Print($"[ClientConnection] Checksum mismatch from {PlayerId}");
                    // Continuar de todos modos
                }

                // The handler runs on this thread before the next read is armed, so messages from
                // one client are delivered in order.
                ProcessMessage(header.Type, payload);
                StartReceiving(); // Continuar escuchando
            }
            catch (Exception ex)
            {
                Debug.Print($"[ClientConnection] ReadPayload error: {ex.Message}");
                Disconnect();
            }
        }

        private void ProcessMessage(MessageType type, byte[] payload)
        {
            LastActivity = DateTime.UtcNow;
            // Handlers run on the network callback thread, not the game thread.
            OnMessageReceived?.Invoke(this, type, payload);
        }

        public void Send(MessageType type, byte[] payload)
        {
            if (_disposed || !IsConnected) return;

            try
            {
                // An empty payload gets a checksum of 0 instead of a CRC32 computed over no bytes.
                uint checksum = payload.Length > 0 ? Crc32.Compute(payload) : 0;
                var header = MessageHeader.Create(type, payload.Length, checksum);

                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    header.Write(writer);
                    if (payload.Length > 0)
                    {
                        writer.Write(payload);
                    }

                    // Header and payload are written as one array, so the locked write below sends
                    // the whole frame at once.
                    var data = ms.ToArray();
                    // El bucle del servidor y los callbacks de recepción envían al mismo cliente;
                    // el lock impide que dos mensajes se entremezclen en el stream
                    lock (_stream)
                    {
                        _stream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[ClientConnection] Send error: {ex.Message}");
                Disconnect();
            }
        }

        public void Disconnect()
        {
            // Only the first call proceeds, so OnDisconnected is raised once per connection.
            if (_disposed) return;

            Debug.Print($"[ClientConnection] Player {PlayerId} ({PlayerName}) disconnected");
            // Handlers run before Dispose, so PlayerId and PlayerName are still readable inside
            // them.
            OnDisconnected?.Invoke(this);
            Dispose();
        }

        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;

            try
            {
                // Errors while closing are swallowed, so the fields below are always cleared.
                _stream?.Close();
                _client?.Close();
            }
            catch { }

            _stream = null;
            _client = null;
        }
    }
}
