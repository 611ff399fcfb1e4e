/*
 * Mirrors each remote player on the local campaign map as a lord party with its own clan, hero,
 * banner and body, whose AI is told to make no new decisions. A character broadcast is cached and
 * builds the party. Later presence messages do one of four things: steer the party toward the
 * reported position, teleport it when it has drifted far, rebuild it from the cached broadcast
 * when it is gone, or destroy it when the player is no longer listed. A static id set lets other
 * code recognise these parties through IsGhostParty, and running counters feed GetStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Localization;
using HeadlessCampaignServer.Network.Protocol.Messages;

namespace HeadlessCampaignServer.Coop
{
    /// <summary>
    /// All dictionaries are keyed by remote player id. Both creation paths skip the local player's
    /// id, so the local player never gets a party here.
    /// </summary>
    public class GhostPartyManager
    {
        /// <summary>
        /// Current party per remote player. An entry can hold a party that has since become
        /// inactive, which the presence handler treats as lost and rebuilds.
        /// </summary>
        private readonly Dictionary<int, MobileParty> _ghostParties = new Dictionary<int, MobileParty>();
        /// <summary>
        /// Last reported target per player, used only to skip small presence changes. It can differ
        /// from where the party actually stands on the map.
        /// </summary>
        private readonly Dictionary<int, Vec2> _lastPositions = new Dictionary<int, Vec2>();
        private readonly Dictionary<int, string> _playerNames = new Dictionary<int, string>();
        /// <summary>
        /// Cached broadcast per player, kept so a lost party can be rebuilt from presence data
        /// alone.
        /// </summary>
        private readonly Dictionary<int, PlayerCharacterBroadcastMessage> _playerCharData
            = new Dictionary<int, PlayerCharacterBroadcastMessage>();
        private int _localPlayerId;

        /// <summary>
        /// Set by the constructor, so a newer manager replaces the older one here; Dispose sets it
        /// to null.
        /// </summary>
        public static GhostPartyManager Instance { get; private set; }

        /// <summary>
        /// Compared against squared distances, so 0.5 becomes 0.25.
        /// </summary>
        private const float MIN_MOVE_THRESHOLD = 0.5f;
        /// <summary>
        /// Beyond this distance (2500 when squared) the party is placed directly instead of walked.
        /// </summary>
        private const float DRIFT_TELEPORT_THRESHOLD = 50f;

        /// <summary>
        /// Static and shared by every instance; holds MobileParty internal id values and is emptied
        /// entirely by DestroyAll.
        /// </summary>
        public static HashSet<uint> GhostPartyIds { get; } = new HashSet<uint>();

        public static bool IsGhostParty(MobileParty party)
            => party != null && GhostPartyIds.Contains(party.Id.InternalValue);

        public int GhostCount => _ghostParties.Count;
        /// <summary>
        /// Running counters since construction; DestroyAll does not reset them.
        /// </summary>
        public int CreatedTotal { get; private set; } = 0;
        /// <summary>
        /// Counts each dictionary entry removed, including entries whose party was null or already
        /// inactive.
        /// </summary>
        public int DestroyedTotal { get; private set; } = 0;
        public int MovesIssued { get; private set; } = 0;
        public int TeleportsForced { get; private set; } = 0;

        public GhostPartyManager(int localPlayerId)
        {
            _localPlayerId = localPlayerId;
            Instance = this;
            Debug.Print($"[GhostPartyManager] Initialized for local player {localPlayerId}", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Caches the broadcast, replaces any existing party for that player and builds a new one.
        /// If the build fails, the cached entry stays, so the next presence message listing that
        /// player retries the build.
        /// </summary>
        public void OnRemotePlayerCharacterReceived(PlayerCharacterBroadcastMessage data)
        {
            // Null messages and echoes of the local player's own broadcast are ignored.
            if (data == null || data.PlayerId == _localPlayerId) return;

            Debug.Print($"[GhostPartyManager] Received character broadcast for player {data.PlayerId} ({data.HeroName})", 0, Debug.DebugColor.White);

            _playerCharData[data.PlayerId] = data;
            _playerNames[data.PlayerId] = data.PlayerName;

            // Destroying first takes the old party off the map and out of GhostPartyIds before a
            // second party, with a new clan and hero, is made.
            if (_ghostParties.ContainsKey(data.PlayerId))
                DestroyGhostParty(data.PlayerId);

            var ghost = CreateLordPartyForRemotePlayer(data);
            if (ghost != null)
            {
                _ghostParties[data.PlayerId] = ghost;
                // Seeds the last target with the coordinates as sent, even when the builder placed
                // the party at a home town because those values were out of range.
                _lastPositions[data.PlayerId] = new Vec2(data.SpawnX, data.SpawnY);
                Debug.Print($"[GhostPartyManager] Created LordParty for remote player {data.HeroName}", 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Builds clan, hero and lord party in numbered steps. Each failed step logs and returns
        /// null, and any exception is caught, so callers only ever see a party or null.
        /// </summary>
        private MobileParty CreateLordPartyForRemotePlayer(PlayerCharacterBroadcastMessage data)
        {
            try
            {
                if (Campaign.Current == null) return null;

                // --- 1. Culture ---
                CultureObject culture = null;
                // Falls back to the first non-bandit culture with a basic troop when the id is
                // empty or unknown.
                if (!string.IsNullOrEmpty(data.CultureId))
                    culture = MBObjectManager.Instance.GetObject<CultureObject>(data.CultureId);
                if (culture == null)
                    culture = MBObjectManager.Instance.GetObjectTypeList<CultureObject>()
                        .FirstOrDefault(c => c.BasicTroop != null && !c.IsBandit);
                if (culture == null)
                {
                    Debug.Print("[GhostPartyManager] No culture available", 0, Debug.DebugColor.White);
                    return null;
                }

                // --- 2. CreateClan ---
                string clanId = $"remote_clan_{(data.HeroName ?? "remote").ToLower().Replace(" ", "_")}_{data.PlayerId}";
                Clan remoteClan = Clan.CreateClan(clanId);
                // The name falls back to "<hero>'s Warband" and the short name to the hero name,
                // or "Remote".
                string clanName = !string.IsNullOrEmpty(data.ClanName) ? data.ClanName : $"{data.HeroName}'s Warband";
                string shortName = !string.IsNullOrEmpty(data.ClanShortName) ? data.ClanShortName : (data.HeroName ?? "Remote");

                remoteClan.ChangeClanName(new TextObject(clanName), new TextObject(shortName));
                remoteClan.Culture = culture;

                // --- 3. Banner from player data ---
                if (!string.IsNullOrEmpty(data.BannerCode))
                {
                    // An unparseable banner code falls back to a random clan banner, so the clan
                    // ends up with a banner either way.
                    try
                    {
                        remoteClan.Banner = new Banner(data.BannerCode);
                        Debug.Print($"[GhostPartyManager] Applied banner for {data.HeroName} ({data.BannerCode.Length} chars)", 0, Debug.DebugColor.White);
                    }
                    catch
                    {
                        remoteClan.Banner = Banner.CreateRandomClanBanner(-1);
                    }
                }
                else
                {
                    remoteClan.Banner = Banner.CreateRandomClanBanner(-1);
                }

                // --- 4. Lord template ---
                CharacterObject template =
                    culture.LordTemplates.FirstOrDefault(t => t.Occupation == Occupation.Lord) ??
                    culture.BasicTroop;
                // Reached only if the culture has neither a lord-occupation template nor a basic
                // troop.
                if (template == null)
                {
                    Debug.Print("[GhostPartyManager] No lord template", 0, Debug.DebugColor.White);
                    return null;
                }

                // --- 5. Home settlement ---
                var home = Settlement.All.FirstOrDefault(s => s.IsTown && s.Culture == culture)
                           ?? Settlement.All.FirstOrDefault(s => s.IsTown);

                // --- 6. CreateSpecialHero ---
                Hero remoteHero = HeroCreator.CreateSpecialHero(
                    template,
                    home,
                    remoteClan,
                    null,
                    MBRandom.RandomInt(25, 35)
                );
                // The hero comes from the template with a random age and the first town of the
                // culture (or any town) as home; its generated name is then overwritten with the
                // broadcast hero name.
                remoteHero.SetName(
                    new TextObject(data.HeroName ?? "Remote Player"),
                    new TextObject(data.HeroName ?? "Remote")
                );
                remoteHero.HeroDeveloper.InitializeHeroDeveloper();
                remoteHero.ChangeState(Hero.CharacterStates.Active);

                // --- 7. Body properties ---
                if (!string.IsNullOrEmpty(data.BodyProperties))
                {
                    try
                    {
                        // Only the static part of the parsed body is applied; a failed parse
                        // leaves the template-generated body.
                        if (BodyProperties.FromString(data.BodyProperties, out BodyProperties parsedProps))
                            remoteHero.StaticBodyProperties = parsedProps.StaticProperties;
                    }
                    catch (Exception bpe)
                    {
                        Debug.Print("[GhostPartyManager] Body props error: " + bpe.Message, 0, Debug.DebugColor.White);
                    }
                }

                // --- 8. IsFemale via reflection ---
                if (data.IsFemale)
                {
                    try
                    {
                        // Written only when the property has a public setter; otherwise, and on
                        // any error, the hero keeps the gender it was created with. A false flag
                        // is never written.
                        var prop = typeof(Hero).GetProperty("IsFemale");
                        if (prop != null && prop.CanWrite)
                            prop.SetValue(remoteHero, true);
                    }
                    catch { }
                }

                // --- 9. Set as clan leader ---
                remoteClan.SetLeader(remoteHero);

                // --- 10. Spawn position around home ---
                var spawnPos = new Vec2(data.SpawnX, data.SpawnY);
                // Coordinates outside (0, 1200] on either axis, such as (0, 300) or (1300, 50),
                // are replaced by the home town position, or (600, 400) when no town exists.
                if (data.SpawnX <= 0f || data.SpawnY <= 0f || data.SpawnX > 1200f || data.SpawnY > 1200f)
                    spawnPos = (home?.GetPosition2D ?? new Vec2(600f, 400f));

                var campaignPos = new CampaignVec2(spawnPos, true);

                // --- 11. CreateLordParty ---
                var party = LordPartyComponent.CreateLordParty(
                    $"remote_{(data.HeroName ?? "remote").ToLower().Replace(" ", "_")}_{data.PlayerId}",
                    remoteHero,
                    campaignPos,
                    0f,
                    null,
                    remoteHero
                );

                if (party == null)
                {
                    Debug.Print("[GhostPartyManager] CreateLordParty returned null", 0, Debug.DebugColor.White);
                    return null;
                }

                // Freezing AI decisions keeps the party moving only where UpdateGhostParty sends
                // it; registering its id lets IsGhostParty recognise it.
                party.Ai.SetDoNotMakeNewDecisions(true);
                GhostPartyIds.Add(party.Id.InternalValue);
                CreatedTotal++;

                Debug.Print($"[GhostPartyManager] LordParty created: '{party.Name}', " +
                    $"hero={remoteHero.Name}, clan={remoteClan.Name}, " +
                    $"troops={party.MemberRoster?.TotalManCount ?? 0}, " +
                    $"banner=" + (!string.IsNullOrEmpty(data.BannerCode) ? "player" : "random") + ", " +
                    $"pos=({spawnPos.x:F1},{spawnPos.y:F1})",
                    0, Debug.DebugColor.White);

                return party;
            }
            catch (Exception e)
            {
                Debug.Print("[GhostPartyManager] CreateLordPartyForRemotePlayer error: " + e.Message, 0, Debug.DebugColor.White);
                Debug.Print("[GhostPartyManager] Stack: " + e.StackTrace, 0, Debug.DebugColor.White);
                return null;
            }
        }

        /// <summary>
        /// Reconciles parties with a presence list. Listed players are updated or rebuilt, and
        /// every party whose player is absent is destroyed along with its cached broadcast, so an
        /// empty list destroys all parties.
        /// </summary>
        public void OnPlayerPresenceReceived(PlayerPresenceMessage presence)
        {
            if (Campaign.Current == null) return;
            var activePlayerIds = new HashSet<int>();

            foreach (var entry in presence.Players)
            {
                if (entry.PlayerId == _localPlayerId) continue;
                activePlayerIds.Add(entry.PlayerId);
                _playerNames[entry.PlayerId] = entry.PlayerName;

                // A party that is missing, null or no longer active counts as lost.
                if (_ghostParties.TryGetValue(entry.PlayerId, out var ghost) && ghost != null && ghost.IsActive)
                {
                    UpdateGhostParty(ghost, entry);
                }
                else if (_playerCharData.ContainsKey(entry.PlayerId))
                {
                    var data = _playerCharData[entry.PlayerId];
                    // Writing the reported position into the cached message changes that cached
                    // object, so the rebuilt party appears where the player is now, and later
                    // rebuilds start from there too.
                    data.SpawnX = entry.PosX; data.SpawnY = entry.PosY;
                    // The lost ghost, if any, is dropped first so its id leaves the ghost set.
                    DestroyGhostParty(entry.PlayerId);
                    var newGhost = CreateLordPartyForRemotePlayer(data);
                    if (newGhost != null)
                    {
                        _ghostParties[entry.PlayerId] = newGhost;
                        _lastPositions[entry.PlayerId] = new Vec2(entry.PosX, entry.PosY);
                    }
                }
            }

            // Keys are copied with ToList because DestroyGhostParty removes entries during the
            // loop.
            foreach (int pid in _ghostParties.Keys.Where(id => !activePlayerIds.Contains(id)).ToList())
            {
                DestroyGhostParty(pid);
                _playerCharData.Remove(pid);
            }
        }

        /// <summary>
        /// Only records the name; no party is made until a character broadcast arrives.
        /// </summary>
        public void OnPlayerJoined(PlayerJoinedMessage msg)
        {
            if (msg.PlayerId == _localPlayerId) return;
            _playerNames[msg.PlayerId] = msg.PlayerName;
            Debug.Print($"[GhostPartyManager] Player {msg.PlayerName} (ID:{msg.PlayerId}) joined", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Drops party, name and cached broadcast; an id with no party only logs the departure.
        /// </summary>
        public void OnPlayerLeft(PlayerLeftMessage msg)
        {
            DestroyGhostParty(msg.PlayerId);
            _playerNames.Remove(msg.PlayerId);
            _playerCharData.Remove(msg.PlayerId);
            Debug.Print($"[GhostPartyManager] Player ID:{msg.PlayerId} left: {msg.Reason}", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Visibility is set before any distance check, so a player entering a settlement or going
        /// hidden hides the party even when the position has not changed.
        /// </summary>
        private void UpdateGhostParty(MobileParty ghost, PlayerPresenceEntry entry)
        {
            try
            {
                if (ghost == null || !ghost.IsActive) return;
                var targetPos = new Vec2(entry.PosX, entry.PosY);
                ghost.IsVisible = entry.IsVisible && !entry.IsInSettlement;

                // A report within 0.5 of the previous one returns without updating _lastPositions.
                // Small steps therefore accumulate against the old value until together they cross
                // the threshold.
                if (_lastPositions.TryGetValue(entry.PlayerId, out var lastPos))
                {
                    float dx = targetPos.x - lastPos.x, dy = targetPos.y - lastPos.y;
                    if (dx * dx + dy * dy < MIN_MOVE_THRESHOLD * MIN_MOVE_THRESHOLD)
                        return;
                }

                // Distance is measured from where the party actually is. With the party at
                // (100,100), a target (140,130) is 2500 squared, which is not above the limit, so
                // it walks; a target of (141,130) gives 2581 and teleports.
                var currentPos = ghost.GetPosition2D;
                float rdx = targetPos.x - currentPos.x, rdy = targetPos.y - currentPos.y;
                float dist2 = rdx * rdx + rdy * rdy;

                if (dist2 > DRIFT_TELEPORT_THRESHOLD * DRIFT_TELEPORT_THRESHOLD)
                {
                    ghost.Position = new CampaignVec2(targetPos, true);
                    TeleportsForced++;
                }
                else if (dist2 > MIN_MOVE_THRESHOLD * MIN_MOVE_THRESHOLD)
                {
                    ghost.SetMoveGoToPoint(new CampaignVec2(targetPos, true), MobileParty.NavigationType.Default);
                    MovesIssued++;
                }

                // Stored after either branch, and also when the party is already within 0.5 of the
                // target and no order was given.
                _lastPositions[entry.PlayerId] = targetPos;
            }
            catch (Exception e)
            {
                Debug.Print("[GhostPartyManager] Update ghost error: " + e.Message, 0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Removes the party's id from GhostPartyIds and re-enables AI decisions before
        /// DestroyPartyAction runs with no destroyer. Errors are only logged, and the dictionary
        /// cleanup below still runs.
        /// </summary>
        private void DestroyGhostParty(int playerId)
        {
            if (!_ghostParties.TryGetValue(playerId, out var ghost)) return;
            try
            {
                if (ghost != null)
                {
                    GhostPartyIds.Remove(ghost.Id.InternalValue);
                    if (ghost.IsActive)
                    {
                        ghost.Ai.SetDoNotMakeNewDecisions(false);
                        DestroyPartyAction.Apply(null, ghost);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Print("[GhostPartyManager] Destroy ghost error: " + e.Message, 0, Debug.DebugColor.White);
            }

            _ghostParties.Remove(playerId);
            _lastPositions.Remove(playerId);
            DestroyedTotal++;
            Debug.Print($"[GhostPartyManager] Ghost for player {playerId} destroyed", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Destroys every party, then clears the static id set, including ids added by any other
        /// instance. Names and cached broadcasts go too, so nothing is rebuilt until new broadcasts
        /// arrive; counters are kept.
        /// </summary>
        public void DestroyAll()
        {
            foreach (int pid in _ghostParties.Keys.ToList())
                DestroyGhostParty(pid);
            GhostPartyIds.Clear();
            _lastPositions.Clear();
            _playerNames.Clear();
            _playerCharData.Clear();
            Debug.Print("[GhostPartyManager] All ghost parties destroyed", 0, Debug.DebugColor.White);
        }

        public string GetStatus() =>
            $"Ghosts: {GhostCount}, Created: {CreatedTotal}, Destroyed: {DestroyedTotal}, " +
            $"Moves: {MovesIssued}, Teleports: {TeleportsForced}";

        /// <summary>
        /// Instance becomes null even if a newer manager had replaced this one there.
        /// </summary>
        public void Dispose()
        {
            DestroyAll();
            Instance = null;
        }
    }
}
