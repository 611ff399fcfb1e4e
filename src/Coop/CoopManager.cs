using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.Core;
using TaleWorlds.Library;
using HeadlessCampaignServer.Network.Server;
using HeadlessCampaignServer.Network.Protocol;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Persistence;

namespace HeadlessCampaignServer.Coop
{
    /// <summary>
    /// Manages party assignments and connects multiple clients to their parties.
    /// 
    /// When clients connect, they need to control a specific party.
    /// This manager assigns parties to clients and notifies them which party they control.
    /// </summary>
    public class CoopManager
    {
        private static CoopManager _instance;
        public static CoopManager Instance => _instance ?? (_instance = new CoopManager());

        // Maps client ID to assigned party
        private readonly Dictionary<int, uint> _clientToParty = new Dictionary<int, uint>();
        
        // Maps party ID to client ID
        private readonly Dictionary<uint, int> _partyToClient = new Dictionary<uint, int>();
        
        private NetworkServer _server;
        private bool _isInitialized;

        /// <summary>
        /// Initialize with network server.
        /// </summary>
        public void Initialize(NetworkServer server)
        {
            if (_isInitialized)
            {
                Debug.Print("[CoopManager] Already initialized", 0, Debug.DebugColor.White);
                return;
            }

            _server = server;

            // Subscribe to server events
            _server.OnClientConnected += OnClientConnected;
            _server.OnClientDisconnected += OnClientDisconnected;
            _server.OnMessageReceived += OnMessageReceived;

            // Subscribe to settlement events
            SettlementHooks.OnPlayerEnteredSafeZone += OnPlayerEnteredSafeZone;
            SettlementHooks.OnPlayerLeftSafeZone += OnPlayerLeftSafeZone;

            _isInitialized = true;
            Debug.Print("[CoopManager] Initialized with NetworkServer", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Assign a party to a client.
        /// </summary>
        public bool AssignPartyToClient(int clientId, MobileParty party)
        {
            if (party == null)
            {
                Debug.Print($"[CoopManager] Cannot assign null party to client {clientId}", 0, Debug.DebugColor.White);
                return false;
            }

            // Parties are keyed by Id.InternalValue, not by object reference, so lookups in
            // GetClientParty must rescan MobileParty.All to turn the id back into a party; a party
            // that has left that list resolves to null even while still mapped.
            uint partyId = party.Id.InternalValue;

            // Check if party is already taken
            if (_partyToClient.ContainsKey(partyId))
            {
                Debug.Print($"[CoopManager] Party {partyId} already assigned to client {_partyToClient[partyId]}", 0, Debug.DebugColor.White);
                return false;
            }

            // Remove client's existing party (if any)
            if (_clientToParty.TryGetValue(clientId, out uint oldPartyId))
            {
                // Only the reverse entry needs removing here; the forward entry for this client is
                // overwritten just below. Without this step the old party would stay marked as
                // taken and never be offered to anyone again.
                _partyToClient.Remove(oldPartyId);
            }

            // Assign new party
            _clientToParty[clientId] = partyId;
            // Both maps are written together so that each mapped client has exactly one party and
            // each party exactly one client; every method that changes one map must change the
            // other.
            _partyToClient[partyId] = clientId;
            
            // Update player registry with new party
            var client = _server?.GetClient(clientId);
            if (client != null)
            {
                // The registry is keyed by client.ClientId, while both maps here are keyed by
                // PlayerId; callers that pass an id to the registry must go through the connection
                // rather than reuse the map key.
                PlayerRegistry.Instance.RegisterPlayer(client.ClientId, partyId);
            }

            Debug.Print($"[CoopManager] Assigned party '{party.Name}' (ID: {partyId}) to client {clientId}", 0, Debug.DebugColor.White);
            return true;
        }

        /// <summary>
        /// Get the party assigned to a client.
        /// </summary>
        public MobileParty GetClientParty(int clientId)
        {
            if (_clientToParty.TryGetValue(clientId, out uint partyId))
            {
                return MobileParty.All.FirstOrDefault(p => p.Id.InternalValue == partyId);
            }
            return null;
        }

        /// <summary>
        /// Get the client assigned to a party.
        /// </summary>
        public int? GetPartyClient(MobileParty party)
        {
            if (party == null)
                return null;
            
            uint partyId = party.Id.InternalValue;
            return _partyToClient.TryGetValue(partyId, out int clientId) ? clientId : (int?)null;
        }

        /// <summary>
        /// Check if a party is player-controlled.
        /// </summary>
        public bool IsPlayerParty(MobileParty party)
        {
            if (party == null)
                return false;
            
            return _partyToClient.ContainsKey(party.Id.InternalValue);
        }

        #region Event Handlers

        private void OnClientConnected(ClientConnection client)
        {
            Debug.Print($"[CoopManager] Client {client.PlayerId} ({client.PlayerName}) connected", 0, Debug.DebugColor.White);

            // Priority: Returning player's party > MainParty (first client) > Player's own party > Existing lord party

            MobileParty assignedParty = null;

            // A returning player (same ClientId) gets back the party the registry holds for them,
            // taken from the connection it was mapped to before.
            var session = !string.IsNullOrEmpty(client.ClientId) ? PlayerRegistry.Instance.GetPlayer(client.ClientId) : null;
            var ownParty = session != null ? MobileParty.All.FirstOrDefault(p => p.Id.InternalValue == session.PartyId) : null;
            if (ownParty != null && ownParty.IsActive)
            {
                if (_partyToClient.TryGetValue(session.PartyId, out int oldPlayerId))
                    _clientToParty.Remove(oldPlayerId);
                _partyToClient.Remove(session.PartyId);
                assignedParty = ownParty;
            }
            // Only the very first assignment can take MainParty: the check is on an empty party
            // map, not on whether MainParty is free, so once it is taken every later client gets a
            // created party. Nothing ever removes entries from the maps on disconnect, so the
            // count never drops back to zero while the server runs.
            else if (MobileParty.MainParty != null && _partyToClient.Count == 0)
            {
                // First client gets MainParty
                assignedParty = MobileParty.MainParty;
            }
            else
            {
                // Player provides their own character data — create a NEW party for them
                // using the player's selected culture, clan, name, banner, and appearance.

                Debug.Print(
                    $"[CoopManager] Creating player party for client {client.PlayerId} ({client.PlayerName})",
                    0, Debug.DebugColor.White);

                PlayerPartyFactory.CharacterData charData = null;
                
                // Only use player's character data if it was provided
                if (!string.IsNullOrEmpty(client.CultureId) || !string.IsNullOrEmpty(client.HeroName))
                {
                    charData = new PlayerPartyFactory.CharacterData
                    {
                        HeroName = client.HeroName,
                        ClanName = client.ClanName,
                        ClanShortName = client.ClanShortName,
                        BannerCode = client.BannerCode,
                        CultureId = client.CultureId,
                        BodyProperties = client.BodyProperties,
                        IsFemale = client.IsFemale
                    };
                    
                    Debug.Print($"[CoopManager] Using player's character data: Hero='{client.HeroName}', Clan='{client.ClanName}', Culture='{client.CultureId}'", 
                        0, Debug.DebugColor.White);
                }
                else
                {
                    Debug.Print($"[CoopManager] No character data — will use random defaults", 
                        0, Debug.DebugColor.White);
                }

                // Spawn near a random town
                var spawnPos = GetDefaultSpawnPosition();

                var result = PlayerPartyFactory.CreatePlayerParty(
                    charData,
                    client.PlayerName ?? $"Player_{client.PlayerId}",
                    spawnPos.x, spawnPos.y);

                if (result != null)
                {
                    assignedParty = result.Party;
                    Debug.Print(
                        $"[CoopManager] Created player party: {result.Party.Name} " +
                        $"(Hero: {result.Hero.Name}, Clan: {result.Clan.Name})",
                        0, Debug.DebugColor.White);
                }
                else
                {
                    // Factory failed — fall back to an existing lord party
                    Debug.Print(
                        "[CoopManager] Factory failed, falling back to existing lord party",
                        0, Debug.DebugColor.White);
                    assignedParty = FindAvailableLordParty();
                }
            }

            // Assign party to client and notify
            if (assignedParty != null)
            {
                AssignPartyToClient(client.PlayerId, assignedParty);

                // Lock AI so native campaign AI doesn't override movement.
                // The player controls this party via commands — native should not override.
                // MainParty is exempt: native party automation stays active for it.
                if (assignedParty != MobileParty.MainParty)
                {
                    // This lock is what keeps campaign AI from overriding the client's move and
                    // attack orders; without it the party would drift back to its own decisions
                    // between commands. The lock is never released on this path.
                    assignedParty.Ai.SetDoNotMakeNewDecisions(true);
                    Debug.Print(
                        $"[CoopManager] AI locked for assigned party '{assignedParty.Name}'",
                        0, Debug.DebugColor.White);
                }

                // Send party assignment to client so it knows which party it controls
                SendPartyAssignment(client, assignedParty);
                
                // Update presence tracking with the assigned party
                var pt = PlayerPresenceTracker.Instance;
                if (pt != null)
                {
                    pt.SetAssignedPartyId(client.PlayerId, assignedParty.Id.InternalValue);
                }

                // Broadcast this player's character data to all OTHER clients
                if (assignedParty != MobileParty.MainParty)
                {
                    // MainParty is skipped because the first client's character data is not used
                    // to build it, so there is no created hero to describe to the others.
                    BroadcastPlayerCharacter(client, assignedParty);
                }

                // Send existing players to the NEW client so they appear immediately
                SendExistingPlayersToClient(client);
            }
            else
            {
                Debug.Print($"[CoopManager] WARNING: No party available for client {client.PlayerId}", 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Get a default spawn position (random town).
        /// </summary>
        private Vec2 GetDefaultSpawnPosition()
        {
            try
            {
                var towns = Settlement.All.Where(s => s.IsTown).ToList();
                if (towns.Count > 0)
                {
                    // RandomInt(n) yields 0 to n-1, so with 12 towns idx falls in 0..11 and always
                    // indexes the list.
                    var idx = MBRandom.RandomInt(towns.Count);
                    return towns[idx].GetPosition2D;
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[CoopManager] GetDefaultSpawnPosition error: {ex.Message}", 0, Debug.DebugColor.White);
            }
            // Reached when the world has no towns or the lookup throws; every such client then
            // spawns at the same fixed point.
            return new Vec2(600f, 400f); // Fallback
        }

        /// <summary>
        /// Find an available lord party for a new client.
        /// Returns the best-scoring available party that:
        /// - Is not the main party
        /// - Has a lord leader
        /// - Is not already assigned
        /// - Is not in a battle or army that would be disruptive
        /// </summary>
        private MobileParty FindAvailableLordParty()
        {
            MobileParty bestParty = null;
            // Starting below zero means any party with a score of zero or more can win, but a
            // party whose score goes negative, for example a clan leader with under 50 troops, is
            // never chosen, so the result may be null even when lord parties exist.
            int bestScore = -1;

            foreach (var party in MobileParty.All)
            {
                if (party == null || !party.IsActive)
                    continue;
                
                // Must be a lord party (not bandit, not caravan, etc.)
                if (!party.IsLordParty)
                    continue;
                
                // Must have a lord leader
                if (party.LeaderHero == null)
                    continue;
                
                // Skip main party (it's already assigned)
                if (party == MobileParty.MainParty)
                    continue;
                
                // Skip already assigned parties
                if (_partyToClient.ContainsKey(party.Id.InternalValue))
                    continue;
                
                // Skip parties in battle or army (would be disruptive)
                if (party.MapEvent != null || party.Army != null)
                    continue;

                // Score the party
                int score = 0;
                
                // Base score on troop count
                score += party.MemberRoster?.TotalManCount ?? 0;
                
                // Avoid clan leaders
                if (party.LeaderHero.Clan?.Leader == party.LeaderHero)
                    score -= 50;
                
                // Prefer lords from minor factions
                if (party.LeaderHero.Clan?.IsMinorFaction == true)
                    score += 20;

                // Strict greater-than keeps the first party found on a tie, so ties resolve by
                // order in MobileParty.All. Example: 80 troops led by a minor-faction clan leader
                // scores 80 - 50 + 20 = 50.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestParty = party;
                }
            }

            if (bestParty != null)
            {
                Debug.Print($"[CoopManager] Found lord party: '{bestParty.Name}' ({bestParty.LeaderHero?.Name}), " +
                    $"clan={bestParty.LeaderHero?.Clan?.Name}, troops={bestParty.MemberRoster?.TotalManCount ?? 0}",
                    0, Debug.DebugColor.White);
            }
            else
            {
                Debug.Print("[CoopManager] No suitable lord party found!", 0, Debug.DebugColor.White);
            }

            return bestParty;
        }

        private void OnClientDisconnected(ClientConnection client)
        {
            Debug.Print($"[CoopManager] Client {client.PlayerId} disconnected", 0, Debug.DebugColor.White);

            var party = GetClientParty(client.PlayerId);
            // MainParty is left alone because native automation drives it; for other parties the
            // lock set at connect time is applied again so the party stays put while its client is
            // gone.
            if (party != null && party != MobileParty.MainParty && party.IsActive)
            {
                // Freeze the party in place rather than removing it.
                // Destroying the party while a battle is active or while encounters
                // reference it causes unhandled exceptions that bypass catch blocks.
                // The AI lock keeps the party stationary.
                party.Ai.SetDoNotMakeNewDecisions(true);
                Debug.Print($"[CoopManager] Party '{party.Name}' frozen (player disconnected, AI stays locked)",
                    0, Debug.DebugColor.White);
            }

            // The client-to-party maps are kept on disconnect, and a reconnect under the same
            // ClientId is given the frozen party back in OnClientConnected.
            PlayerRegistry.Instance.PlayerDisconnected(client.ClientId);
        }

        private void OnMessageReceived(ClientConnection client, MessageType type, byte[] payload)
        {
            switch (type)
            {
                // Message types not listed here are ignored without a log entry.
                case MessageType.MoveParty:
                    HandleMoveCommand(client, payload);
                    break;

                case MessageType.EnterSettlement:
                    HandleEnterSettlement(client, payload);
                    break;

                case MessageType.TradeBuy:
                case MessageType.TradeSell:
                    HandleTradeCommand(client, type, payload);
                    break;

                case MessageType.AttackParty:
                    HandleAttackCommand(client, payload);
                    break;
            }
        }

        private void HandleMoveCommand(ClientConnection client, byte[] payload)
        {
            var msg = MovePartyMessage.Deserialize(payload);
            
            // Verify client controls this party
            if (!_clientToParty.TryGetValue(client.PlayerId, out uint assignedParty) || 
                assignedParty != msg.PartyId)
            {
                Debug.Print($"[CoopManager] Client {client.PlayerId} not authorized for party {msg.PartyId}", 0, Debug.DebugColor.White);
                return;
            }

            var party = GetClientParty(client.PlayerId);
            if (party == null)
                return;

            var dest = new Vec2(msg.DestinationX, msg.DestinationY);
            // The destination coordinates come straight from the client message and are passed on
            // without range checks.
            var campaignVec2 = new CampaignVec2(dest, true);
            party.SetMoveGoToPoint(campaignVec2, MobileParty.NavigationType.Default);
            
            Debug.Print($"[CoopManager] Party '{party.Name}' moving to ({msg.DestinationX:F1}, {msg.DestinationY:F1})", 0, Debug.DebugColor.White);
        }

        private void HandleEnterSettlement(ClientConnection client, byte[] payload)
        {
            // Unlike move and attack, this handler takes the party from the client's own mapping
            // and never reads a party id from the payload.
            var party = GetClientParty(client.PlayerId);
            if (party == null)
                return;
            
            var msg = EnterSettlementMessage.Deserialize(payload);
            var settlement = Settlement.All.FirstOrDefault(s => s.Id.InternalValue == msg.SettlementId);
            
            // Entry is allowed only within 5 map units of the settlement; an unknown settlement id
            // or a party further away is dropped without any reply to the client.
            if (settlement != null && party.GetPosition2D.Distance(settlement.GetPosition2D) < 5f)
            {
                EnterSettlementAction.ApplyForParty(party, settlement);
                Debug.Print($"[CoopManager] Party '{party.Name}' entering {settlement.Name}", 0, Debug.DebugColor.White);
            }
        }

        private void HandleTradeCommand(ClientConnection client, MessageType type, byte[] payload)
        {
            var party = GetClientParty(client.PlayerId);
            if (party == null)
                return;
            
            // Buy and sell share this handler; at present it only logs the direction and changes
            // no game state.
            bool isBuy = type == MessageType.TradeBuy;
            Debug.Print($"[CoopManager] Trade {(isBuy ? "BUY" : "SELL")} command from client {client.PlayerId}", 0, Debug.DebugColor.White);
        }

        private void HandleAttackCommand(ClientConnection client, byte[] payload)
        {
            var msg = AttackPartyMessage.Deserialize(payload);
            
            // Verify client controls this party
            if (!_clientToParty.TryGetValue(client.PlayerId, out uint assignedParty) || 
                assignedParty != msg.AttackerPartyId)
            {
                Debug.Print($"[CoopManager] Client {client.PlayerId} not authorized for party {msg.AttackerPartyId}", 0, Debug.DebugColor.White);
                return;
            }

            var party = GetClientParty(client.PlayerId);
            if (party == null)
                return;

            // Any active party id is accepted as a target, including another player's party.
            var target = MobileParty.All.FirstOrDefault(p => p.Id.InternalValue == msg.TargetPartyId);
            if (target == null)
            {
                Debug.Print($"[CoopManager] Target party {msg.TargetPartyId} not found", 0, Debug.DebugColor.White);
                return;
            }

            party.SetMoveEngageParty(target, MobileParty.NavigationType.Default);
            Debug.Print($"[CoopManager] Party '{party.Name}' engaging '{target.Name}'", 0, Debug.DebugColor.White);
        }

        private void OnPlayerEnteredSafeZone(MobileParty party, Settlement settlement)
        {
            // Parties with no mapped client, including every AI party, are ignored here.
            var clientId = GetPartyClient(party);
            if (clientId.HasValue)
            {
                // A client id can still be mapped after the connection is gone, so a missing
                // connection is expected and skipped.
                var client = _server?.GetClient(clientId.Value);
                if (client != null)
                {
                    PlayerRegistry.Instance.PlayerEnteredSettlement(client.ClientId);
                    Debug.Print($"[CoopManager] Client {clientId} entered safe zone at {settlement.Name}", 0, Debug.DebugColor.White);
                }
            }
        }

        private void OnPlayerLeftSafeZone(MobileParty party, Settlement settlement)
        {
            var clientId = GetPartyClient(party);
            if (clientId.HasValue)
            {
                var client = _server?.GetClient(clientId.Value);
                if (client != null)
                {
                    PlayerRegistry.Instance.PlayerLeftSettlement(client.ClientId);
                }
            }
        }

        #endregion

        /// <summary>
        /// Send a PartyAssignmentMessage to the client so they know which party to control.
        /// </summary>
        private void SendPartyAssignment(ClientConnection client, MobileParty party)
        {
            try
            {
                var msg = new PartyAssignmentMessage
                {
                    PartyId = party.Id.InternalValue,
                    PartyName = party.Name?.ToString() ?? "Unknown"
                };
                client.Send(MessageType.PartyAssignment, msg.Serialize());
                Debug.Print($"[CoopManager] Sent PartyAssignment to client {client.PlayerId}: " +
                    $"'{party.Name}' (ID: {party.Id.InternalValue})",
                    0, Debug.DebugColor.White);
            }
            catch (Exception ex)
            {
                Debug.Print($"[CoopManager] SendPartyAssignment error: {ex.Message}",
                    0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Broadcast this player's character data to all other clients.
        /// This is needed after the factory creates a new hero.
        /// </summary>
        private void BroadcastPlayerCharacter(ClientConnection client, MobileParty party)
        {
            try
            {
                var pos = party.GetPosition2D;
                var msg = new PlayerCharacterBroadcastMessage
                {
                    PlayerId = client.PlayerId,
                    PlayerName = client.PlayerName ?? "Unknown",
                    HeroName = client.HeroName ?? client.PlayerName ?? "Unknown",
                    ClanName = client.ClanName ?? "",
                    ClanShortName = client.ClanShortName ?? "",
                    BannerCode = client.BannerCode ?? "",
                    CultureId = client.CultureId ?? "",
                    BodyProperties = client.BodyProperties ?? "",
                    IsFemale = client.IsFemale,
                    SpawnX = pos.x,
                    SpawnY = pos.y
                };

                // The sender is excluded because it already learned its own party from the
                // assignment message.
                _server.Broadcast(MessageType.PlayerCharacterBroadcast, msg.Serialize(), excludePlayerId: client.PlayerId);
                
                Debug.Print(
                    $"[CoopManager] Broadcast PlayerCharacter for '{client.PlayerName}' to all clients " +
                    $"(hero='{msg.HeroName}', clan='{msg.ClanName}', " +
                    $"culture='{msg.CultureId}', pos=({pos.x:F1},{pos.y:F1}))",
                    0, Debug.DebugColor.White);
            }
            catch (Exception ex)
            {
                Debug.Print($"[CoopManager] BroadcastPlayerCharacter error: {ex.Message}",
                    0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Catch-up: Send all existing players' character data to a newly-connected client.
        /// </summary>
        private void SendExistingPlayersToClient(ClientConnection newClient)
        {
            try
            {
                int sentCount = 0;
                foreach (var existingClient in _server.GetAllClients())
                {
                    if (existingClient.PlayerId == newClient.PlayerId) continue;
                    if (!existingClient.IsConnected) continue;

                    var existingParty = GetClientParty(existingClient.PlayerId);
                    // Frozen or destroyed parties and MainParty are left out so the new client
                    // only spawns visuals for live created heroes.
                    if (existingParty == null || !existingParty.IsActive || existingParty == MobileParty.MainParty) continue;

                    var pos = existingParty.GetPosition2D;
                    var msg = new PlayerCharacterBroadcastMessage
                    {
                        PlayerId = existingClient.PlayerId,
                        PlayerName = existingClient.PlayerName ?? "Unknown",
                        HeroName = existingClient.HeroName ?? existingClient.PlayerName ?? "Unknown",
                        ClanName = existingClient.ClanName ?? "",
                        ClanShortName = existingClient.ClanShortName ?? "",
                        BannerCode = existingClient.BannerCode ?? "",
                        CultureId = existingClient.CultureId ?? "",
                        BodyProperties = existingClient.BodyProperties ?? "",
                        IsFemale = existingClient.IsFemale,
                        SpawnX = pos.x,
                        SpawnY = pos.y
                    };

                    newClient.Send(MessageType.PlayerCharacterBroadcast, msg.Serialize());
                    sentCount++;
                    Debug.Print(
                        $"[CoopManager] Catchup: sent '{existingClient.PlayerName}' " +
                        $"(hero='{msg.HeroName}', pos=({pos.x:F1},{pos.y:F1})) " +
                        $"to new client '{newClient.PlayerName}'",
                        0, Debug.DebugColor.White);
                }

                Debug.Print(
                    $"[CoopManager] Catchup complete: sent {sentCount} existing player(s) " +
                    $"to '{newClient.PlayerName}' (PlayerId:{newClient.PlayerId})",
                    0, Debug.DebugColor.White);
            }
            catch (Exception ex)
            {
                Debug.Print($"[CoopManager] SendExistingPlayersToClient error: {ex.Message}",
                    0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Get status string.
        /// </summary>
        public string GetStatusString()
        {
            return $"[CoopManager] {_clientToParty.Count} clients assigned to parties. " +
                   PlayerRegistry.Instance.GetStatusString();
        }

        /// <summary>
        /// Cleanup.
        /// </summary>
        public void Cleanup()
        {
            if (_server != null)
            {
                _server.OnClientConnected -= OnClientConnected;
                _server.OnClientDisconnected -= OnClientDisconnected;
                _server.OnMessageReceived -= OnMessageReceived;
            }

            SettlementHooks.OnPlayerEnteredSafeZone -= OnPlayerEnteredSafeZone;
            SettlementHooks.OnPlayerLeftSafeZone -= OnPlayerLeftSafeZone;

            // Clearing the maps after unhooking means a later Initialize starts over, and its
            // first client is given MainParty again.
            _clientToParty.Clear();
            _partyToClient.Clear();
            _isInitialized = false;

            Debug.Print("[CoopManager] Cleaned up", 0, Debug.DebugColor.White);
        }
    }
}
