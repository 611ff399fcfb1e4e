/*
 * Frames a full state snapshot as an 8-byte ServerTick, a 4-byte length, and then the opaque
 * StateData bytes. Deserialize mirrors this order.
 */
using System.IO;

namespace HeadlessCampaignServer.Network.Protocol.Messages
{
    /// <summary>
    /// Server -> Client full state snapshot.
    /// </summary>
    public class FullSnapshotMessage
    {
        public long ServerTick { get; set; }
        public byte[] StateData { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(ServerTick);
                // The length prefix lets Deserialize read exactly StateData.Length bytes back. A
                // null StateData cannot be written.
                writer.Write(StateData.Length);
                writer.Write(StateData);
                return ms.ToArray();
            }
        }

        public static FullSnapshotMessage Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                return new FullSnapshotMessage
                {
                    ServerTick = reader.ReadInt64(),
                    StateData = reader.ReadBytes(reader.ReadInt32())
                };
            }
        }
    }
}
