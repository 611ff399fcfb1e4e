using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;

namespace HeadlessCampaignServer.Tests
{
    /// <summary>A bare client of the wire protocol on loopback, for messages no client code sends.</summary>
    public sealed class ProtocolClient : IDisposable
    {
        private readonly TcpClient _tcp = new TcpClient();
        /// <summary>
        /// Shared between the receive thread and the callers of TryWaitFor, and locked on itself.
        /// </summary>
        private readonly List<(MessageType Type, byte[] Payload)> _received = new List<(MessageType, byte[])>();

        public ProtocolClient()
        {
            _tcp.Connect("127.0.0.1", 7210);
            // The thread is a background thread, so a client left open cannot keep the test
            // process alive.
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public bool Closed { get; private set; }

        public void Send(MessageType type, byte[] payload)
        {
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            MessageHeader.Create(type, payload.Length, Crc32.Compute(payload)).Write(writer);
            writer.Write(payload);
            _tcp.GetStream().Write(ms.ToArray());
        }

        public HandshakeAckMessage Handshake(string clientId, string version = "1.0.0", string heroName = "", string cultureId = "")
        {
            Send(MessageType.Handshake, new HandshakeMessage
            {
                ClientId = clientId, PlayerName = clientId, Version = version, HeroName = heroName, ClanName = heroName + " Clan",
                CultureId = cultureId, BannerCode = "", BodyProperties = ""
            }.Serialize());
            // Blocks until the ack arrives. Any other messages sent alongside it stay queued.
            return HandshakeAckMessage.Deserialize(WaitFor(MessageType.HandshakeAck));
        }

        /// <summary>The first unread message of the type (others stay unread); throws when none comes in time.</summary>
        public byte[] WaitFor(MessageType type, double seconds = 5)
        {
            // TryWaitFor returns null on timeout, and that null is turned here into a
            // TimeoutException naming the missing type.
            return TryWaitFor(type, seconds) ?? throw new TimeoutException("no " + type);
        }

        public byte[] TryWaitFor(MessageType type, double seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (_received)
                {
                    int index = _received.FindIndex(m => m.Type == type);
                    if (index >= 0)
                    {
                        var payload = _received[index].Payload;
                        _received.RemoveAt(index);
                        return payload;
                    }
                }
                // Sleeps 10 ms outside the lock between polls, which leaves the receive thread
                // free to add messages.
                Thread.Sleep(10);
            }
            return null;
        }

        private void Receive()
        {
            try
            {
                var reader = new BinaryReader(_tcp.GetStream());
                while (true)
                {
                    var header = MessageHeader.Read(reader);
                    var payload = reader.ReadBytes(header.PayloadSize);
                    lock (_received) _received.Add((header.Type, payload));
                }
            }
            catch (Exception)
            {
                // Any read failure ends the thread and marks the client closed. This includes the
                // server dropping the connection and Dispose closing the socket.
                Closed = true;
            }
        }

        public void Dispose() => _tcp.Close();
    }
}
