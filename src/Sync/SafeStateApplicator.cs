/*
 * Pushes a server snapshot from ClientStateSync into the running campaign: parties are steered and
 * re-placed, town values are corrected, and hero gold and health are adjusted. ApplyFullState is
 * the per-cycle entry point. It builds id-keyed caches of parties, settlements and living heroes
 * once, then goes over remote parties, settlements and heroes in that order, working directly on
 * the calling thread. The single-object Apply methods validate their input, find the object
 * through the same caches, and hand the change to MainThreadDispatcher as a closure. DryRunMode
 * makes these paths log or count instead of changing game state. The AI lock set and the
 * last-target map persist between cycles until UnlockAllAi or Clear empties them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using HeadlessCampaignServer.Coop;
using HeadlessCampaignServer.Network.Client;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Applies server state to the local campaign.
    /// Remote parties are sent toward their targets with SetMoveGoToPoint, which is only refreshed when the target moves,
    /// and are teleported when they drift too far from the server position. Settlements and heroes get their values corrected.
    /// </summary>
    public class SafeStateApplicator
    {
        /// <summary>
        /// Inclusive bounds of the accepted map square, 0 to 1200 on both axes. They are used by
        /// IsValidMapPosition and by the party filter and target fallback in ApplyFullState.
        /// </summary>
        private const float MAP_MIN_X = 0f;
        private const float MAP_MAX_X = 1200f;
        private const float MAP_MIN_Y = 0f;
        private const float MAP_MAX_Y = 1200f;
        /// <summary>
        /// ApplyFullState compares this against squared distances, so 25 becomes 625.
        /// ApplyPartyPosition only logs when it is exceeded.
        /// </summary>
        private const float DRIFT_TELEPORT_THRESHOLD = 25f;
        /// <summary>
        /// Compared against the squared distance between the new target and the last target sent. A
        /// shift of (0.6, 0.6) gives 0.72 and reissues nothing; a shift of (1, 0.5) gives 1.25 and
        /// sends a new order.
        /// </summary>
        private const float MIN_TARGET_CHANGE = 1f;
        /// <summary>
        /// A plain distance, not squared. ApplyPartyPosition returns NoChange below it.
        /// </summary>
        private const float MIN_POSITION_CHANGE = 0.1f;

        /// <summary>
        /// Filled by BuildCacheIfNeeded and keyed by the object's Id.InternalValue. Entries reflect
        /// the campaign only as of the last build.
        /// </summary>
        private Dictionary<uint, MobileParty> _partyCache;
        private Dictionary<uint, Settlement> _settlementCache;
        private Dictionary<uint, Hero> _heroCache;
        /// <summary>
        /// Campaign hour of the last invalidation performed by RefreshCacheIfNeeded.
        /// </summary>
        private long _lastCacheUpdate;
        /// <summary>
        /// While true, BuildCacheIfNeeded returns at once. InvalidateCache and Clear reset it.
        /// </summary>
        private bool _cacheBuilt;
        
        // AI control
        private HashSet<uint> _aiLockedParties;
        /// <summary>
        /// Holds the last target handed to SetMoveGoToPoint for each party id, so near-identical
        /// orders are not reissued. UnlockAllAi empties it together with the AI lock set.
        /// </summary>
        private Dictionary<uint, Vec2> _lastTargetSet;
        
        /// <summary>
        /// Party owned by this client, which ApplyFullState skips just like the main party. Zero
        /// means none is assigned and disables the check.
        /// </summary>
        public uint AssignedPartyId { get; set; }
        
        /// <summary>
        /// The constructor assigns this, so it holds the most recently created applicator.
        /// </summary>
        public static SafeStateApplicator Instance { get; private set; }
        /// <summary>
        /// True by default. A new applicator therefore only logs and counts until ToggleDryRun or
        /// the setter switches it off.
        /// </summary>
        public bool DryRunMode { get; set; } = true;
        /// <summary>
        /// Cumulative counters that survive across cycles, read by GetStats and reset only by
        /// Clear.
        /// </summary>
        public int PositionsApplied { get; private set; }
        public int IntentionsSet { get; private set; }
        public int TeleportsForced { get; private set; }
        public int PositionsSkipped { get; private set; }
        public int SettlementsApplied { get; private set; }
        public int HeroesApplied { get; private set; }
        public int ValidationErrors { get; private set; }
        public int ObjectsNotFound { get; private set; }
        public int TotalApplyCycles { get; private set; }
        public int AiLocked { get; private set; }

        public SafeStateApplicator()
        {
            _partyCache = new Dictionary<uint, MobileParty>();
            _settlementCache = new Dictionary<uint, Settlement>();
            _heroCache = new Dictionary<uint, Hero>();
            _aiLockedParties = new HashSet<uint>();
            _lastTargetSet = new Dictionary<uint, Vec2>();
            Instance = this;
        }

        /// <summary>
        /// Rejects off-map points, then looks the party up through the cache. It returns NoChange
        /// when the party is already within 0.1 units of the point. Otherwise it queues the
        /// Position assignment and returns Queued at once, so the result does not report whether
        /// the move succeeded. The closure rechecks IsActive because the party can be gone by the
        /// time it runs.
        /// </summary>
        public ApplyResult ApplyPartyPosition(uint partyId, float x, float y)
        {
            var newPos = new Vec2(x, y);
            if (!IsValidMapPosition(newPos)) { ValidationErrors++; return ApplyResult.InvalidPosition; }

            var party = FindParty(partyId);
            if (party == null) { PositionsSkipped++; return ApplyResult.ObjectNotFound; }

            var oldPos = party.GetPosition2D;
            float drift = oldPos.Distance(newPos);
            if (drift > DRIFT_TELEPORT_THRESHOLD)
                Debug.Print($"[SafeApply] Party {partyId} teleport too far: {drift:F1} units", 0, Debug.DebugColor.White);
            if (oldPos.Distance(newPos) < MIN_POSITION_CHANGE) return ApplyResult.NoChange;
            if (DryRunMode) { Debug.Print($"[DryRun] Would move party {partyId} ({party.Name}) from ({oldPos.x:F1},{oldPos.y:F1}) to ({x:F1},{y:F1})", 0, Debug.DebugColor.White); return ApplyResult.DryRun; }
            
            MainThreadDispatcher.Instance?.Enqueue(() =>
            {
                try
                {
                    if (party != null && party.IsActive)
                    {
                        party.Position = new CampaignVec2(newPos, true);
                        PositionsApplied++;
                        Debug.Print($"[SafeApply] LIVE: Party {party.Name} moved to ({newPos.x:F1},{newPos.y:F1})", 0, Debug.DebugColor.White);
                    }
                }
                catch (Exception ex) { Debug.Print($"[SafeApply] Position error: {ex.Message}", 0, Debug.DebugColor.White); ValidationErrors++; }
            });
            
            return ApplyResult.Queued;
        }
        
        /// <summary>
        /// Rejects negative gold and returns ObjectNotFound for ids missing from the cache. The
        /// difference is computed inside the closure from the hero's gold at that moment. For
        /// example, a target of 500 against a current 620 gives ChangeHeroGold(-120), and an equal
        /// amount does nothing.
        /// </summary>
        public ApplyResult ApplyHeroGold(uint heroId, int gold)
        {
            if (gold < 0) { ValidationErrors++; return ApplyResult.InvalidValue; }
            var hero = FindHero(heroId);
            if (hero == null) { return ApplyResult.ObjectNotFound; }
            if (DryRunMode) { Debug.Print($"[DryRun] Would set hero {heroId} ({hero.Name}) gold: {hero.Gold} -> {gold}", 0, Debug.DebugColor.White); return ApplyResult.DryRun; }
            
            MainThreadDispatcher.Instance?.Enqueue(() =>
            {
                try
                {
                    if (hero != null && hero.IsAlive)
                    {
                        int diff = gold - hero.Gold;
                        if (diff > 0) hero.ChangeHeroGold(diff);
                        else if (diff < 0) hero.ChangeHeroGold(diff);
                    }
                }
                catch (Exception ex) { Debug.Print($"[SafeApply] Gold error: {ex.Message}", 0, Debug.DebugColor.White); ValidationErrors++; }
            });
            
            return ApplyResult.Queued;
        }
        
        /// <summary>
        /// Accepts 0 to 100 and can only raise hit points. The target is truncated to int and the
        /// shortfall is healed. For example, 72.9 against 60 heals 12, while a target below current
        /// HP leaves the hero unchanged.
        /// </summary>
        public ApplyResult ApplyHeroHealth(uint heroId, float health)
        {
            if (health < 0 || health > 100) { ValidationErrors++; return ApplyResult.InvalidValue; }
            var hero = FindHero(heroId);
            if (hero == null) { return ApplyResult.ObjectNotFound; }
            if (DryRunMode) { Debug.Print($"[DryRun] Would set hero {heroId} ({hero.Name}) health: {hero.HitPoints} -> {health}", 0, Debug.DebugColor.White); return ApplyResult.DryRun; }
            
            MainThreadDispatcher.Instance?.Enqueue(() =>
            {
                try
                {
                    if (hero != null && hero.IsAlive)
                    {
                        int targetHp = (int)health;
                        int currentHp = hero.HitPoints;
                        if (targetHp > currentHp) hero.Heal(targetHp - currentHp, false);
                    }
                }
                catch (Exception ex) { Debug.Print($"[SafeApply] Health error: {ex.Message}", 0, Debug.DebugColor.White); ValidationErrors++; }
            });
            
            return ApplyResult.Queued;
        }
        
        /// <summary>
        /// Needs an initialized snapshot and a running campaign; without them it returns before the
        /// cycle counter moves. The local per-cycle tallies feed only the log line at the end,
        /// while the property counters accumulate.
        /// </summary>
        public void ApplyFullState(ClientStateSync stateSync)
        {
            if (stateSync == null || !stateSync.IsInitialized) return;
            if (Campaign.Current == null) return;
            
            TotalApplyCycles++;
            BuildCacheIfNeeded();

            // Falls back to 0 when no main party or hero exists.
            uint mainPartyId = MobileParty.MainParty?.Id.InternalValue ?? 0;
            uint mainHeroId = Hero.MainHero?.Id.InternalValue ?? 0;
            
            int partiesApplied = 0, teleportsForced = 0, notFoundParties = 0, skippedInvalidParties = 0, lockedThisCycle = 0;
            int settlementsThisCycle = 0, heroesThisCycle = 0, notFoundSettlements = 0, notFoundHeroes = 0;
            int errorsThisCycle = 0;
            
            foreach (var remoteParty in stateSync.AllParties)
            {
                if (remoteParty.Id == mainPartyId) continue;  // Skip local main party
                if (AssignedPartyId != 0 && remoteParty.Id == AssignedPartyId) continue;  // Skip locally owned party
                // Drops a party only when both its target and its position lie off the map. One
                // valid point is enough to keep it, and an invalid target is later replaced by the
                // position.
                if ((remoteParty.TargetX < MAP_MIN_X || remoteParty.TargetX > MAP_MAX_X ||
                    remoteParty.TargetY < MAP_MIN_Y || remoteParty.TargetY > MAP_MAX_Y) &&
                    (remoteParty.PosX < MAP_MIN_X || remoteParty.PosX > MAP_MAX_X ||
                    remoteParty.PosY < MAP_MIN_Y || remoteParty.PosY > MAP_MAX_Y)) continue;
                
                var localParty = FindPartyCached(remoteParty.Id);
                if (localParty == null) { notFoundParties++; continue; }
                if (!localParty.IsActive) { skippedInvalidParties++; continue; }
                if (localParty == MobileParty.MainParty) continue;
                // Parties in the same army as the local main party are left to the local
                // simulation.
                if (localParty.Army != null && MobileParty.MainParty?.Army != null && localParty.Army == MobileParty.MainParty.Army)
                    continue;  // Don't lock party in local player's army
                if (GhostPartyManager.IsGhostParty(localParty)) continue;
                
                if (!DryRunMode)
                {
                    try
                    {
                        // A party's AI is switched off the first time it is handled in live mode.
                        // The id stays in _aiLockedParties until UnlockAllAi, so later cycles skip
                        // the call.
                        if (!_aiLockedParties.Contains(remoteParty.Id)) { localParty.Ai.SetDoNotMakeNewDecisions(true); _aiLockedParties.Add(remoteParty.Id); lockedThisCycle++; }
                        
                        float targetX = remoteParty.TargetX;
                        float targetY = remoteParty.TargetY;
                        // A target that is off the map, or exactly at (0,0), falls back to the
                        // server position, so the party is steered toward where the server has it.
                        if (targetX < MAP_MIN_X || targetX > MAP_MAX_X || targetY < MAP_MIN_Y || targetY > MAP_MAX_Y || (targetX == 0 && targetY == 0))
                        { targetX = remoteParty.PosX; targetY = remoteParty.PosY; }
                        
                        var newTarget = new Vec2(targetX, targetY);
                        bool needUpdate = true;
                        
                        // A party seen for the first time has no entry here, so it always gets an
                        // order.
                        if (_lastTargetSet.TryGetValue(remoteParty.Id, out var lastTarget))
                        {
                            float dx = targetX - lastTarget.x;
                            float dy = targetY - lastTarget.y;
                            if (dx * dx + dy * dy < MIN_TARGET_CHANGE) needUpdate = false;
                        }
                        
                        if (needUpdate)
                        {
                            var campaignVecTarget = new CampaignVec2(newTarget, true);
                            localParty.SetMoveGoToPoint(campaignVecTarget, MobileParty.NavigationType.Default);
                            _lastTargetSet[remoteParty.Id] = newTarget;
                            IntentionsSet++;
                            partiesApplied++;
                        }
                        
                        var currentPos = localParty.GetPosition2D;
                        float posDiffX = remoteParty.PosX - currentPos.x;
                        float posDiffY = remoteParty.PosY - currentPos.y;
                        // Steering alone does not close large gaps, so a party more than 25 units
                        // from the server position is placed there directly after its new order is
                        // set, provided that position is on the map.
                        if (IsValidMapPosition(new Vec2(remoteParty.PosX, remoteParty.PosY)) &&
                            posDiffX * posDiffX + posDiffY * posDiffY > DRIFT_TELEPORT_THRESHOLD * DRIFT_TELEPORT_THRESHOLD)
                        {
                            localParty.Position = new CampaignVec2(new Vec2(remoteParty.PosX, remoteParty.PosY), true);
                            TeleportsForced++;
                            teleportsForced++;
                        }
                        
                        // Counts every party handled in live mode, whether or not it was steered
                        // or teleported this cycle.
                        PositionsApplied++;
                    }
                    catch (Exception ex) { ValidationErrors++; errorsThisCycle++; if (errorsThisCycle <= 3) Debug.Print($"[SafeApply] Party error: {ex.Message}", 0, Debug.DebugColor.White); }
                }
                else partiesApplied++;
            }
            
            // Settlements
            foreach (var remoteSettlement in stateSync.AllSettlements)
            {
                // Settlements missing from the cache are only tallied. Those without a Town are
                // still counted as applied, though nothing is written to them.
                var localSettlement = FindSettlementCached(remoteSettlement.Id);
                if (localSettlement == null) { notFoundSettlements++; continue; }
                if (DryRunMode) { settlementsThisCycle++; continue; }
                try
                {
                    // Each value is overwritten only when the gap exceeds its tolerance: 5 for
                    // prosperity and 2 for food, loyalty and security. For example, local
                    // prosperity 3000 against remote 3004 is left alone, while 3006 replaces it.
                    if (localSettlement.Town != null)
                    {
                        if (Math.Abs(localSettlement.Town.Prosperity - remoteSettlement.Prosperity) > 5f) localSettlement.Town.Prosperity = remoteSettlement.Prosperity;
                        if (Math.Abs(localSettlement.Town.FoodStocks - remoteSettlement.FoodStocks) > 2f) localSettlement.Town.FoodStocks = remoteSettlement.FoodStocks;
                        if (Math.Abs(localSettlement.Town.Loyalty - remoteSettlement.Loyalty) > 2f) localSettlement.Town.Loyalty = remoteSettlement.Loyalty;
                        if (Math.Abs(localSettlement.Town.Security - remoteSettlement.Security) > 2f) localSettlement.Town.Security = remoteSettlement.Security;
                    }
                    SettlementsApplied++;
                    settlementsThisCycle++;
                }
                catch (Exception) { ValidationErrors++; errorsThisCycle++; }
            }
            
            // Heroes
            foreach (var remoteHero in stateSync.AllHeroes)
            {
                // The main hero is excluded here by id and again below by reference.
                if (remoteHero.Id == mainHeroId) continue;
                var localHero = FindHeroCached(remoteHero.Id);
                if (localHero == null) { notFoundHeroes++; continue; }
                if (!localHero.IsAlive) continue;
                if (localHero == Hero.MainHero) continue;
                if (DryRunMode) { heroesThisCycle++; continue; }
                try
                {
                    // Gold is corrected by the full difference only when it is off by more than
                    // 100. Local 1000 against remote 1080 is kept, while 1150 adds 150. Hit points
                    // only ever rise, as in ApplyHeroHealth.
                    int goldDiff = remoteHero.Gold - localHero.Gold;
                    if (Math.Abs(goldDiff) > 100) localHero.ChangeHeroGold(goldDiff);
                    if (remoteHero.HitPoints > localHero.HitPoints) localHero.Heal(remoteHero.HitPoints - localHero.HitPoints, false);
                    HeroesApplied++;
                    heroesThisCycle++;
                }
                catch (Exception) { ValidationErrors++; errorsThisCycle++; }
            }
            
            // Logs the first five cycles and then every fiftieth.
            if (TotalApplyCycles <= 5 || TotalApplyCycles % 50 == 0)
            {
                string mode = DryRunMode ? "DRY" : "LIVE";
                Debug.Print($"[SafeApply] [{mode}] Cycle {TotalApplyCycles}: " +
                    $"intent={partiesApplied}, teleport={teleportsForced}, notFound={notFoundParties}, skip={skippedInvalidParties}, aiLocked={lockedThisCycle} | " +
                    $"sett={settlementsThisCycle}, heroes={heroesThisCycle} | " +
                    $"errors={errorsThisCycle} | cache: {_partyCache.Count}p/{_settlementCache.Count}s/{_heroCache.Count}h | " +
                    $"total: aiLocked={_aiLockedParties.Count}, targets={_lastTargetSet.Count}",
                    0, Debug.DebugColor.White);
            }
        }
        
        /// <summary>
        /// Runs the full cycle, so settlements and heroes are applied as well.
        /// </summary>
        public void ApplyAllPartyPositions(ClientStateSync stateSync) { ApplyFullState(stateSync); }

        #region Cache/Utility

        /// <summary>
        /// Both ends are inclusive, so the edges 0 and 1200 are valid.
        /// </summary>
        private bool IsValidMapPosition(Vec2 pos) { return pos.x >= MAP_MIN_X && pos.x <= MAP_MAX_X && pos.y >= MAP_MIN_Y && pos.y <= MAP_MAX_Y; }

        /// <summary>
        /// Rebuilds all three caches from scratch, with a later object with the same id overwriting
        /// an earlier one. Heroes dead at build time are never cached. If an exception interrupts
        /// the build, _cacheBuilt stays false and the next call starts over.
        /// </summary>
        private void BuildCacheIfNeeded()
        {
            if (_cacheBuilt) return;
            if (Campaign.Current == null) return;
            try
            {
                _partyCache.Clear();
                foreach (var party in MobileParty.All)
                { if (party != null) _partyCache[party.Id.InternalValue] = party; }
                _settlementCache.Clear();
                foreach (var settlement in Settlement.All)
                { if (settlement != null) _settlementCache[settlement.Id.InternalValue] = settlement; }
                _heroCache.Clear();
                foreach (var hero in Hero.AllAliveHeroes)
                { if (hero != null) _heroCache[hero.Id.InternalValue] = hero; }
                _cacheBuilt = true;
                Debug.Print($"[SafeApply] Cache built: {_partyCache.Count} parties, " + $"{_settlementCache.Count} settlements, {_heroCache.Count} heroes", 0, Debug.DebugColor.White);
            }
            catch (Exception ex) { Debug.Print("[SafeApply] Cache build error: " + ex.Message, 0, Debug.DebugColor.White); }
        }

        /// <summary>
        /// Only clears the flag. Existing entries stay readable through the Find methods until the
        /// next build replaces them.
        /// </summary>
        public void InvalidateCache() { _cacheBuilt = false; }

        /// <summary>
        /// These return null for unknown ids without triggering a build, because ApplyFullState
        /// builds the caches before looking anything up.
        /// </summary>
        private MobileParty FindPartyCached(uint id) { MobileParty p; if (_partyCache.TryGetValue(id, out p)) return p; return null; }
        private Settlement FindSettlementCached(uint id) { Settlement s; if (_settlementCache.TryGetValue(id, out s)) return s; return null; }
        private Hero FindHeroCached(uint id) { Hero h; if (_heroCache.TryGetValue(id, out h)) return h; return null; }

        /// <summary>
        /// These build the caches on first use for the single-object Apply methods.
        /// </summary>
        private MobileParty FindParty(uint id) { BuildCacheIfNeeded(); return FindPartyCached(id); }
        private Hero FindHero(uint id) { BuildCacheIfNeeded(); return FindHeroCached(id); }

        /// <summary>
        /// Invalidates once more than 10 campaign hours have passed since the last invalidation.
        /// With the last one at hour 40, it fires at hour 51 and records 51.
        /// </summary>
        private void RefreshCacheIfNeeded()
        {
            if (Campaign.Current == null) return;
            long currentHour = (long)CampaignTime.Now.ToHours;
            if (currentHour > _lastCacheUpdate + 10) { InvalidateCache(); _lastCacheUpdate = currentHour; }
        }

        public void ToggleDryRun() { DryRunMode = !DryRunMode; Debug.Print($"[SafeApply] DryRun mode: {DryRunMode}", 0, Debug.DebugColor.White); }

        public string GetStats()
        {
            return $"Intent: {IntentionsSet}, Teleport: {TeleportsForced}, " +
                   $"Sett: {SettlementsApplied}, Heroes: {HeroesApplied}, " +
                   $"Err: {ValidationErrors}, Cycles: {TotalApplyCycles}, " +
                   $"AI locked: {_aiLockedParties.Count}, DryRun: {DryRunMode}";
        }

        /// <summary>
        /// Restores AI decisions for each locked party that is still cached and active, ignoring
        /// failures on individual parties. It then empties both the lock set and the target memory,
        /// so the next live cycle locks and steers everything afresh.
        /// </summary>
        public void UnlockAllAi()
        {
            if (Campaign.Current == null) return;
            int unlocked = 0;
            foreach (var partyId in _aiLockedParties)
            {
                var party = FindPartyCached(partyId);
                if (party != null && party.IsActive) { try { party.Ai.SetDoNotMakeNewDecisions(false); unlocked++; } catch (Exception) { } }
            }
            Debug.Print($"[SafeApply] Unlocked AI for {unlocked} parties", 0, Debug.DebugColor.White);
            _aiLockedParties.Clear();
            _lastTargetSet.Clear();
        }

        /// <summary>
        /// UnlockAllAi must run before the caches are cleared, because it finds the locked parties
        /// through the party cache. DryRunMode and AssignedPartyId are kept.
        /// </summary>
        public void Clear()
        {
            UnlockAllAi();
            _partyCache.Clear(); _heroCache.Clear(); _settlementCache.Clear();
            _cacheBuilt = false;
            PositionsApplied = 0; IntentionsSet = 0; TeleportsForced = 0; PositionsSkipped = 0;
            SettlementsApplied = 0; HeroesApplied = 0; ValidationErrors = 0;
            ObjectsNotFound = 0; TotalApplyCycles = 0; AiLocked = 0;
        }
        #endregion
    }
}
