/*
 * Holds one town's market figures for each goods category plus the town's gold, and sends them as
 * a full snapshot or as a delta of what changed. SetCategoryData and SetTownGold store new values
 * and mark them dirty only when they differ from the stored ones. SerializeDelta writes just the
 * marked items, and ClearDirty resets the marks once a delta has been sent. On the receiving side,
 * DeserializeFull builds a fresh state and ApplyDelta overlays later deltas onto it without
 * marking anything dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaleWorlds.CampaignSystem.Settlements;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Estado de arbitragem de mercado por cidade (categoria-level).
    /// Compacto: 28 bytes por categoria.
    /// </summary>
    public struct MarketCategoryData
    {
        public uint CategoryId;
        public float Supply;
        public float Demand;
        public int InStore;
        public int InStoreValue;
        public int BuyPrice;
        public int SellPrice;

        /// <summary>
        /// This is seven 4-byte fields, written and read in the same order by Serialize and
        /// Deserialize.
        /// </summary>
        public static int SerializedSize => 4 + 4 + 4 + 4 + 4 + 4 + 4; // 28 bytes

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(CategoryId);
            writer.Write(Supply);
            writer.Write(Demand);
            writer.Write(InStore);
            writer.Write(InStoreValue);
            writer.Write(BuyPrice);
            writer.Write(SellPrice);
        }

        public static MarketCategoryData Deserialize(BinaryReader reader)
        {
            return new MarketCategoryData
            {
                CategoryId = reader.ReadUInt32(),
                Supply = reader.ReadSingle(),
                Demand = reader.ReadSingle(),
                InStore = reader.ReadInt32(),
                InStoreValue = reader.ReadInt32(),
                BuyPrice = reader.ReadInt32(),
                SellPrice = reader.ReadInt32(),
            };
        }

        /// <summary>
        /// Supply and Demand allow a 0.1 tolerance: 10.0 against 10.05 is unchanged, while 10.0
        /// against 10.2 is changed. CategoryId and InStoreValue are not compared, so an update that
        /// differs only in InStoreValue counts as unchanged.
        /// </summary>
        public bool HasChanged(MarketCategoryData other)
        {
            return Math.Abs(Supply - other.Supply) > 0.1f
                || Math.Abs(Demand - other.Demand) > 0.1f
                || InStore != other.InStore
                || BuyPrice != other.BuyPrice
                || SellPrice != other.SellPrice;
        }

        public override string ToString()
            => $"[{CategoryId:X8}] In:{InStore} Buy:{BuyPrice} Sell:{SellPrice} S:{Supply:F1} D:{Demand:F1}";
    }

    /// <summary>
    /// Estado completo de arbitragem para uma cidade.
    /// </summary>
    public class MarketState
    {
        public uint SettlementId { get; set; }
        public int TownGold { get; set; }
        public uint Version { get; set; }
        public long LastUpdateTick { get; set; }

        /// <summary>
        /// Entries are keyed by the categoryId argument of SetCategoryData, while DeserializeFull
        /// and ApplyDelta key entries by the CategoryId inside each record.
        /// </summary>
        private readonly Dictionary<uint, MarketCategoryData> _categories = new Dictionary<uint, MarketCategoryData>();
        /// <summary>
        /// These are the ids changed since the last ClearDirty. Every id here also has an entry in
        /// _categories, because SetCategoryData fills both together.
        /// </summary>
        private readonly HashSet<uint> _dirtyCategories = new HashSet<uint>();
        private bool _goldChanged;

        public int CategoryCount => _categories.Count;
        public bool HasChanges => _dirtyCategories.Count > 0 || _goldChanged;

        public void SetCategoryData(uint categoryId, MarketCategoryData data)
        {
            // When the new data is not different enough, it is dropped and the old entry kept.
            // Later comparisons are therefore against the last stored value, so small steps add up
            // until one crosses the tolerance.
            if (_categories.TryGetValue(categoryId, out var old))
            {
                if (old.HasChanged(data))
                {
                    _categories[categoryId] = data;
                    _dirtyCategories.Add(categoryId);
                }
            }
            else
            {
                // A category seen for the first time is always stored and marked dirty.
                _categories[categoryId] = data;
                _dirtyCategories.Add(categoryId);
            }
        }

        /// <summary>
        /// Returns null for an unknown category rather than a zeroed struct.
        /// </summary>
        public MarketCategoryData? GetCategoryData(uint categoryId)
        {
            return _categories.TryGetValue(categoryId, out var data) ? data : (MarketCategoryData?)null;
        }

        public IEnumerable<MarketCategoryData> GetAllCategories() => _categories.Values;

        /// <summary>
        /// The public TownGold setter bypasses this check, so only SetTownGold raises _goldChanged.
        /// </summary>
        public void SetTownGold(int gold)
        {
            if (TownGold != gold)
            {
                TownGold = gold;
                _goldChanged = true;
            }
        }

        /// <summary>
        /// Neither serialize method calls this; the caller clears the marks after a delta has been
        /// sent.
        /// </summary>
        public void ClearDirty()
        {
            _dirtyCategories.Clear();
            _goldChanged = false;
        }

        /// <summary>
        /// Serializa estado completo.
        /// Formato: [SettlementId:4][Version:4][TownGold:4][Count:4][Categories...]
        /// </summary>
        public void SerializeFull(BinaryWriter writer)
        {
            writer.Write(SettlementId);
            writer.Write(Version);
            writer.Write(TownGold);
            // The count is written before the records so that DeserializeFull knows how many
            // 28-byte records follow.
            writer.Write(_categories.Count);
            foreach (var cat in _categories.Values)
                cat.Serialize(writer);
        }

        /// <summary>
        /// Serializa delta (apenas categorias alteradas + gold se mudou).
        /// Formato: [SettlementId:4][Version:4][Flags:1][TownGold?:4][Count:4][Categories...]
        /// Flags: bit0 = goldChanged
        /// </summary>
        public void SerializeDelta(BinaryWriter writer)
        {
            writer.Write(SettlementId);
            writer.Write(Version);

            byte flags = 0;
            if (_goldChanged) flags |= 0x01;
            writer.Write(flags);

            if (_goldChanged)
                writer.Write(TownGold);

            // HashSet enumeration order is unspecified. The receiver places each record by its
            // CategoryId, so the order does not matter.
            writer.Write(_dirtyCategories.Count);
            foreach (uint catId in _dirtyCategories)
            {
                if (_categories.TryGetValue(catId, out var cat))
                    cat.Serialize(writer);
            }
        }

        public static MarketState DeserializeFull(BinaryReader reader)
        {
            var state = new MarketState();
            state.SettlementId = reader.ReadUInt32();
            state.Version = reader.ReadUInt32();
            state.TownGold = reader.ReadInt32();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var cat = MarketCategoryData.Deserialize(reader);
                state._categories[cat.CategoryId] = cat;
            }
            return state;
        }

        public void ApplyDelta(BinaryReader reader)
        {
            // The settlement id is read only to move past it; this state's SettlementId is left
            // unchanged.
            uint settlementId = reader.ReadUInt32();
            uint version = reader.ReadUInt32();
            byte flags = reader.ReadByte();

            Version = version;

            if ((flags & 0x01) != 0)
                TownGold = reader.ReadInt32();

            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var cat = MarketCategoryData.Deserialize(reader);
                // An existing category is replaced and a new one is added. Categories absent from
                // the delta are untouched, and none are removed.
                _categories[cat.CategoryId] = cat;
            }
        }

        public int EstimateFullSize()
        {
            // The 16 bytes are settlement id, version, gold and count. For example, 10 categories
            // give 16 + 10 × 28 = 296.
            return 16 + _categories.Count * MarketCategoryData.SerializedSize;
        }

        public int EstimateDeltaSize()
        {
            // Example: with gold changed and 2 dirty categories, the size is 13 + 4 + 2 × 28 = 73.
            int size = 4 + 4 + 1 + 4; // headers + flags + count
            if (_goldChanged) size += 4;
            size += _dirtyCategories.Count * MarketCategoryData.SerializedSize;
            return size;
        }

        public override string ToString()
            => $"Market[{SettlementId:X8}] Gold:{TownGold} Categories:{CategoryCount} v{Version}";
    }
}
