/*
 * Packs state bytes and the player registry into one Deflate-compressed byte image with a
 * checksum, and unpacks it again. CreateSnapshot builds a payload of two length-prefixed blocks,
 * compresses it, computes a CRC-32 over the compressed bytes and puts a 32-byte header in front.
 * LoadSnapshot reverses those steps and, along the way, restores PlayerRegistry from the second
 * block. ValidateSnapshot and GetSnapshotInfo inspect a file without decompressing it, and all
 * three readers must walk the header fields in the order CreateSnapshot writes them.
 */
using System;
using System.IO;
using System.IO.Compression;
using TaleWorlds.Library;
using HeadlessCampaignServer.Sync;

namespace HeadlessCampaignServer.Persistence
{
    /// <summary>
    /// Handles serialization, compression, and validation of server state snapshots.
    /// Uses a custom format for efficiency with large Bannerlord game states.
    /// </summary>
    public static class SnapshotManager
    {
        /// <summary>
        /// Written as four chars through BinaryWriter's default UTF-8 encoding, which takes one
        /// byte each because all four are ASCII. It is compared on load, and any other first four
        /// bytes mean the data isn't a snapshot.
        /// </summary>
        private const string MAGIC = "HCS1";  // Headless Campaign Server v1
        /// <summary>
        /// Stored in every header. LoadSnapshot rejects only versions greater than this one, so
        /// equal or lower versions are read with the current layout.
        /// </summary>
        private const int FORMAT_VERSION = 1;
        private const int HEADER_SIZE = 32;
        
        // Flags
        private const uint FLAG_COMPRESSED = 0x01;
        /// <summary>
        /// Set when the payload carries a registry block; LoadSnapshot restores the registry only
        /// when this flag is set and the block length is positive.
        /// </summary>
        private const uint FLAG_HAS_PLAYERS = 0x02;
        
        /// <summary>
        /// Create a complete snapshot file from serialized state data
        /// </summary>
        /// <param name="stateData">Raw serialized state bytes from StateManager</param>
        /// <param name="stateVersion">Current state version</param>
        /// <param name="includePlayerRegistry">Whether to include player registry</param>
        /// <returns>Complete snapshot bytes ready for disk storage</returns>
        public static byte[] CreateSnapshot(byte[] stateData, uint stateVersion, bool includePlayerRegistry = true)
        {
            try
            {
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    // Build payload
                    byte[] payload;
                    using (var payloadMs = new MemoryStream())
                    using (var payloadWriter = new BinaryWriter(payloadMs))
                    {
                        // Write state data with length prefix
                        payloadWriter.Write(stateData.Length);
                        // The Int32 prefix lets LoadSnapshot read back exactly this many bytes
                        // before the registry block starts.
                        payloadWriter.Write(stateData);
                        
                        // Write player registry if requested
                        if (includePlayerRegistry)
                        {
                            using (var registryMs = new MemoryStream())
                            using (var registryWriter = new BinaryWriter(registryMs))
                            {
                                // The registry is serialized into its own buffer first, so that
                                // its byte length can be written ahead of it, in the same
                                // length-prefixed layout as the state block.
                                PlayerRegistry.Instance.Serialize(registryWriter);
                                var registryData = registryMs.ToArray();
                                payloadWriter.Write(registryData.Length);
                                payloadWriter.Write(registryData);
                            }
                        }
                        else
                        {
                            // A zero length keeps the payload layout fixed: the reader always
                            // reads a second Int32 and skips the registry when it is 0.
                            payloadWriter.Write(0);  // No registry
                        }
                        
                        payload = payloadMs.ToArray();
                    }
                    
                    // Compress payload
                    byte[] compressed;
                    using (var compressMs = new MemoryStream())
                    {
                        // leaveOpen is true so that disposing the DeflateStream, which flushes the
                        // final compressed block, doesn't close compressMs before ToArray reads
                        // it.
                        using (var deflate = new DeflateStream(compressMs, CompressionLevel.Fastest, true))
                        {
                            deflate.Write(payload, 0, payload.Length);
                        }
                        compressed = compressMs.ToArray();
                    }
                    
                    // Calculate CRC
                    uint crc = CalculateCRC32(compressed);
                    
                    // Build flags
                    uint flags = FLAG_COMPRESSED;
                    // FLAG_COMPRESSED is always set. LoadSnapshot decompresses whatever the flags
                    // say and only looks at FLAG_HAS_PLAYERS.
                    if (includePlayerRegistry) flags |= FLAG_HAS_PLAYERS;
                    
                    // Write header
                    writer.Write(MAGIC.ToCharArray());          // 4 bytes: Magic
                    // The header adds up to 4 + 4 + 8 + 4 + 4 + 4 + 4 = 32 bytes, given the
                    // one-byte magic characters, and the compressed payload follows straight after
                    // it.
                    writer.Write(FORMAT_VERSION);                // 4 bytes: Format version
                    // The creation time in UTC Unix milliseconds, separate from the state version;
                    // loaders convert it back only for display and sorting.
                    writer.Write(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());  // 8 bytes: Timestamp
                    writer.Write(stateVersion);                  // 4 bytes: State version
                    // The checksum covers only the compressed payload bytes, not the header
                    // fields.
                    writer.Write(crc);                           // 4 bytes: CRC32 of compressed data
                    writer.Write(compressed.Length);             // 4 bytes: Compressed payload size
                    writer.Write(flags);                         // 4 bytes: Flags
                    // Total header: 32 bytes
                    
                    // Write compressed payload
                    writer.Write(compressed);
                    
                    // For example, 1,000,000 state bytes compressed to 250,000 are logged as
                    // 25.0%. The ratio uses only the state length, not the full payload that
                    // includes the registry.
                    Debug.Print($"[SnapshotManager] Created snapshot: {stateData.Length} bytes state → {compressed.Length} bytes compressed ({(float)compressed.Length/stateData.Length*100:F1}%)");
                    
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[SnapshotManager] CreateSnapshot failed: {ex.Message}");
                // Rethrown after logging, so callers such as SaveServerState still see the
                // exception.
                throw;
            }
        }
        
        /// <summary>
        /// Load state data from a snapshot file
        /// </summary>
        /// <param name="snapshotData">Complete snapshot file bytes</param>
        /// <returns>Tuple of (stateData, stateVersion, timestamp)</returns>
        public static (byte[] stateData, uint stateVersion, long timestamp) LoadSnapshot(byte[] snapshotData)
        {
            try
            {
                using (var ms = new MemoryStream(snapshotData))
                using (var reader = new BinaryReader(ms))
                {
                    // Read header
                    var magic = new string(reader.ReadChars(4));
                    if (magic != MAGIC)
                        throw new InvalidDataException($"Invalid snapshot magic: '{magic}' (expected '{MAGIC}')");
                    
                    var version = reader.ReadInt32();
                    if (version > FORMAT_VERSION)
                        throw new InvalidDataException($"Snapshot version {version} is newer than supported {FORMAT_VERSION}");
                    
                    var timestamp = reader.ReadInt64();
                    var stateVersion = reader.ReadUInt32();
                    var storedCrc = reader.ReadUInt32();
                    var compressedSize = reader.ReadInt32();
                    var flags = reader.ReadUInt32();
                    
                    // Read compressed payload
                    var compressed = reader.ReadBytes(compressedSize);
                    
                    // Verify CRC
                    var calculatedCrc = CalculateCRC32(compressed);
                    // ReadBytes returns fewer bytes on a truncated file instead of throwing, so a
                    // short payload normally shows up here as a checksum mismatch.
                    if (calculatedCrc != storedCrc)
                        throw new InvalidDataException($"Snapshot checksum mismatch: expected {storedCrc:X8}, got {calculatedCrc:X8}");
                    
                    // Decompress payload
                    byte[] payload;
                    using (var compressedMs = new MemoryStream(compressed))
                    using (var deflate = new DeflateStream(compressedMs, CompressionMode.Decompress))
                    using (var decompressedMs = new MemoryStream())
                    {
                        // The whole payload is decompressed into memory before parsing, so memory
                        // use grows with the uncompressed size.
                        deflate.CopyTo(decompressedMs);
                        payload = decompressedMs.ToArray();
                    }
                    
                    // Parse payload
                    using (var payloadMs = new MemoryStream(payload))
                    using (var payloadReader = new BinaryReader(payloadMs))
                    {
                        // Read state data
                        var stateLength = payloadReader.ReadInt32();
                        var stateData = payloadReader.ReadBytes(stateLength);
                        
                        // Read player registry if present
                        var registryLength = payloadReader.ReadInt32();
                        // When there is no registry, the registry in memory is left as it was
                        // rather than cleared.
                        if (registryLength > 0 && (flags & FLAG_HAS_PLAYERS) != 0)
                        {
                            var registryData = payloadReader.ReadBytes(registryLength);
                            using (var registryMs = new MemoryStream(registryData))
                            using (var registryReader = new BinaryReader(registryMs))
                            {
                                // Deserialize clears and refills the shared PlayerRegistry and
                                // marks every player offline, so loading a snapshot changes the
                                // registry before the caller restores the state bytes.
                                PlayerRegistry.Instance.Deserialize(registryReader);
                            }
                        }
                        
                        var saveTime = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
                        Debug.Print($"[SnapshotManager] Loaded snapshot: v{stateVersion}, {stateData.Length} bytes, saved {saveTime:G}");
                        
                        return (stateData, stateVersion, timestamp);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[SnapshotManager] LoadSnapshot failed: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// Get metadata without fully loading the snapshot
        /// </summary>
        public static (uint stateVersion, long timestamp, int stateSize) GetSnapshotInfo(byte[] snapshotData)
        {
            using (var ms = new MemoryStream(snapshotData))
            using (var reader = new BinaryReader(ms))
            {
                // This method has no catch: a wrong magic gives (0, 0, 0), but data shorter than
                // the header throws EndOfStreamException to the caller.
                var magic = new string(reader.ReadChars(4));
                if (magic != MAGIC)
                    return (0, 0, 0);
                    
                reader.ReadInt32();  // version
                var timestamp = reader.ReadInt64();
                var stateVersion = reader.ReadUInt32();
                reader.ReadUInt32();  // crc
                var compressedSize = reader.ReadInt32();
                
                // The third value is the compressed payload length from the header, not the
                // uncompressed state length.
                return (stateVersion, timestamp, compressedSize);
            }
        }
        
        /// <summary>
        /// Validate a snapshot without loading full data
        /// </summary>
        public static bool ValidateSnapshot(byte[] snapshotData)
        {
            try
            {
                using (var ms = new MemoryStream(snapshotData))
                using (var reader = new BinaryReader(ms))
                {
                    var magic = new string(reader.ReadChars(4));
                    if (magic != MAGIC) return false;
                    
                    // The format version isn't checked here, so a file in a newer format can pass
                    // validation and then be rejected by LoadSnapshot.
                    reader.ReadInt32();  // version
                    reader.ReadInt64();  // timestamp
                    reader.ReadUInt32(); // stateVersion
                    var storedCrc = reader.ReadUInt32();
                    var compressedSize = reader.ReadInt32();
                    reader.ReadUInt32(); // flags
                    
                    var compressed = reader.ReadBytes(compressedSize);
                    var calculatedCrc = CalculateCRC32(compressed);
                    
                    // Only the magic and the payload CRC are checked, and any read exception,
                    // including one from a truncated header, gives false.
                    return calculatedCrc == storedCrc;
                }
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Calculate CRC32 checksum
        /// </summary>
        private static uint CalculateCRC32(byte[] data)
        {
            // The standard reflected CRC-32 used by zlib and PNG: polynomial 0xEDB88320, a
            // register preset to all ones and an inverted result. The ASCII bytes "123456789" give
            // 0xCBF43926.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    // A step without branches: if the low bit is 1, then (1 - 1) is 0 and its
                    // complement is all ones, so the polynomial is XORed in. If the low bit is 0,
                    // then 0 - 1 wraps to 0xFFFFFFFF and its complement is 0, so the register is
                    // only shifted.
                    crc = (crc >> 1) ^ (0xEDB88320 & ~((crc & 1) - 1));
                }
            }
            return ~crc;
        }
    }
}
