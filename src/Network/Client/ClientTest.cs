/*
 * Drives a client connection to a co-op campaign server and keeps the local campaign in step with
 * it. Connect builds a fresh NetworkClient and ClientStateSync, attaches handlers to the client's
 * incoming-message events, and then starts connecting. Snapshots and deltas flow into
 * ClientStateSync and, while apply mode is on, through SafeStateApplicator into the game world.
 * All state lives in static fields shared by the commands and by Update, which has to run every
 * application tick so the client is pumped, the campaign stays unpaused and position updates go
 * out. Disconnect, or a drop reported by the client, clears cached state, removes ghost parties
 * and unlocks time controls.
 */
using System;
using HeadlessCampaignServer.Coop;
using HeadlessCampaignServer.Network.Protocol.Messages;
using HeadlessCampaignServer.Sync;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Network.Client
{
    /// <summary>
    /// Client-side test commands for state sync.
    /// Receives state snapshots with logging,
    /// and can optionally apply state via SafeStateApplicator.
    /// </summary>
    public static class ClientTest
    {
        /// <summary>
        /// Current client. It is null before the first Connect and after Disconnect. A client whose
        /// connection dropped on its own stays here until the next Connect disposes and replaces
        /// it.
        /// </summary>
        private static NetworkClient? _client;
        /// <summary>
        /// Client-side cache of the server's world state. Snapshots rebuild it and deltas patch it.
        /// SafeStateApplicator reads from it when apply mode is on or when ForceApply runs.
        /// </summary>
        private static ClientStateSync? _stateSync;
        /// <summary>
        /// When true, every snapshot and every delta pushes the whole cached state into the game
        /// world. ToggleApply flips it, and Disconnect, Cleanup and the disconnect handler force it
        /// off.
        /// </summary>
        private static bool _applyEnabled;

        /// <summary>
        /// Only this counter is reset by Connect, so the value 1 marks a session's first snapshot.
        /// The delta and byte counters below keep growing across sessions, and ShowStatus reports
        /// those cumulative totals.
        /// </summary>
        private static int _snapshotsReceived;
        private static int _deltasReceived;
        private static long _totalBytesReceived;
        /// <summary>
        /// MinValue makes the first interval check always pass, because the elapsed time since
        /// MinValue is far above 500 ms.
        /// </summary>
        private static DateTime _lastPositionSent = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between position sends. For example, a send at t=0 blocks ticks at 100 to
        /// 499 ms, and the next send goes out on the first tick at or after 500 ms, so there are at
        /// most two sends per second.
        /// </summary>
        private const int POSITION_UPDATE_INTERVAL_MS = 500; // Send position updates at 2rps
        private const int SERVER_PORT = 7210;
        /// <summary>
        /// Server-side id of the party given to this player. Every check in this class treats 0 as
        /// "none assigned".
        /// </summary>
        private static uint _assignedServerPartyId;

        /// <summary>
        /// Whether the client is connected to a server (online co-op mode).
        /// When true, SaveManager will skip saving to prevent co-op progress corruption.
        /// </summary>
        public static bool IsOnline => _client != null && _client.IsConnected;

        /// <summary>
        /// Connect to test server.
        /// </summary>
        public static void Connect(string address = "203.0.113.10")
        {
            ShowMessage("=== CONNECTING TO SERVER ===", Colors.Magenta);

            // Only a live connection is kept. A client object that exists but is no longer
            // connected falls through and gets replaced below.
            if (_client != null && _client.IsConnected)
            {
                ShowMessage("Already connected", Colors.Yellow);
                return;
            }

            // Any exception while building the client or starting the connection is shown on
            // screen and logged in full, instead of escaping to the caller.
            try
            {
                // A client whose connection dropped by itself is released before it is replaced,
                // and the snapshot count restarts so the first snapshot refreshes the cache.
                _client?.Dispose();
                _snapshotsReceived = 0;
                _client = new NetworkClient();
                // The sync cache is created anew together with the client, so no cached state from
                // an earlier session carries over.
                _stateSync = new ClientStateSync();

                // Ensure applicator is ready
                EnsureApplicator();

                // Collect character data from player's campaign state BEFORE connecting
                CollectCharacterData(_client);

                // Runs when the connection is established. The ghost manager is built with the
                // PlayerId the client holds at that point, and only if none exists yet, so a
                // reconnect keeps the earlier manager.
                _client.OnConnected += () =>
                {
                    ShowMessage($"Connected! PlayerId: {_client.PlayerId}", Colors.Green);
                    ShowMessage($"Server tick: {_client.ServerTick}", Colors.Green);

                    // Initialize ghost party manager
                    if (GhostPartyManager.Instance == null)
                    {
                        // The constructed object is not stored here; within this class the manager
                        // is only ever reached through GhostPartyManager.Instance.
                        new GhostPartyManager(_client.PlayerId);
                        ShowMessage("Ghost party manager initialized", Colors.Cyan);
                    }

                    // Force campaign unpaused and time-locked for co-op
                    ForceUnpauseAndLock();
                };

                // Clears the cache, turns apply off and zeroes the party assignment both here and
                // on the applicator. Because the snapshot handler only hides a party while the id
                // is non-zero, this stops a later session from hiding a stale party.
                _client.OnDisconnected += reason =>
                {
                    ShowMessage($"Disconnected: {reason}", Colors.Yellow);
                    _stateSync?.Clear();
                    _applyEnabled = false;
                    _assignedServerPartyId = 0;
                    if (SafeStateApplicator.Instance != null)
                        SafeStateApplicator.Instance.AssignedPartyId = 0;

                    // Clean up ghost parties and restore time controls
                    GhostPartyManager.Instance?.DestroyAll();
                    RestoreTimeControls();
                };

                // Full snapshot path. The counters are updated first, then the cache is rebuilt at
                // the client's current server tick, and then the cache may be pushed into the
                // game.
                _client.OnSnapshotReceived += data =>
                {
                    _snapshotsReceived++;
                    _totalBytesReceived += data.Length;

                    _stateSync?.ApplySnapshot(data, _client.ServerTick);

                    ShowMessage($"Snapshot: {data.Length}B, {_stateSync?.PartyCount ?? 0} parties, " +
                        $"{_stateSync?.SettlementCount ?? 0} settlements, " +
                        $"{_stateSync?.HeroCount ?? 0} heroes, " +
                        $"{_stateSync?.MarketCount ?? 0} markets",
                        Colors.Cyan);

                    // Apply on full snapshots
                    if (_applyEnabled)
                    {
                        // The null-forgiving operator relies on Connect having set _stateSync
                        // before this handler was attached.
                        SafeStateApplicator.Instance?.ApplyFullState(_stateSync!);
                        ShowMessage("State applied to game world", Colors.Green);
                    }

                    // Invalidate the applicator cache on the first snapshot.
                    if (_snapshotsReceived == 1)
                    {
                        // This comes after the apply above, so with apply on, a session's first
                        // snapshot is applied before the applicator cache is invalidated.
                        SafeStateApplicator.Instance?.InvalidateCache();
                    }

                    // Hide assigned party proxy
                    if (_assignedServerPartyId != 0)
                    {
                        // Repeated on every snapshot because the assigned party may not exist
                        // locally when the assignment arrives. HideAssignedParty only logs a miss,
                        // so each later snapshot retries the hide.
                        HideAssignedParty(_assignedServerPartyId);
                    }
                };

                // Mirrors the snapshot path but patches the cache instead of rebuilding it. With
                // apply on, the whole patched state is applied, not just the changed part.
                _client.OnDeltaReceived += data =>
                {
                    _deltasReceived++;
                    _totalBytesReceived += data.Length;

                    _stateSync?.ApplyDelta(data, _client.ServerTick);

                    // Apply on deltas
                    if (_applyEnabled)
                    {
                        SafeStateApplicator.Instance?.ApplyFullState(_stateSync!);
                    }

                    // Throttles on-screen output to one line at deltas 10, 20, 30 and so on. Since
                    // the counter spans sessions, this cadence continues across a reconnect.
                    if (_deltasReceived % 10 == 0)
                    {
                        ShowMessage($"Deltas: {_deltasReceived}, sync: {_stateSync?.GetStats() ?? "N/A"}",
                            Colors.White);
                    }
                };

                _client.OnServerMessage += msg => ShowMessage($"Server: {msg}", Colors.Yellow);

                // Each handler from here on deserializes the raw bytes inside its own try block.
                // An exception from one message is only printed to the debug log and does not
                // propagate out of the event.
                _client.OnPlayerPresenceReceived += data =>
                {
                    try
                    {
                        var presence = PlayerPresenceMessage.Deserialize(data);
                        // If no ghost manager exists yet, the decoded presence is dropped.
                        GhostPartyManager.Instance?.OnPlayerPresenceReceived(presence);
                    }
                    catch (Exception ex)
                    {
                        TaleWorlds.Library.Debug.Print($"[ClientTest] Presence error: {ex.Message}");
                    }
                };

                _client.OnPlayerJoinedReceived += data =>
                {
                    try
                    {
                        var joined = PlayerJoinedMessage.Deserialize(data);
                        GhostPartyManager.Instance?.OnPlayerJoined(joined);
                        ShowMessage($"Player joined: {joined.PlayerName}", Colors.Green);
                    }
                    catch (Exception ex)
                    {
                        TaleWorlds.Library.Debug.Print($"[ClientTest] PlayerJoined error: {ex.Message}");
                    }
                };

                _client.OnPlayerLeftReceived += data =>
                {
                    try
                    {
                        var left = PlayerLeftMessage.Deserialize(data);
                        GhostPartyManager.Instance?.OnPlayerLeft(left);
                        ShowMessage($"Player left: {left.Reason}", Colors.Yellow);
                    }
                    catch (Exception ex)
                    {
                        TaleWorlds.Library.Debug.Print($"[ClientTest] PlayerLeft error: {ex.Message}");
                    }
                };

                _client.OnPlayerCharacterBroadcast += (data) =>
                {
                    try
                    {
                        var charBroadcast = PlayerCharacterBroadcastMessage.Deserialize(data);
                        ShowMessage($"Remote player: {charBroadcast.HeroName} ({charBroadcast.ClanName})", Colors.Cyan);
                        // The banner is reported only by its length, shown as 0 when the banner
                        // code is null.
                        ShowMessage($"  Culture: {charBroadcast.CultureId}, Banner: {charBroadcast.BannerCode?.Length ?? 0} chars", Colors.Cyan);
                        // Feed character data to ghost party manager for cosmetic ghost creation
                        GhostPartyManager.Instance?.OnRemotePlayerCharacterReceived(charBroadcast);
                    }
                    catch (Exception ex)
                    {
                        TaleWorlds.Library.Debug.Print($"[ClientTest] PlayerCharacterBroadcast error: {ex.Message}");
                    }
                };

                // The id is stored before the hide is attempted, so later snapshots can retry the
                // hide if the party is not present locally yet.
                _client.OnPartyAssignmentReceived += (data) =>
                {
                    try
                    {
                        var assignment = PartyAssignmentMessage.Deserialize(data);
                        _assignedServerPartyId = assignment.PartyId;

                        ShowMessage($"=== PARTY ASSIGNED ===", Colors.Magenta);
                        ShowMessage($"Server party: {assignment.PartyName} (ID: {assignment.PartyId})", Colors.Green);

                        // Set assigned party ID for proxy conversion
                        if (SafeStateApplicator.Instance != null)
                            SafeStateApplicator.Instance.AssignedPartyId = assignment.PartyId;

                        // Hide the local main party proxy
                        HideAssignedParty(assignment.PartyId);
                    }
                    catch (Exception ex)
                    {
                        TaleWorlds.Library.Debug.Print($"[ClientTest] PartyAssignment error: {ex.Message}");
                    }
                };

                ShowMessage($"Connecting to {address}:{SERVER_PORT}...", Colors.White);
                // Called only after every handler is attached, so the handlers are in place before
                // the connection raises any event.
                _client.Connect(address, SERVER_PORT, "TestClient");
            }
            catch (Exception ex)
            {
                ShowMessage($"Error: {ex.Message}", Colors.Red);
                TaleWorlds.Library.Debug.Print($"[ClientTest] Connect error: {ex}");
            }
        }

        /// <summary>
        /// Toggle state apply mode. When ON, received state is applied to the game world.
        /// </summary>
        public static void ToggleApply()
        {
            // Guarantees the applicator exists, which the null-forgiving uses of Instance below
            // rely on.
            EnsureApplicator();

            _applyEnabled = !_applyEnabled;

            if (_applyEnabled)
            {
                // Turning apply on switches the applicator out of dry run. Turning it off switches
                // dry run back on and also releases the AI locks.
                SafeStateApplicator.Instance!.DryRunMode = false;
                ShowMessage("=== STATE APPLY: ON ===", Colors.Green);
                ShowMessage("Server state will be applied to local game!", Colors.Green);

                // Immediately apply current state if we have any
                if (_stateSync != null && _stateSync.IsInitialized)
                {
                    // The applicator's counters are cumulative, so the values taken before the
                    // apply are subtracted to report only this apply. For example, IntentionsSet
                    // going from 40 to 52 reports 12 intentions.
                    var applicator = SafeStateApplicator.Instance;
                    int prevIntentions = applicator.IntentionsSet;
                    int prevTeleports = applicator.TeleportsForced;
                    int prevErrors = applicator.ValidationErrors;

                    applicator.ApplyFullState(_stateSync);

                    int intentionsDelta = applicator.IntentionsSet - prevIntentions;
                    int teleportsDelta = applicator.TeleportsForced - prevTeleports;
                    int errorsDelta = applicator.ValidationErrors - prevErrors;

                    ShowMessage($"Applied: {intentionsDelta} intentions, {teleportsDelta} teleports, " +
                        $"{_stateSync.SettlementCount} sett", Colors.Cyan);

                    if (errorsDelta > 0)
                        ShowMessage($"Errors: {errorsDelta}", Colors.Red);

                    // GetStats may return null, in which case an empty line is shown.
                    ShowMessage(applicator.GetStats() ?? "", Colors.White);
                }
            }
            else
            {
                SafeStateApplicator.Instance!.DryRunMode = true;
                // Runs only on the switch to off, so local AI takes over again once server state
                // stops being applied.
                SafeStateApplicator.Instance.UnlockAllAi();
                ShowMessage("=== STATE APPLY: OFF ===", Colors.Yellow);
                ShowMessage("AI unlocked, local game running independently", Colors.Yellow);
            }
        }

        /// <summary>
        /// Force apply current cached state (even if apply mode is off).
        /// Useful for one-shot state sync.
        /// </summary>
        public static void ForceApply()
        {
            EnsureApplicator();

            // A null cache means Connect never ran or Disconnect dropped it. An uninitialized
            // cache has nothing to apply either.
            if (_stateSync == null || !_stateSync.IsInitialized)
            {
                ShowMessage("No state to apply - connect first!", Colors.Red);
                return;
            }

            ShowMessage("=== FORCE STATE UPDATE ===", Colors.Magenta);

            var applicator = SafeStateApplicator.Instance!;
            // Dry run is turned off just for this call and then set back to its earlier value. A
            // one-shot apply therefore leaves both apply mode and the applicator's mode unchanged.
            bool wasDryRun = applicator.DryRunMode;
            applicator.DryRunMode = false;

            int prevIntentions = applicator.IntentionsSet;
            int prevTeleports = applicator.TeleportsForced;
            int prevErrors = applicator.ValidationErrors;

            applicator.ApplyFullState(_stateSync);
            applicator.DryRunMode = wasDryRun;

            int intentionsDelta = applicator.IntentionsSet - prevIntentions;
            int teleportsDelta = applicator.TeleportsForced - prevTeleports;
            int errorsDelta = applicator.ValidationErrors - prevErrors;

            // Green only when at least one intention was set by this apply, and yellow otherwise.
            ShowMessage($"Intentions: {intentionsDelta}, Teleports: {teleportsDelta}, " +
                $"errors: {errorsDelta}", intentionsDelta > 0 ? Colors.Green : Colors.Yellow);
            ShowMessage($"Stats: {applicator.GetStats()}", Colors.White);
        }

        public static void Disconnect()
        {
            ShowMessage("=== DISCONNECTING ===", Colors.Magenta);

            // A client whose connection already dropped counts as not connected, so it is not
            // disposed here. The next Connect disposes it instead.
            if (_client == null || !_client.IsConnected)
            {
                ShowMessage("Not connected", Colors.Yellow);
                return;
            }

            _applyEnabled = false;

            // Clean up ghost parties and restore time controls
            GhostPartyManager.Instance?.DestroyAll();
            RestoreTimeControls();

            // The order is disconnect, then dispose, then clear the field. Afterwards IsOnline is
            // false, so Update no longer forces time or sends positions.
            _client.Disconnect("User requested");
            _client.Dispose();
            _client = null;
            _stateSync?.Clear();
            // With the cache gone, ForceApply and ShowStatus treat the client as having no state
            // until the next Connect.
            _stateSync = null;

            ShowMessage("Disconnected", Colors.Green);
        }

        public static void ShowStatus()
        {
            ShowMessage("=== CLIENT STATUS ===", Colors.Magenta);

            if (_client == null)
            {
                ShowMessage("Client: NOT CREATED", Colors.Yellow);
                return;
            }

            ShowMessage($"State: {_client.State}", _client.IsConnected ? Colors.Green : Colors.Yellow);
            ShowMessage($"Server: {_client.ServerAddress ?? "N/A"}", Colors.White);
            ShowMessage($"PlayerId: {_client.PlayerId}", Colors.White);
            ShowMessage($"ServerTick: {_client.ServerTick}", Colors.White);
            ShowMessage($"Snapshots: {_snapshotsReceived}, Deltas: {_deltasReceived}", Colors.White);
            // Integer division truncates to whole kilobytes. For example, 5000 bytes is shown as
            // 4KB.
            ShowMessage($"Total received: {_totalBytesReceived / 1024}KB", Colors.White);

            if (_stateSync != null && _stateSync.IsInitialized)
            {
                ShowMessage($"StateSync: {_stateSync.GetStats()}", Colors.Cyan);
                ShowMessage($"Desyncs: {_stateSync.DesyncCount}",
                    _stateSync.DesyncCount > 0 ? Colors.Yellow : Colors.Green);
            }

            // Show applicator stats
            var applicator = SafeStateApplicator.Instance;
            if (applicator != null)
            {
                ShowMessage($"Apply: {(_applyEnabled ? "ON" : "OFF")}, {applicator.GetStats()}",
                    _applyEnabled ? Colors.Green : Colors.Yellow);
            }

            if (_assignedServerPartyId != 0)
            {
                ShowMessage($"Assigned server party ID: {_assignedServerPartyId}", Colors.Cyan);
            }

            // Show ghost party status
            var ghostMgr = GhostPartyManager.Instance;
            if (ghostMgr != null)
            {
                ShowMessage($"Ghosts: {ghostMgr.GetStatus()}", Colors.Cyan);
            }

            // Only the three most recent client log entries are shown, indented and in gray.
            var logs = _client.GetRecentLogs(3);
            foreach (var log in logs)
                ShowMessage($"  {log}", Colors.Gray);
        }

        public static void RequestResync()
        {
            ShowMessage("=== REQUESTING RESYNC ===", Colors.Magenta);

            if (_client == null || !_client.IsConnected)
            {
                ShowMessage("Not connected", Colors.Yellow);
                return;
            }

            _client.RequestResync("Manual test");
            ShowMessage("Resync requested", Colors.Green);
        }

        public static void TestMoveCommand()
        {
            ShowMessage("=== TEST MOVE COMMAND ===", Colors.Magenta);

            if (_client == null || !_client.IsConnected)
            {
                ShowMessage("Not connected", Colors.Yellow);
                return;
            }

            // The arguments are fixed, so every call sends the same command.
            _client.SendMoveCommand(1, 500, 300);
            ShowMessage("Move command sent", Colors.Green);
        }

        // ========================================
        // UPDATE (call from OnApplicationTick)
        // ========================================

        public static void Update()
        {
            // The null-conditional call skips pumping when no client exists. A client whose
            // connection dropped is still pumped.
            _client?.Update();

            // Keep the campaign running while online (co-op must not be paused locally)
            if (_client != null && _client.IsConnected && Campaign.Current != null)
            {
                var currentMode = Campaign.Current.TimeControlMode;
                // Stop or FastForwardStop would leave the campaign paused
                if (currentMode == CampaignTimeControlMode.Stop || currentMode == CampaignTimeControlMode.FastForwardStop)
                {
                    // Checked every tick, so a pause is undone within one tick. The lock is
                    // released around the mode change and set again afterwards, the same sequence
                    // ForceUnpauseAndLock uses.
                    Campaign.Current.SetTimeControlModeLock(false);
                    Campaign.Current.TimeControlMode = CampaignTimeControlMode.UnstoppablePlay;
                    Campaign.Current.SetTimeControlModeLock(true);
                }

                // Send player position updates to server for presence tracking
                SendPositionIfNeeded();
            }
        }

        // ========================================
        // POSITION SENDING
        // ========================================

        private static void SendPositionIfNeeded()
        {
            if (_client == null || !_client.IsConnected) return;

            var now = DateTime.UtcNow;
            // The timestamp is stored before the send is attempted, so a send that throws still
            // waits the full interval before the next try.
            if ((now - _lastPositionSent).TotalMilliseconds < POSITION_UPDATE_INTERVAL_MS) return;
            _lastPositionSent = now;

            try
            {
                var mainParty = MobileParty.MainParty;
                if (mainParty == null) return;

                var pos2D = mainParty.GetPosition2D;
                var bearing = mainParty.Bearing;
                // Heading is in radians, from -π to π. For example, a bearing of (0, 1) gives π/2
                // and a bearing of (-1, 0) gives π.
                float heading = (float)Math.Atan2(bearing.y, bearing.x);

                bool isInSettlement = mainParty.CurrentSettlement != null;
                bool isInBattle = mainParty.MapEvent != null;
                // Bits 1 and 2 exclude each other, so exactly one of them is set, and bit 4 is
                // added on top. For example, a party in battle outside any settlement sends 1|4 =
                // 5.
                byte flags = 0;
                if (!isInSettlement) flags |= 1; // traveling
                if (isInSettlement) flags |= 2;  // in settlement
                if (isInBattle) flags |= 4;       // in battle

                // An empty clan id is sent when there is no player clan.
                string clanId = Clan.PlayerClan?.StringId ?? "";

                _client.SendPositionUpdate(pos2D.x, pos2D.y, heading, flags, clanId);
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[ClientTest] SendPosition error: {ex.Message}");
            }
        }

        public static void Cleanup()
        {
            // Forwards to Disconnect, which only shows a message when there is no live connection.
            _applyEnabled = false;
            Disconnect();
        }

        /// <summary>
        /// Force campaign unpaused and locked to UnstoppablePlay for online co-op.
        /// Prevents pause during sync, prevents time speed changes.
        /// </summary>
        private static void ForceUnpauseAndLock()
        {
            try
            {
                // Without a campaign nothing is locked here. Update later forces UnstoppablePlay
                // whenever it finds a stopped campaign while connected.
                if (Campaign.Current == null) return;

                Campaign.Current.SetTimeControlModeLock(false);
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.UnstoppablePlay;
                Campaign.Current.SetTimeControlModeLock(true);

                ShowMessage("Time: ONLINE MODE — pause disabled, time locked", Colors.Green);
                TaleWorlds.Library.Debug.Print("[ClientTest] Time controls locked: UnstoppablePlay");
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[ClientTest] ForceUnpauseAndLock error: {ex.Message}");
            }
        }

        /// <summary>
        /// Restore normal time controls when disconnecting from online co-op.
        /// </summary>
        private static void RestoreTimeControls()
        {
            try
            {
                if (Campaign.Current == null) return;

                // The lock is released and the campaign is left in Stop. The mode used before
                // going online is not stored, so it is not restored.
                Campaign.Current.SetTimeControlModeLock(false);
                Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;

                ShowMessage("Time: OFFLINE MODE — pause restored", Colors.Yellow);
                TaleWorlds.Library.Debug.Print("[ClientTest] Time controls restored");
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[ClientTest] RestoreTimeControls error: {ex.Message}");
            }
        }

        /// <summary>
        /// Hide the local party that was assigned to the player by the server.
        /// </summary>
        private static void HideAssignedParty(uint partyId)
        {
            try
            {
                if (Campaign.Current == null) return;

                // Matches the server id against each party's internal id value. Only an active
                // party is hidden, and the first match ends the search.
                foreach (var party in MobileParty.All)
                {
                    if (party == null) continue;
                    if (party.Id.InternalValue == partyId && party.IsActive)
                    {
                        party.IsVisible = false;
                        TaleWorlds.Library.Debug.Print($"[ClientTest] Hidden assigned party: {party.Name} (ID: {partyId})");
                        ShowMessage($"Hidden proxy party: {party.Name}", Colors.Cyan);
                        return;
                    }
                }

                // A miss is only logged. The snapshot handler calls this again on each snapshot
                // while an assignment is set.
                TaleWorlds.Library.Debug.Print($"[ClientTest] Assigned party {partyId} not found locally (may appear after snapshot)");
            }
            catch (Exception ex)
            {
                TaleWorlds.Library.Debug.Print($"[ClientTest] HideAssignedParty error: {ex.Message}");
            }
        }

        /// <summary>
        /// Collects character data from the player's campaign state.
        /// Populates NetworkClient properties before the HandshakeMessage is built.
        /// </summary>
        private static void CollectCharacterData(NetworkClient client)
        {
            try
            {
                var hero = Hero.MainHero;
                var clan = Clan.PlayerClan;

                // Without a hero or clan, nothing is written to the client's character fields
                // before the handshake is built.
                if (hero == null || clan == null)
                {
                    ShowMessage("No hero/clan data to send", Colors.Yellow);
                    return;
                }

                // Every string field gets a fallback: the hero name falls back to "Hero" and the
                // other fields to empty strings.
                client.CharHeroName = hero.Name?.ToString() ?? "Hero";
                client.CharClanName = clan.Name?.ToString() ?? "";
                client.CharClanShortName = clan.InformalName?.ToString() ?? ""; // Informal = short name
                client.CharCultureId = clan.Culture?.StringId ?? "";
                client.CharIsFemale = hero.IsFemale;

                // Banner and body each have their own try block, so a failure in one blanks only
                // that field and keeps the rest of the collected data.
                try
                {
                    client.CharBannerCode = clan.Banner?.Serialize() ?? "";
                }
                catch (Exception bannerEx)
                {
                    TaleWorlds.Library.Debug.Print($"[ClientTest] Banner serialize error: {bannerEx.Message}");
                    client.CharBannerCode = "";
                }

                try
                {
                    client.CharBodyProperties = hero.BodyProperties.ToString();
                }
                catch (Exception bodyEx)
                {
                    TaleWorlds.Library.Debug.Print($"[ClientTest] BodyProperties error: {bodyEx.Message}");
                    client.CharBodyProperties = "";
                }

                ShowMessage($"Char data: {client.CharHeroName}, clan={client.CharClanName}, " +
                    $"culture={client.CharCultureId}, banner={client.CharBannerCode?.Length ?? 0} chars", Colors.Cyan);
                TaleWorlds.Library.Debug.Print($"[ClientTest] Character data collected: Hero='{client.CharHeroName}', Clan='{client.CharClanName}', " +
                    $"Culture='{client.CharCultureId}', Banner={client.CharBannerCode?.Length ?? 0}, Body={client.CharBodyProperties?.Length ?? 0}, " +
                    $"Female={client.CharIsFemale}");
            }
            catch (Exception ex)
            {
                // If something fails outside the inner blocks, the fields set before the failure
                // stay on the client and the rest keep their defaults.
                TaleWorlds.Library.Debug.Print($"[ClientTest] CollectCharacterData error: {ex.Message}");
                ShowMessage($"Could not collect character data (will use server defaults)", Colors.Yellow);
            }
        }

        /// <summary>
        /// Ensure MainThreadDispatcher and SafeStateApplicator are initialized.
        /// </summary>
        private static void EnsureApplicator()
        {
            // Each object is created only if missing, so repeated calls from Connect, ToggleApply
            // and ForceApply are cheap. Callers then use SafeStateApplicator.Instance with the
            // null-forgiving operator.
            if (MainThreadDispatcher.Instance == null)
                new MainThreadDispatcher();

            if (SafeStateApplicator.Instance == null)
                new SafeStateApplicator();
        }

        private static void ShowMessage(string message, TaleWorlds.Library.Color color)
        {
            // All on-screen feedback in this class goes through the in-game message log in the
            // given color.
            InformationManager.DisplayMessage(new InformationMessage(message, color));
        }
    }
}
