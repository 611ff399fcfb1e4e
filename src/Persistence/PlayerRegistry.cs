using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Persistence
{
    /// <summary>
    /// Tracks all players by their persistent ID.
    /// Players maintain their position/state even when offline.
    /// When offline, their party goes into "hold" mode (no AI behavior).
    /// </summary>
    public class PlayerRegistry
    {
        /// <summary>
        /// Lazily created on first access without locking, so the first access must not race
        /// between threads or two registries could exist.
        /// </summary>
        private static PlayerRegistry _instance;
        public static PlayerRegistry Instance => _instance ?? (_instance = new PlayerRegistry());
        
        // Player ID -> Player session (persistent across disconnections)
        private readonly Dictionary<string, PlayerSession> _players = new Dictionary<string, PlayerSession>();
        
        // Party ID -> Player ID (reverse lookup)
        private readonly Dictionary<uint, string> _partyToPlayer = new Dictionary<uint, string>();
        
        /// <summary>
        /// A player's persistent session data
        /// </summary>
        public class PlayerSession
        {
            public string PlayerId { get; set; }
            public uint PartyId { get; set; }
            public bool IsOnline { get; set; }
            public uint LastKnownStateVersion { get; set; }
            public DateTime LastActivity { get; set; }
            public DateTime LastSaveTime { get; set; }
            public bool IsInSettlement { get; set; }
        }
        
        /// <summary>
        /// Register a player (called when they first connect)
        /// </summary>
        public PlayerSession RegisterPlayer(string playerId, uint partyId)
        {
            // A known ID keeps its original party; the partyId passed on reconnect is ignored and
            // the reverse lookup is not touched.
            if (_players.TryGetValue(playerId, out var existing))
            {
                // Player reconnecting
                existing.IsOnline = true;
                existing.LastActivity = DateTime.UtcNow;
                Debug.Print($"[PlayerRegistry] Player '{playerId}' reconnected, owns Party {existing.PartyId}");
                return existing;
            }
            
            // New player
            var session = new PlayerSession
            {
                PlayerId = playerId,
                PartyId = partyId,
                IsOnline = true,
                LastKnownStateVersion = 0,
                LastActivity = DateTime.UtcNow,
                LastSaveTime = DateTime.MinValue,
                IsInSettlement = false
            };
            
            // Indexer assignment rather than Add, so a party ID already mapped to another player
            // is silently reassigned to this one in the reverse lookup.
            _players[playerId] = session;
            _partyToPlayer[partyId] = playerId;
            
            Debug.Print($"[PlayerRegistry] New player '{playerId}' registered with Party {partyId}");
            return session;
        }
        
        /// <summary>
        /// Mark player as offline (put party on hold)
        /// </summary>
        public void PlayerDisconnected(string playerId)
        {
            // Unknown IDs (and the null ID of a client refused before its handshake) are ignored;
            // the session and its party mapping are kept so the party stays owned and on hold.
            if (playerId != null && _players.TryGetValue(playerId, out var session))
            {
                session.IsOnline = false;
                session.LastActivity = DateTime.UtcNow;
                
                Debug.Print($"[PlayerRegistry] Player '{playerId}' disconnected. Party {session.PartyId} now in HOLD mode");
            }
        }
        
        /// <summary>
        /// Get player session by ID
        /// </summary>
        public PlayerSession GetPlayer(string playerId)
        {
            // Returns null for an unknown player rather than throwing.
            _players.TryGetValue(playerId, out var session);
            return session;
        }
        
        /// <summary>
        /// Get player ID for a party
        /// </summary>
        public string GetPlayerByParty(uint partyId)
        {
            // Returns null when no player owns the party.
            _partyToPlayer.TryGetValue(partyId, out var playerId);
            return playerId;
        }
        
        /// <summary>
        /// Check if a party belongs to a player (online or not)
        /// </summary>
        public bool IsPlayerParty(uint partyId)
        {
            return _partyToPlayer.ContainsKey(partyId);
        }
        
        /// <summary>
        /// Check if a party is on hold (offline with no AI)
        /// </summary>
        public bool IsPartyOnHold(uint partyId)
        {
            // A party is on hold only when it maps to a player who is offline; unowned parties
            // report false.
            if (_partyToPlayer.TryGetValue(partyId, out var playerId))
            {
                if (_players.TryGetValue(playerId, out var session))
                {
                    return !session.IsOnline;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Record player entered a settlement (potential save point)
        /// </summary>
        public void PlayerEnteredSettlement(string playerId)
        {
            // Stamps LastSaveTime at entry; no save is written here.
            if (_players.TryGetValue(playerId, out var session))
            {
                session.IsInSettlement = true;
                session.LastSaveTime = DateTime.UtcNow;
                Debug.Print($"[PlayerRegistry] Player '{playerId}' entered settlement - SAVE POINT");
            }
        }
        
        /// <summary>
        /// Record player left a settlement
        /// </summary>
        public void PlayerLeftSettlement(string playerId)
        {
            if (_players.TryGetValue(playerId, out var session))
            {
                session.IsInSettlement = false;
            }
        }
        
        /// <summary>
        /// Update player's last known state version
        /// </summary>
        public void UpdatePlayerStateVersion(string playerId, uint stateVersion)
        {
            if (_players.TryGetValue(playerId, out var session))
            {
                session.LastKnownStateVersion = stateVersion;
            }
        }
        
        /// <summary>
        /// Get all online players
        /// </summary>
        public IEnumerable<PlayerSession> GetOnlinePlayers()
        {
            // Lazy query over the live dictionary: enumerate it before the registry changes, or
            // copy it with ToList.
            return _players.Values.Where(p => p.IsOnline);
        }
        
        /// <summary>
        /// Get all offline players
        /// </summary>
        public IEnumerable<PlayerSession> GetOfflinePlayers()
        {
            return _players.Values.Where(p => !p.IsOnline);
        }
        
        /// <summary>
        /// Get all players
        /// </summary>
        public IEnumerable<PlayerSession> GetAllPlayers()
        {
            return _players.Values;
        }
        
        /// <summary>
        /// Get total player count
        /// </summary>
        public int TotalPlayers => _players.Count;
        
        /// <summary>
        /// Get online player count
        /// </summary>
        public int OnlinePlayers => _players.Values.Count(p => p.IsOnline);
        
        /// <summary>
        /// Get offline player count
        /// </summary>
        public int OfflinePlayers => _players.Values.Count(p => !p.IsOnline);
        
        /// <summary>
        /// Serialize registry for persistence
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            // Layout per player: string ID, uint party, bool online, uint state version, two Int64
            // DateTime binaries, bool settlement. Deserialize must read exactly this order.
            writer.Write(_players.Count);
            
            foreach (var kvp in _players)
            {
                writer.Write(kvp.Key);                    // Player ID
                writer.Write(kvp.Value.PartyId);          // Party ID
                writer.Write(kvp.Value.IsOnline);         // Online status (will be false after load)
                writer.Write(kvp.Value.LastKnownStateVersion);
                // ToBinary keeps the DateTimeKind, so UtcNow values come back as UTC after
                // FromBinary.
                writer.Write(kvp.Value.LastActivity.ToBinary());
                writer.Write(kvp.Value.LastSaveTime.ToBinary());
                writer.Write(kvp.Value.IsInSettlement);
            }
        }
        
        /// <summary>
        /// Restore registry from persistence
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            // Loading replaces the whole roster, so players registered before the load are
            // dropped.
            _players.Clear();
            _partyToPlayer.Clear();
            
            // The count is read before any entry, and a truncated stream throws midway, leaving a
            // partly filled registry.
            int count = reader.ReadInt32();
            
            for (int i = 0; i < count; i++)
            {
                string playerId = reader.ReadString();
                var session = new PlayerSession
                {
                    PlayerId = playerId,
                    PartyId = reader.ReadUInt32(),
                    IsOnline = reader.ReadBoolean(),
                    LastKnownStateVersion = reader.ReadUInt32(),
                    LastActivity = DateTime.FromBinary(reader.ReadInt64()),
                    LastSaveTime = DateTime.FromBinary(reader.ReadInt64()),
                    IsInSettlement = reader.ReadBoolean()
                };
                
                // All players start offline after server restart
                session.IsOnline = false;
                
                // A duplicate ID or party in the stream overwrites the earlier entry, so Loaded
                // may report more players than were kept.
                _players[playerId] = session;
                _partyToPlayer[session.PartyId] = playerId;
            }
            
            Debug.Print($"[PlayerRegistry] Loaded {count} players from save");
        }
        
        /// <summary>
        /// Clear all player data
        /// </summary>
        public void Clear()
        {
            _players.Clear();
            _partyToPlayer.Clear();
        }
        
        /// <summary>
        /// Get status string for debugging
        /// </summary>
        public string GetStatusString()
        {
            return $"Players: {TotalPlayers} total, {OnlinePlayers} online, {OfflinePlayers} offline (HOLD)";
        }
    }
}
