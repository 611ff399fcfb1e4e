/*
 * Keeps a server-side mirror of the running campaign's parties, settlements, heroes and town
 * markets in four dictionaries keyed by a uint id, and turns that mirror into binary messages. A
 * caller runs UpdateFromGame to refresh the mirror. It then sends SerializeFullSnapshot to a new
 * client, or SerializeDeltaUpdate for entities whose HasChanges is set. Finally it calls
 * ClearAllDirtyFlags so the next delta starts empty. Parties that disappear between updates are
 * dropped, and their ids are held in a removal set until that clear. DeserializeFullSnapshot reads
 * the full format back into the same dictionaries, in the same section order it is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;
using HeadlessCampaignServer.Network.Protocol;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Central state manager that maintains synchronized state for all game entities.
    /// Provides delta-based update capabilities.
    /// </summary>
    public class StateManager
    {
        #region Singleton
        private static StateManager _instance;
        /// <summary>
        /// Created lazily on first access; because the constructor is private, this property is the
        /// only way to obtain an instance, so every caller shares the same dictionaries and
        /// counters.
        /// </summary>
        public static StateManager Instance => _instance ?? (_instance = new StateManager());
        #endregion

        #region State Collections
        /// <summary>
        /// Keys are the game object's MBGUID InternalValue cast to uint, so lookups from outside
        /// must derive the id the same way (StateSyncTest does this for the main party).
        /// </summary>
        private readonly Dictionary<uint, PartyState> _partyStates = new Dictionary<uint, PartyState>();
        private readonly Dictionary<uint, SettlementState> _settlementStates = new Dictionary<uint, SettlementState>();
        private readonly Dictionary<uint, HeroState> _heroStates = new Dictionary<uint, HeroState>();
        /// <summary>
        /// Keyed by the owning settlement's id rather than the town's, so a market and its
        /// settlement share the same key across the two dictionaries.
        /// </summary>
        private readonly Dictionary<uint, MarketState> _marketStates = new Dictionary<uint, MarketState>();
        /// <summary>
        /// Ids of parties pruned since the last ClearAllDirtyFlags, sent at the end of the next delta.
        /// </summary>
        private readonly HashSet<uint> _removedPartyIds = new HashSet<uint>();
        #endregion

        #region Properties
        /// <summary>
        /// Whole campaign hours, truncated: at 12.7 hours the tick is 12, so several updates within
        /// one hour share a tick.
        /// </summary>
        public long CurrentTick { get; private set; } = 0;
        /// <summary>
        /// Bumped once per UpdateFromGame call whether or not anything changed, and written into
        /// both message headers.
        /// </summary>
        public uint StateVersion { get; private set; } = 0;
        
        public int PartyCount => _partyStates.Count;
        public int SettlementCount => _settlementStates.Count;
        public int HeroCount => _heroStates.Count;
        public int MarketCount => _marketStates.Count;
        /// <summary>
        /// Each dirty count scans its whole dictionary on every read, so logging or status calls
        /// cost one pass per collection.
        /// </summary>
        public int DirtyPartyCount => _partyStates.Values.Count(p => p.HasChanges);
        public int DirtySettlementCount => _settlementStates.Values.Count(s => s.HasChanges);
        public int DirtyHeroCount => _heroStates.Values.Count(h => h.HasChanges);
        public int DirtyMarketCount => _marketStates.Values.Count(m => m.HasChanges);
        #endregion

        private StateManager() { }

        #region Update Methods

        /// <summary>
        /// Update all state from current game
        /// </summary>
        public void UpdateFromGame()
        {
            // Without a running campaign nothing is touched: the tick, the version and all four
            // dictionaries stay as they were.
            if (Campaign.Current == null) return;

            CurrentTick = (long)CampaignTime.Now.ToHours;
            // The version is bumped before the collections are refreshed, so even a pass that
            // finds no changes produces a new version number.
            StateVersion++;

            UpdateParties();
            UpdateSettlements();
            UpdateHeroes();
            UpdateMarkets();

            Debug.Print($"[StateManager] Updated: {DirtyPartyCount}/{PartyCount} parties, " +
                        $"{DirtySettlementCount}/{SettlementCount} settlements, " +
                        $"{DirtyHeroCount}/{HeroCount} heroes, " +
                        $"{DirtyMarketCount}/{MarketCount} markets dirty");
        }

        private void UpdateParties()
        {
            // Collects the ids seen on this pass so that tracked parties missing from it can be
            // pruned afterwards.
            var currentParties = new HashSet<uint>();

            foreach (var mobileParty in MobileParty.All)
            {
                // Inactive parties are skipped, so they are never added to currentParties; a
                // tracked party that becomes inactive is pruned and reported as removed, exactly
                // like a destroyed one.
                if (mobileParty == null || !mobileParty.IsActive) continue;

                // Use the uint part of MBGUID as our ID
                uint id = (uint)mobileParty.Id.InternalValue;
                currentParties.Add(id);

                if (!_partyStates.TryGetValue(id, out var state))
                {
                    state = new PartyState { Id = id };
                    _partyStates[id] = state;
                    // A party that reappears before the dirty flags are cleared is taken off the
                    // removal list, so the next delta does not both update it and report it
                    // removed.
                    _removedPartyIds.Remove(id);
                }

                state.UpdateFrom(mobileParty);
                state.LastUpdateTick = CurrentTick;
            }

            // Remove parties that no longer exist
            var toRemove = _partyStates.Keys.Where(k => !currentParties.Contains(k)).ToList();
            // toRemove was materialised with ToList first, because removing keys while enumerating
            // the dictionary would throw; each pruned id is then queued for the next delta's
            // removal section.
            foreach (var key in toRemove)
            {
                _partyStates.Remove(key);
                _removedPartyIds.Add(key);
            }
        }

        private void UpdateSettlements()
        {
            // Unlike parties, settlements are only ever added here and never pruned.
            foreach (var settlement in Settlement.All)
            {
                if (settlement == null) continue;

                uint id = (uint)settlement.Id.InternalValue;

                if (!_settlementStates.TryGetValue(id, out var state))
                {
                    state = new SettlementState { Id = id };
                    _settlementStates[id] = state;
                }

                state.UpdateFrom(settlement);
                state.LastUpdateTick = CurrentTick;
            }
        }

        private void UpdateHeroes()
        {
            // Only living heroes are visited, so a hero who dies keeps their last recorded state
            // in the dictionary; no removal is sent for heroes.
            foreach (var hero in Hero.AllAliveHeroes)
            {
                if (hero == null) continue;

                uint id = (uint)hero.Id.InternalValue;

                if (!_heroStates.TryGetValue(id, out var state))
                {
                    state = new HeroState { Id = id };
                    _heroStates[id] = state;
                }

                state.UpdateFrom(hero);
                state.LastUpdateTick = CurrentTick;
            }
        }

        private void UpdateMarkets()
        {
            foreach (var town in Town.AllTowns)
            {
                if (town == null) continue;

                // A town with no settlement gives 0 through the null-conditional, and 0 is then
                // treated as "no key" and skipped.
                uint settlementId = (uint)(town.Settlement?.Id.InternalValue ?? 0);
                if (settlementId == 0) continue;

                try
                {
                    // A fresh extraction is made on every pass; it is either merged into the
                    // tracked state or, for a town not yet tracked, stored as the tracked state
                    // itself.
                    var currentData = Economy.MarketExtractor.ExtractFromTown(town);
                    
                    if (currentData == null) continue;

                    // Check if we need to update or create new
                    if (_marketStates.TryGetValue(settlementId, out var state))
                    {
                        // Update only if changed
                        if (state.TownGold != currentData.TownGold)
                            state.SetTownGold(currentData.TownGold);

                        // Every category from the fresh extraction is passed to the tracked state
                        // on each pass. Only the town gold is compared before being set.
                        foreach (var cat in currentData.GetAllCategories())
                            state.SetCategoryData(cat.CategoryId, cat);

                        state.LastUpdateTick = CurrentTick;
                        // The version is bumped every time an existing market is refreshed, even
                        // when the gold and category data came back the same.
                        state.Version++;
                    }
                    else
                    {
                        currentData.LastUpdateTick = CurrentTick;
                        // The newly extracted object becomes the tracked state directly; only its
                        // tick is stamped here, and its version is left as the extractor set it.
                        _marketStates[settlementId] = currentData;
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop moves on to the next town, so that town
                    // keeps whatever state it had before this pass.
                    Debug.Print($"[StateManager] Error updating market for {town.Name}: {ex.Message}");
                }
            }
        }
        #endregion

        #region Query Methods

        public PartyState GetPartyState(uint id)
        {
            return _partyStates.TryGetValue(id, out var state) ? state : null;
        }

        public IEnumerable<PartyState> GetAllPartyStates()
        {
            return _partyStates.Values;
        }

        public IEnumerable<PartyState> GetDirtyPartyStates()
        {
            return _partyStates.Values.Where(p => p.HasChanges);
        }

        public IEnumerable<PartyState> GetPartiesNear(Vec2 position, float radius)
        {
            // The squared radius is compared against squared distances, which avoids a square
            // root. With radius 50 the limit is 2500, so a party at dx 30, dy 40 (2500) is
            // included: the boundary is inclusive.
            float radiusSq = radius * radius;
            // The query is deferred and runs over the live dictionary, so enumerating it while
            // UpdateFromGame adds or removes parties throws InvalidOperationException.
            return _partyStates.Values.Where(p =>
            {
                float dx = p.PosX - position.x;
                float dy = p.PosY - position.y;
                return dx * dx + dy * dy <= radiusSq;
            });
        }
        
        public MarketState GetMarketState(uint settlementId)
        {
            return _marketStates.TryGetValue(settlementId, out var state) ? state : null;
        }

        public IEnumerable<MarketState> GetAllMarketStates()
        {
            return _marketStates.Values;
        }

        public IEnumerable<MarketState> GetDirtyMarketStates()
        {
            return _marketStates.Values.Where(m => m.HasChanges);
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Serialize full snapshot for initial client sync.
        /// </summary>
        public byte[] SerializeFullSnapshot()
        {
            using (var ms = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(ms))
            {
                // The header is 13 bytes: a one-byte message type, a four-byte version and an
                // eight-byte tick. Each of the four sections then adds a four-byte count, so an
                // empty mirror serialises to 29 bytes.
                writer.Write((byte)MessageType.FullSnapshot);
                writer.Write(StateVersion);
                writer.Write(CurrentTick);

                // Each section's count is written before its records, so a reader knows how many
                // records to read; the section order must match DeserializeFullSnapshot.
                writer.Write(_partyStates.Count);
                foreach (var state in _partyStates.Values)
                {
                    // Each record is prefixed with a one-byte entity tag: 1 for parties, 2 for
                    // settlements, 3 for heroes and 6 for markets. DeserializeFullSnapshot rejects
                    // a record whose tag does not match its section.
                    writer.Write((byte)1);
                    state.SerializeFull(writer);
                }

                writer.Write(_settlementStates.Count);
                foreach (var state in _settlementStates.Values)
                {
                    writer.Write((byte)2);
                    state.SerializeFull(writer);
                }

                writer.Write(_heroStates.Count);
                foreach (var state in _heroStates.Values)
                {
                    writer.Write((byte)3);
                    state.SerializeFull(writer);
                }
                
                writer.Write(_marketStates.Count);
                foreach (var state in _marketStates.Values)
                {
                    writer.Write((byte)6);
                    state.SerializeFull(writer);
                }

                // ToArray is taken inside the using blocks. BinaryWriter writes straight to the
                // MemoryStream, so all bytes are present at this point.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Serialize delta update with only dirty entities.
        /// </summary>
        public byte[] SerializeDeltaUpdate()
        {
            using (var ms = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(ms))
            {
                // Same framing as the full snapshot but with type 0x11 and delta records, then a
                // count and the ids of parties removed since the last send. Dirty flags are not
                // cleared here; ClearAllDirtyFlags has to be called after sending, or the next
                // delta repeats these entities.
                writer.Write((byte)MessageType.DeltaUpdate);
                writer.Write(StateVersion);
                writer.Write(CurrentTick);

                // Each dirty set is materialised before its count is written, so the count and the
                // records written after it come from the same snapshot.
                var dirtyParties = GetDirtyPartyStates().ToList();
                writer.Write(dirtyParties.Count);
                foreach (var state in dirtyParties)
                {
                    writer.Write((byte)1);
                    state.SerializeDelta(writer);
                }

                var dirtySettlements = _settlementStates.Values.Where(s => s.HasChanges).ToList();
                writer.Write(dirtySettlements.Count);
                foreach (var state in dirtySettlements)
                {
                    writer.Write((byte)2);
                    state.SerializeDelta(writer);
                }

                var dirtyHeroes = _heroStates.Values.Where(h => h.HasChanges).ToList();
                writer.Write(dirtyHeroes.Count);
                foreach (var state in dirtyHeroes)
                {
                    writer.Write((byte)3);
                    state.SerializeDelta(writer);
                }
                
                var dirtyMarkets = _marketStates.Values.Where(m => m.HasChanges).ToList();
                writer.Write(dirtyMarkets.Count);
                foreach (var state in dirtyMarkets)
                {
                    writer.Write((byte)6);
                    state.SerializeDelta(writer);
                }

                // The removal section adds a four-byte count plus four bytes per id. With nothing
                // dirty and nothing removed, a delta is 33 bytes.
                writer.Write(_removedPartyIds.Count);
                foreach (var id in _removedPartyIds)
                    writer.Write(id);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Deserialize full snapshot (for testing/client-side).
        /// </summary>
        public void DeserializeFullSnapshot(byte[] data)
        {
            using (var ms = new System.IO.MemoryStream(data))
            using (var reader = new System.IO.BinaryReader(ms))
            {
                byte packetType = reader.ReadByte();
                // The type byte is checked before any state is touched, so a message of the wrong
                // type leaves the current mirror intact.
                if (packetType != (byte)MessageType.FullSnapshot)
                    throw new System.IO.InvalidDataException($"Invalid snapshot type: {packetType:X2} (expected 0x10)");

                StateVersion = reader.ReadUInt32();
                CurrentTick = reader.ReadInt64();

                // Clear existing state
                _partyStates.Clear();
                // All collections are emptied before any records are read. If the data is cut
                // short or carries a wrong tag, the read throws and leaves only the records loaded
                // so far.
                _settlementStates.Clear();
                _heroStates.Clear();
                _marketStates.Clear();

                // Sections are read in the order SerializeFullSnapshot writes them; if the same id
                // appears twice in a section, the later record replaces the earlier one.
                int partyCount = reader.ReadInt32();
                for (int i = 0; i < partyCount; i++)
                {
                    byte entityType = reader.ReadByte();
                    if (entityType != 1) throw new System.IO.InvalidDataException($"Expected Party entity, got {entityType}");
                    
                    var state = new PartyState();
                    state.DeserializeFull(reader);
                    _partyStates[state.Id] = state;
                }

                int settlementCount = reader.ReadInt32();
                for (int i = 0; i < settlementCount; i++)
                {
                    byte entityType = reader.ReadByte();
                    if (entityType != 2) throw new System.IO.InvalidDataException($"Expected Settlement entity, got {entityType}");
                    
                    var state = new SettlementState();
                    state.DeserializeFull(reader);
                    _settlementStates[state.Id] = state;
                }

                int heroCount = reader.ReadInt32();
                for (int i = 0; i < heroCount; i++)
                {
                    byte entityType = reader.ReadByte();
                    if (entityType != 3) throw new System.IO.InvalidDataException($"Expected Hero entity, got {entityType}");
                    
                    var state = new HeroState();
                    state.DeserializeFull(reader);
                    _heroStates[state.Id] = state;
                }
                
                int marketCount = reader.ReadInt32();
                for (int i = 0; i < marketCount; i++)
                {
                    byte entityType = reader.ReadByte();
                    if (entityType != 6) throw new System.IO.InvalidDataException($"Expected Market entity, got {entityType}");
                    
                    // Markets are built by a static factory rather than constructed and filled,
                    // and they are keyed by their SettlementId rather than an Id property.
                    var state = MarketState.DeserializeFull(reader);
                    _marketStates[state.SettlementId] = state;
                }

                Debug.Print($"[StateManager] Deserialized: {partyCount} parties, {settlementCount} settlements, " +
                            $"{heroCount} heroes, {marketCount} markets. State v{StateVersion}");
            }
        }
        #endregion

        #region Utility

        /// <summary>
        /// Clear all dirty flags (call after sending updates)
        /// </summary>
        public void ClearAllDirtyFlags()
        {
            // Clears the dirty flags on every entity in all four collections.
            foreach (var state in _partyStates.Values) state.ClearDirty();
            foreach (var state in _settlementStates.Values) state.ClearDirty();
            foreach (var state in _heroStates.Values) state.ClearDirty();
            foreach (var state in _marketStates.Values) state.ClearDirty();
            // Clearing the removal set here means each pruned party id is sent in exactly one
            // delta.
            _removedPartyIds.Clear();
        }

        /// <summary>
        /// Get status string for debugging
        /// </summary>
        public string GetStatusString()
        {
            var fullSize = EstimateFullSnapshotSize();
            var deltaSize = EstimateDeltaSize();
            
            // The full size is shown in kilobytes using integer division, so 1500 bytes shows as
            // ~1KB and anything under 1024 shows as ~0KB. The delta size is shown in bytes.
            return $"State v{StateVersion} @ tick {CurrentTick}\n" +
                   $"Parties: {PartyCount} ({DirtyPartyCount} dirty)\n" +
                   $"Settlements: {SettlementCount} ({DirtySettlementCount} dirty)\n" +
                   $"Heroes: {HeroCount} ({DirtyHeroCount} dirty)\n" +
                   $"Markets: {MarketCount} ({DirtyMarketCount} dirty)\n" +
                   $"Full: ~{fullSize / 1024}KB, Delta: ~{deltaSize}B";
        }

        /// <summary>
        /// Each entity type is counted at a fixed byte cost on top of a 20-byte header, and markets
        /// report their own size. For example, 100 parties, 50 settlements and 200 heroes give 20 +
        /// 6000 + 2500 + 8000 = 16520 bytes before markets.
        /// </summary>
        private int EstimateFullSnapshotSize()
        {
            // Rough estimate: 60 bytes/party, 50 bytes/settlement, 40 bytes/hero
            return 20 + (_partyStates.Count * 60) + (_settlementStates.Count * 50) + (_heroStates.Count * 40) + 
                   _marketStates.Sum(m => m.Value.EstimateFullSize());
        }

        private int EstimateDeltaSize()
        {
            // The delta estimate uses smaller per-entity costs and counts only dirty entities,
            // with markets again sized by their own estimate; removed party ids are not counted.
            return 20 + (DirtyPartyCount * 30) + (DirtySettlementCount * 20) + (DirtyHeroCount * 15) + 
                   _marketStates.Values.Where(m => m.HasChanges).Sum(m => m.EstimateDeltaSize());
        }

        /// <summary>
        /// Clear all state
        /// </summary>
        public void Clear()
        {
            // Resets the mirror and both counters to zero; the next UpdateFromGame then treats
            // every game object as new and starts the version again at 1.
            _partyStates.Clear();
            _settlementStates.Clear();
            _heroStates.Clear();
            _marketStates.Clear();
            CurrentTick = 0;
            StateVersion = 0;
        }
        #endregion
    }
}
