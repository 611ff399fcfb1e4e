/*
 * Keeps a map, keyed by player id, of the players connected to the server and their last reported
 * map state. Entries are added and removed by the NetworkServer connect and disconnect events,
 * which the constructor subscribes to. A join is sent to the other clients and a leave to all
 * clients. UpdatePlayerPosition and SetAssignedPartyId change an entry in place, and
 * BroadcastPresence sends every entry to all clients as one PlayerPresence message. The
 * constructor publishes the object as Instance, and Dispose undoes the subscriptions, clears the
 * map and resets Instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Network.Server;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Coop
{
    /// <summary>
    /// Tracks all connected players and their real positions on the server.
    /// Broadcasts PlayerPresence (0x40) so all clients see each other.
    /// </summary>
    public class PlayerPresenceTracker
    {
        /// <summary>
        /// ConcurrentDictionary lets the connect, disconnect, update and broadcast paths touch the
        /// map without a separate lock. The PlayerInfo objects stored in it are changed in place
        /// without locking.
        /// </summary>
        private NetworkServer _server;
        private readonly ConcurrentDictionary<int, PlayerInfo> _players = new ConcurrentDictionary<int, PlayerInfo>();

        public class PlayerInfo
        {
            public int PlayerId { get; set; }
            public string PlayerName { get; set; }
            public float PosX { get; set; }
            public float PosY { get; set; }
            public float Bearing { get; set; }
            /// <summary>
            /// Visibility starts true, so a player who has just joined shows up before sending any
            /// position.
            /// </summary>
            public bool IsVisible { get; set; } = true;
            public bool IsInSettlement { get; set; }
            public bool IsInBattle { get; set; }
            public string ClanId { get; set; }
            public uint AssignedPartyId { get; set; }
            public DateTime LastUpdate { get; set; }
        }

        /// <summary>
        /// Instance points to the most recently constructed tracker and becomes null after Dispose.
        /// </summary>
        public static PlayerPresenceTracker Instance { get; private set; }
        public int PlayerCount => _players.Count;

        public PlayerPresenceTracker(NetworkServer server)
        {
            _server = server;
            Instance = this;

            server.OnClientConnected += OnClientConnected;
            server.OnClientDisconnected += OnClientDisconnected;

            Debug.Print("[PlayerPresenceTracker] Initialized", 0, Debug.DebugColor.Red);
        }

        private void OnClientConnected(ClientConnection client)
        {
            var info = new PlayerInfo
            {
                PlayerId = client.PlayerId,
                PlayerName = client.PlayerName ?? $"Player_{client.PlayerId}",
                LastUpdate = DateTime.UtcNow
            };
            // The indexer overwrites any entry with the same id instead of throwing, so a repeated
            // id starts again with a fresh position and state.
            _players[client.PlayerId] = info;

            Debug.Print($"[PlayerPresenceTracker] Player {info.PlayerName} (ID:{client.PlayerId}) added",
                        0, Debug.DebugColor.Red);

            var joinMsg = new PlayerJoinedMessage
            {
                PlayerId = client.PlayerId,
                PlayerName = info.PlayerName
            };
            _server.Broadcast(MessageType.PlayerJoined, joinMsg.Serialize(), client.PlayerId);
        }

        private void OnClientDisconnected(ClientConnection client)
        {
            // A PlayerLeft message goes out only when an entry was actually removed, so a repeated
            // disconnect for one id broadcasts once.
            if (_players.TryRemove(client.PlayerId, out var info))
            {
                Debug.Print($"[PlayerPresenceTracker] Player {info.PlayerName} (ID:{client.PlayerId}) removed",
                            0, Debug.DebugColor.Red);

                var leftMsg = new PlayerLeftMessage
                {
                    PlayerId = client.PlayerId,
                    Reason = "disconnected"
                };
                _server.Broadcast(MessageType.PlayerLeft, leftMsg.Serialize());
            }
        }

        /// <summary>
        /// flags bits: 0x01 visible, 0x02 in settlement, 0x04 in battle. For example flags 0x05
        /// means visible and in battle but not in a settlement. An unknown playerId is ignored, and
        /// an empty clanId keeps the previous clan.
        /// </summary>
        public void UpdatePlayerPosition(int playerId, float posX, float posY, float bearing, byte flags, string clanId)
        {
            if (_players.TryGetValue(playerId, out var info))
            {
                info.PosX = posX;
                info.PosY = posY;
                info.Bearing = bearing;
                info.IsVisible = (flags & 0x01) != 0;
                info.IsInSettlement = (flags & 0x02) != 0;
                info.IsInBattle = (flags & 0x04) != 0;
                if (!string.IsNullOrEmpty(clanId)) info.ClanId = clanId;
                info.LastUpdate = DateTime.UtcNow;
            }
        }

        public void UpdatePositions()
        {
        }

        public void BroadcastPresence()
        {
            // Nothing is sent when there is no server, no tracked player or no connected client.
            if (_server == null || _players.IsEmpty) return;
            if (_server.ClientCount == 0) return; // No clients connected, skip

            // The message carries the server tick and one entry per tracked player. A null ClanId
            // is sent as "" and the flags are packed again by BuildFlags.
            var msg = new PlayerPresenceMessage
            {
                ServerTick = _server.CurrentTick,
                Players = new List<PlayerPresenceEntry>(
                    System.Linq.Enumerable.Select(_players.Values, p => new PlayerPresenceEntry
                    {
                        PlayerId = p.PlayerId,
                        PlayerName = p.PlayerName,
                        PosX = p.PosX,
                        PosY = p.PosY,
                        Bearing = p.Bearing,
                        Flags = BuildFlags(p),
                        ClanId = p.ClanId ?? "",
                        AssignedPartyId = p.AssignedPartyId
                    })
                )
            };

            _server.Broadcast(MessageType.PlayerPresence, msg.Serialize());
        }

        /// <summary>
        /// This packs the same bit layout that UpdatePlayerPosition reads, so a round trip keeps
        /// the three flags. Any other bits a client sent are not kept.
        /// </summary>
        private byte BuildFlags(PlayerInfo info)
        {
            byte flags = 0;
            if (info.IsVisible) flags |= 0x01;
            if (info.IsInSettlement) flags |= 0x02;
            if (info.IsInBattle) flags |= 0x04;
            return flags;
        }

        /// <summary>
        /// The party id is stored only for a player already in the map. Unknown ids are ignored
        /// without logging.
        /// </summary>
        public void SetAssignedPartyId(int playerId, uint partyId)
        {
            if (_players.TryGetValue(playerId, out var info))
            {
                info.AssignedPartyId = partyId;
                Debug.Print($"[PlayerPresenceTracker] Player {playerId} assigned party {partyId}",
                            0, Debug.DebugColor.Red);
            }
        }

        public IEnumerable<PlayerInfo> GetAllPlayers() => _players.Values;

        public string GetStatus()
        {
            // Copying the values into a list gives one count and one set of names for both the
            // empty check and the joined text.
            var list = new List<PlayerInfo>(_players.Values);
            if (list.Count == 0) return "No players connected";
            return $"{list.Count} players: " +
                   string.Join(", ", System.Linq.Enumerable.Select(list, p =>
                       $"{p.PlayerName}({p.PosX:F0},{p.PosY:F0})"));
        }

        /// <summary>
        /// This removes the two event handlers only when a server is present, then empties the map
        /// and clears Instance.
        /// </summary>
        public void Dispose()
        {
            if (_server != null)
            {
                _server.OnClientConnected -= OnClientConnected;
                _server.OnClientDisconnected -= OnClientDisconnected;
            }
            _players.Clear();
            Instance = null;
        }
    }
}
