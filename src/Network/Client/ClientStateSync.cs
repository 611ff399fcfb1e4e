/*
 * Keeps a client-side mirror of parties, settlements, heroes and markets, keyed by numeric id and
 * built from binary server packets. ApplySnapshot must succeed first. It wipes the four
 * dictionaries, refills them and sets IsInitialized. After that, ApplyDelta patches entries in
 * place using per-entity change masks. Both paths read the same header (a type byte, an int
 * version, a long tick) and record the tick and version, which ApplyDelta uses to skip older
 * packets and to count tick gaps. The query members expose the same dictionaries and state objects
 * that the apply methods mutate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaleWorlds.Library;
using ClientMarketCategory = HeadlessCampaignServer.Sync.MarketCategoryData;

namespace HeadlessCampaignServer.Network.Client
{
    /// <summary>
    /// Client-side state synchronization with delta application.
    /// Receives SNAPSHOT and DELTA packets and maintains local world state.
    /// </summary>
    public class ClientStateSync
    {
        /// <summary>
        /// Points at the most recently constructed instance; each constructor call overwrites it.
        /// </summary>
        public static ClientStateSync Instance { get; private set; }

        // Local state mirrors
        private Dictionary<uint, ClientPartyState> _parties;
        private Dictionary<uint, ClientSettlementState> _settlements;
        private Dictionary<uint, ClientHeroState> _heroes;
        private Dictionary<uint, ClientMarketState> _markets;

        /// <summary>
        /// Tick and version from the header of the last applied snapshot or delta. ApplyDelta
        /// compares each incoming header against this pair to skip packets older than the current
        /// state.
        /// </summary>
        private long _lastAppliedTick;
        private int _lastAppliedVersion;
        /// <summary>
        /// Counts consecutive deltas whose tick jumped more than one past the last applied tick.
        /// Any snapshot resets it, and so does any delta at most one tick past the last applied
        /// one. Reaching MaxMissedDeltas makes ApplyDelta drop gapped deltas.
        /// </summary>
        private int _missedDeltas;
        private const int MaxMissedDeltas = 5;

        /// <summary>
        /// Holds the tick passed in by the caller, which is kept separately from the tick read out
        /// of the packet header.
        /// </summary>
        public long LastServerTick { get; private set; }
        public int SnapshotsApplied { get; private set; }
        public int DeltasApplied { get; private set; }
        public int DesyncCount { get; private set; }
        public bool IsInitialized { get; private set; }

        public ClientStateSync()
        {
            _parties = new Dictionary<uint, ClientPartyState>();
            _settlements = new Dictionary<uint, ClientSettlementState>();
            _heroes = new Dictionary<uint, ClientHeroState>();
            _markets = new Dictionary<uint, ClientMarketState>();
            Instance = this;
        }

        /// <summary>
        /// Apply a full snapshot from the server.
        /// </summary>
        public void ApplySnapshot(byte[] data, long serverTick)
        {
            // Null or zero-length data leaves the existing mirror, IsInitialized and all counters
            // untouched.
            if (data == null || data.Length == 0)
            {
                Debug.Print("[ClientStateSync] Empty snapshot received",
                    0, Debug.DebugColor.White);
                return;
            }

            // A read past the end of the buffer or an invalid market category count lands in the
            // catch below. The dictionaries are cleared before the entity sections are read, so a
            // failure there leaves them holding only what was read so far. IsInitialized and the
            // recorded tick keep their earlier values in that case.
            try
            {
                using (var ms = new MemoryStream(data))
                using (var reader = new BinaryReader(ms))
                {
                    // Header
                    byte msgType = reader.ReadByte();
                    int version = reader.ReadInt32();
                    long tickVal = reader.ReadInt64();

                    // Clear old state
                    _parties.Clear();
                    _settlements.Clear();
                    _heroes.Clear();
                    _markets.Clear();

                    // Parties
                    int partyCount = reader.ReadInt32();
                    // Each entry is a one-byte entity type followed by the full record. A repeated
                    // id replaces the record stored for it earlier in the same snapshot.
                    for (int i = 0; i < partyCount; i++)
                    {
                        byte entityType = reader.ReadByte();
                        var party = ReadPartyFull(reader);
                        _parties[party.Id] = party;
                    }

                    // Settlements
                    int settlementCount = reader.ReadInt32();
                    for (int i = 0; i < settlementCount; i++)
                    {
                        byte entityType = reader.ReadByte();
                        var settlement = ReadSettlementFull(reader);
                        _settlements[settlement.Id] = settlement;
                    }

                    // Heroes
                    int heroCount = reader.ReadInt32();
                    for (int i = 0; i < heroCount; i++)
                    {
                        byte entityType = reader.ReadByte();
                        var hero = ReadHeroFull(reader);
                        _heroes[hero.Id] = hero;
                    }

                    // Markets
                    if (ms.Position < ms.Length)
                    {
                        // The market section is optional. A packet that ends right after the
                        // heroes yields a snapshot with no markets, because the dictionary was
                        // cleared above. Markets are keyed by settlement id, not by an id of their
                        // own.
                        int marketCount = reader.ReadInt32();
                        for (int i = 0; i < marketCount; i++)
                        {
                            byte entityType = reader.ReadByte();
                            var market = ReadMarketFull(reader);
                            _markets[market.SettlementId] = market;
                        }
                    }

                    // Bookkeeping runs only after every section parsed, so a snapshot that throws
                    // neither marks the client initialized nor moves the recorded tick. Resetting
                    // the miss counter ends any run of gapped deltas.
                    LastServerTick = serverTick;
                    _lastAppliedTick = tickVal;
                    _lastAppliedVersion = version;
                    _missedDeltas = 0;
                    SnapshotsApplied++;
                    IsInitialized = true;

                    Debug.Print($"[ClientStateSync] Snapshot applied: v{version} tick {tickVal}, " +
                        $"{partyCount} parties, {settlementCount} settlements, " +
                        $"{heroCount} heroes, {_markets.Count} markets",
                        0, Debug.DebugColor.White);
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[ClientStateSync] Snapshot error: {ex.Message}",
                    0, Debug.DebugColor.White);
                Debug.Print($"[ClientStateSync] Stack: {ex.StackTrace}",
                    0, Debug.DebugColor.White);
            }
        }

        /// <summary>
        /// Apply a delta update from the server.
        /// </summary>
        public void ApplyDelta(byte[] data, long serverTick)
        {
            // Deltas that arrive before the first successful snapshot, or after Clear, are
            // returned from without reading any data. Nothing in this method sends a request to
            // the server.
            if (!IsInitialized)
            {
                Debug.Print("[ClientStateSync] Not initialized, requesting resync",
                    0, Debug.DebugColor.White);
                return;
            }

            if (data == null || data.Length == 0) return;

            // Entities are patched as they are read. An exception partway through therefore leaves
            // earlier entities updated while the recorded tick, version and DeltasApplied stay
            // unchanged.
            try
            {
                using (var ms = new MemoryStream(data))
                using (var reader = new BinaryReader(ms))
                {
                    byte msgType = reader.ReadByte();
                    int version = reader.ReadInt32();
                    long tickVal = reader.ReadInt64();

                    // A duplicated or reordered delta older than the applied state is skipped. Ticks
                    // are whole campaign hours, so within one tick the state version orders deltas.
                    if (tickVal < _lastAppliedTick || (tickVal == _lastAppliedTick && version < _lastAppliedVersion))
                        return;

                    // Check for missed deltas
                    if (tickVal > _lastAppliedTick + 1)
                    {
                        // Example: with a last applied tick of 10, an incoming tick of 12 counts
                        // one miss but is still applied below. The delta is dropped and
                        // DesyncCount raised only once the count reaches five. Because the
                        // recorded tick then stays put, every later gapped delta counts again and
                        // raises DesyncCount again until a snapshot or an adjacent-tick delta
                        // resets the counter.
                        _missedDeltas++;
                        if (_missedDeltas >= MaxMissedDeltas)
                        {
                            DesyncCount++;
                            Debug.Print("[ClientStateSync] Too many missed deltas, need resync",
                                0, Debug.DebugColor.White);
                            return;
                        }
                    }
                    else
                    {
                        // A delta at the same tick or exactly one tick later ends any run of
                        // misses.
                        _missedDeltas = 0;
                    }

                    // Apply party deltas
                    int partyCount = reader.ReadInt32();
                    // Each entry is a type byte, then an id, a version and a change mask. An
                    // unknown id creates a fresh entry that holds only the fields named in the
                    // mask, with defaults everywhere else.
                    for (int i = 0; i < partyCount; i++)
                    {
                        byte entityType = reader.ReadByte();
                        ApplyPartyDelta(reader);
                    }

                    // Apply settlement deltas
                    int settlementCount = reader.ReadInt32();
                    for (int i = 0; i < settlementCount; i++)
                    {
                        byte entityType = reader.ReadByte();
                        ApplySettlementDelta(reader);
                    }

                    // Apply hero deltas
                    int heroCount = reader.ReadInt32();
                    for (int i = 0; i < heroCount; i++)
                    {
                        byte entityType = reader.ReadByte();
                        ApplyHeroDelta(reader);
                    }

                    // Apply market deltas
                    if (ms.Position < ms.Length)
                    {
                        // As in snapshots, the market section is present only if bytes remain
                        // after the heroes.
                        int marketCount = reader.ReadInt32();
                        for (int i = 0; i < marketCount; i++)
                        {
                            byte entityType = reader.ReadByte();
                            ApplyMarketDelta(reader);
                        }
                    }

                    // Drop parties the server removed
                    if (ms.Position < ms.Length)
                    {
                        // Removals come last and can only be present after a market section, since
                        // both checks test whether bytes remain. Removing an id that is not
                        // mirrored does nothing. Only parties are removed here; delta packets
                        // never drop settlements, heroes or markets.
                        int removedCount = reader.ReadInt32();
                        for (int i = 0; i < removedCount; i++)
                            _parties.Remove(reader.ReadUInt32());
                    }

                    // These are set only after the whole packet parsed. The header tick and
                    // version become the baseline for the staleness check on the next delta.
                    LastServerTick = serverTick;
                    _lastAppliedTick = tickVal;
                    _lastAppliedVersion = version;
                    DeltasApplied++;
                }
            }
            catch (Exception ex)
            {
                Debug.Print($"[ClientStateSync] Delta error: {ex.Message}",
                    0, Debug.DebugColor.White);
            }
        }

        // ============= Read Helpers =============

        private ClientPartyState ReadPartyFull(BinaryReader reader)
        {
            // Reads a full party record in fixed wire order: id, version, six floats, two ints,
            // the active flag, target coordinates, a behavior byte and three ids. This order
            // differs from the delta layout, where one bit groups the target coordinates with both
            // target ids.
            var party = new ClientPartyState();
            party.Id = reader.ReadUInt32();
            party.Version = reader.ReadUInt32();
            party.PosX = reader.ReadSingle();
            party.PosY = reader.ReadSingle();
            party.Bearing = reader.ReadSingle();
            party.Morale = reader.ReadSingle();
            party.Food = reader.ReadSingle();
            party.Speed = reader.ReadSingle();
            party.TroopCount = reader.ReadInt32();
            party.PrisonerCount = reader.ReadInt32();
            party.IsActive = reader.ReadBoolean();
            party.TargetX = reader.ReadSingle();
            party.TargetY = reader.ReadSingle();
            party.Behavior = reader.ReadByte();
            party.TargetPartyId = reader.ReadUInt32();
            party.TargetSettlementId = reader.ReadUInt32();
            party.ArmyId = reader.ReadUInt32();
            return party;
        }

        private ClientSettlementState ReadSettlementFull(BinaryReader reader)
        {
            // Settlement kind arrives as bit flags, so a byte of 0x05 marks both town and village.
            // Deltas carry no kind bits, so a settlement first created by a delta reports all
            // three as false until a snapshot arrives.
            var s = new ClientSettlementState();
            s.Id = reader.ReadUInt32();
            s.Version = reader.ReadUInt32();
            byte typeFlags = reader.ReadByte();
            s.IsTown = (typeFlags & 0x01) != 0;
            s.IsCastle = (typeFlags & 0x02) != 0;
            s.IsVillage = (typeFlags & 0x04) != 0;
            s.Militia = reader.ReadSingle();
            s.HitPoints = reader.ReadSingle();
            s.WallHp1 = reader.ReadSingle();
            s.WallHp2 = reader.ReadSingle();
            s.WallHp3 = reader.ReadSingle();
            s.IsUnderSiege = reader.ReadBoolean();
            s.OwnerClanId = reader.ReadUInt32();
            s.OwnerKingdomId = reader.ReadUInt32();
            s.Prosperity = reader.ReadSingle();
            s.FoodStocks = reader.ReadSingle();
            s.Loyalty = reader.ReadSingle();
            s.Security = reader.ReadSingle();
            s.GarrisonCount = reader.ReadInt32();
            return s;
        }

        private ClientHeroState ReadHeroFull(BinaryReader reader)
        {
            // Every hero field is present here, read unconditionally in this fixed order, whereas
            // the delta groups some of them under shared mask bits.
            var h = new ClientHeroState();
            h.Id = reader.ReadUInt32();
            h.Version = reader.ReadUInt32();
            h.HitPoints = reader.ReadInt32();
            h.MaxHitPoints = reader.ReadInt32();
            h.Gold = reader.ReadInt32();
            h.Level = reader.ReadInt32();
            h.IsWounded = reader.ReadBoolean();
            h.HeroStateValue = reader.ReadByte();
            h.IsDead = reader.ReadBoolean();
            h.PartyId = reader.ReadUInt32();
            h.SettlementId = reader.ReadUInt32();
            h.PrisonerOfPartyId = reader.ReadUInt32();
            h.ClanId = reader.ReadUInt32();
            h.KingdomId = reader.ReadUInt32();
            return h;
        }

        private ClientMarketState ReadMarketFull(BinaryReader reader)
        {
            // A full market record replaces the category list wholesale. The list capacity comes
            // from the validated count, so an oversized count fails before any allocation.
            var m = new ClientMarketState();
            m.SettlementId = reader.ReadUInt32();
            m.Version = reader.ReadUInt32();
            m.TownGold = reader.ReadInt32();
            int catCount = ReadMarketCategoryCount(reader);
            m.Categories = new List<ClientMarketCategory>(catCount);
            for (int c = 0; c < catCount; c++)
            {
                var cat = new ClientMarketCategory();
                cat.CategoryId = reader.ReadUInt32();
                cat.Supply = reader.ReadSingle();
                cat.Demand = reader.ReadSingle();
                cat.InStore = reader.ReadInt32();
                cat.InStoreValue = reader.ReadInt32();
                cat.BuyPrice = reader.ReadInt32();
                cat.SellPrice = reader.ReadInt32();
                m.Categories.Add(cat);
            }
            return m;
        }

        // Each category entry is seven 4-byte fields on the wire.
        private const int MarketCategoryWireSize = 28;

        /// <summary>
        /// Bounds the count by the bytes left after reading it. With 100 bytes remaining, at most
        /// 100 / 28 = 3 categories fit, so a count of 4 or any negative count throws
        /// InvalidDataException. The calling Apply method catches and logs that exception.
        /// </summary>
        private static int ReadMarketCategoryCount(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (count < 0 || count > remaining / MarketCategoryWireSize)
                throw new InvalidDataException($"Invalid market category count {count}");
            return count;
        }

        // ============= Delta Apply Helpers =============

        private void ApplyPartyDelta(BinaryReader reader)
        {
            // Layout: id, version, a 16-bit change mask, then only the fields whose bits are set.
            // Fields are read in the order of the checks below, not in bit order (0x0200 is read
            // before 0x0080). Reordering these lines would misread every byte that follows.
            uint id = reader.ReadUInt32();
            uint version = reader.ReadUInt32();
            ushort changedMask = reader.ReadUInt16();

            ClientPartyState party;
            if (!_parties.TryGetValue(id, out party))
            {
                party = new ClientPartyState { Id = id };
                _parties[id] = party;
            }

            // The version is overwritten even when the mask is zero and no field follows.
            party.Version = version;

            if ((changedMask & 0x0001) != 0) { party.PosX = reader.ReadSingle(); party.PosY = reader.ReadSingle(); }
            if ((changedMask & 0x0002) != 0) { party.Bearing = reader.ReadSingle(); }
            if ((changedMask & 0x0004) != 0) { party.Morale = reader.ReadSingle(); }
            if ((changedMask & 0x0008) != 0) { party.Food = reader.ReadSingle(); }
            if ((changedMask & 0x0010) != 0) { party.Speed = reader.ReadSingle(); }
            if ((changedMask & 0x0020) != 0) { party.TroopCount = reader.ReadInt32(); }
            if ((changedMask & 0x0040) != 0) { party.PrisonerCount = reader.ReadInt32(); }
            if ((changedMask & 0x0200) != 0) { party.IsActive = reader.ReadBoolean(); }
            // This single bit carries four values, 16 bytes in all: the target coordinates plus
            // both target ids.
            if ((changedMask & 0x0080) != 0)
            {
                party.TargetX = reader.ReadSingle();
                party.TargetY = reader.ReadSingle();
                party.TargetPartyId = reader.ReadUInt32();
                party.TargetSettlementId = reader.ReadUInt32();
            }
            if ((changedMask & 0x0100) != 0) { party.Behavior = reader.ReadByte(); }
            if ((changedMask & 0x0400) != 0) { party.ArmyId = reader.ReadUInt32(); }
        }

        private void ApplySettlementDelta(BinaryReader reader)
        {
            // Uses the same layout as the party delta but with its own bit assignments. Bit 0x0004
            // carries all three wall values and bit 0x0010 carries both owner ids.
            uint id = reader.ReadUInt32();
            uint version = reader.ReadUInt32();
            ushort changedMask = reader.ReadUInt16();

            ClientSettlementState s;
            if (!_settlements.TryGetValue(id, out s))
            {
                s = new ClientSettlementState { Id = id };
                _settlements[id] = s;
            }

            s.Version = version;

            if ((changedMask & 0x0001) != 0) { s.Militia = reader.ReadSingle(); }
            if ((changedMask & 0x0002) != 0) { s.HitPoints = reader.ReadSingle(); }
            if ((changedMask & 0x0004) != 0) { s.WallHp1 = reader.ReadSingle(); s.WallHp2 = reader.ReadSingle(); s.WallHp3 = reader.ReadSingle(); }
            if ((changedMask & 0x0008) != 0) { s.IsUnderSiege = reader.ReadBoolean(); }
            if ((changedMask & 0x0010) != 0) { s.OwnerClanId = reader.ReadUInt32(); s.OwnerKingdomId = reader.ReadUInt32(); }
            if ((changedMask & 0x0020) != 0) { s.Prosperity = reader.ReadSingle(); }
            if ((changedMask & 0x0040) != 0) { s.FoodStocks = reader.ReadSingle(); }
            if ((changedMask & 0x0080) != 0) { s.Loyalty = reader.ReadSingle(); }
            if ((changedMask & 0x0100) != 0) { s.Security = reader.ReadSingle(); }
            if ((changedMask & 0x0200) != 0) { s.GarrisonCount = reader.ReadInt32(); }
        }

        private void ApplyHeroDelta(BinaryReader reader)
        {
            uint id = reader.ReadUInt32();
            uint version = reader.ReadUInt32();
            // Heroes use a one-byte mask, and several bits carry grouped fields. For example, 0x08
            // brings the party, settlement and captor ids as three consecutive uints.
            byte changedMask = reader.ReadByte();

            ClientHeroState h;
            if (!_heroes.TryGetValue(id, out h))
            {
                h = new ClientHeroState { Id = id };
                _heroes[id] = h;
            }

            h.Version = version;

            if ((changedMask & 0x01) != 0) { h.HitPoints = reader.ReadInt32(); h.MaxHitPoints = reader.ReadInt32(); }
            if ((changedMask & 0x02) != 0) { h.Gold = reader.ReadInt32(); }
            if ((changedMask & 0x04) != 0) { h.HeroStateValue = reader.ReadByte(); h.IsDead = reader.ReadBoolean(); }
            if ((changedMask & 0x08) != 0) { h.PartyId = reader.ReadUInt32(); h.SettlementId = reader.ReadUInt32(); h.PrisonerOfPartyId = reader.ReadUInt32(); }
            if ((changedMask & 0x10) != 0) { h.ClanId = reader.ReadUInt32(); h.KingdomId = reader.ReadUInt32(); }
            if ((changedMask & 0x20) != 0) { h.Level = reader.ReadInt32(); }
            if ((changedMask & 0x40) != 0) { h.IsWounded = reader.ReadBoolean(); }
        }

        private void ApplyMarketDelta(BinaryReader reader)
        {
            uint settId = reader.ReadUInt32();
            uint version = reader.ReadUInt32();
            // Only bit 0x01 (town gold) is tested here. The category count and entries follow on
            // every market delta, whatever the mask holds.
            byte changedMask = reader.ReadByte();

            ClientMarketState m;
            if (!_markets.TryGetValue(settId, out m))
            {
                m = new ClientMarketState { SettlementId = settId };
                _markets[settId] = m;
            }

            m.Version = version;

            if ((changedMask & 0x01) != 0) { m.TownGold = reader.ReadInt32(); }

            // Categories are merged by CategoryId. A matching entry is replaced whole, a new one
            // is appended, and categories missing from the delta are kept. A market created here
            // with a zero count keeps Categories null.
            int catCount = ReadMarketCategoryCount(reader);
            for (int c = 0; c < catCount; c++)
            {
                var cat = new ClientMarketCategory();
                cat.CategoryId = reader.ReadUInt32();
                cat.Supply = reader.ReadSingle();
                cat.Demand = reader.ReadSingle();
                cat.InStore = reader.ReadInt32();
                cat.InStoreValue = reader.ReadInt32();
                cat.BuyPrice = reader.ReadInt32();
                cat.SellPrice = reader.ReadInt32();

                // Update or add category
                if (m.Categories == null)
                    m.Categories = new List<ClientMarketCategory>();

                // FindIndex scans the list linearly, so each incoming category costs one pass over
                // the existing ones.
                int idx = m.Categories.FindIndex(existing => existing.CategoryId == cat.CategoryId);
                if (idx >= 0)
                    m.Categories[idx] = cat;
                else
                    m.Categories.Add(cat);
            }
        }

        // ============= Query API (for mod consumption) =============

        public ClientPartyState GetParty(uint id)
        {
            // Returns null when the id is not mirrored. The returned object is the live instance,
            // so later deltas change it and writes to it alter the mirror.
            ClientPartyState party;
            _parties.TryGetValue(id, out party);
            return party;
        }

        public ClientSettlementState GetSettlement(uint id)
        {
            ClientSettlementState s;
            _settlements.TryGetValue(id, out s);
            return s;
        }

        public int PartyCount { get { return _parties.Count; } }
        public int SettlementCount { get { return _settlements.Count; } }
        public int HeroCount { get { return _heroes.Count; } }
        public int MarketCount { get { return _markets.Count; } }

        /// <summary>
        /// These are live views over the dictionaries' values, not copies. Enumerating one while a
        /// snapshot or delta modifies the same dictionary throws InvalidOperationException.
        /// </summary>
        public IEnumerable<ClientPartyState> AllParties { get { return _parties.Values; } }
        public IEnumerable<ClientSettlementState> AllSettlements { get { return _settlements.Values; } }
        public IEnumerable<ClientHeroState> AllHeroes { get { return _heroes.Values; } }
        public IEnumerable<ClientMarketState> AllMarkets { get { return _markets.Values; } }

        public string GetStats()
        {
            // The tick shown is the caller-supplied LastServerTick, not the tick read from packet
            // headers.
            return $"Tick: {LastServerTick}, Parties: {PartyCount}, " +
                   $"Settlements: {SettlementCount}, Heroes: {HeroCount}, " +
                   $"Markets: {MarketCount}, Snapshots: {SnapshotsApplied}, " +
                   $"Deltas: {DeltasApplied}";
        }

        public void Clear()
        {
            // Empties the mirror and clears IsInitialized, so deltas are ignored until the next
            // snapshot. The recorded tick, version, miss counter and statistics keep their values.
            _parties.Clear();
            _settlements.Clear();
            _heroes.Clear();
            _markets.Clear();
            IsInitialized = false;
        }
    }

    /// <summary>
    /// Mutable mirror of one party. All fields are public so the read and delta helpers can write
    /// them directly.
    /// </summary>
    public class ClientPartyState
    {
        public uint Id;
        public uint Version;
        public float PosX, PosY, Bearing;
        public float Speed, Morale, Food;
        public int TroopCount, PrisonerCount;
        public bool IsActive;
        public float TargetX, TargetY;
        public byte Behavior;
        public uint TargetPartyId, TargetSettlementId, ArmyId;
    }

    /// <summary>
    /// Mutable mirror of one settlement. The kind flags are set only from snapshot records.
    /// </summary>
    public class ClientSettlementState
    {
        public uint Id;
        public uint Version;
        public bool IsTown, IsCastle, IsVillage;
        public float Militia, HitPoints;
        public float WallHp1, WallHp2, WallHp3;
        public bool IsUnderSiege;
        public uint OwnerClanId, OwnerKingdomId;
        public float Prosperity, FoodStocks, Loyalty, Security;
        public int GarrisonCount;
    }

    /// <summary>
    /// Mutable mirror of one hero, filled from full records or patched field by field from deltas.
    /// </summary>
    public class ClientHeroState
    {
        public uint Id;
        public uint Version;
        public int HitPoints, MaxHitPoints;
        public int Gold;
        public int Level;
        public bool IsWounded;
        public byte HeroStateValue;
        public bool IsDead;
        public uint PartyId, SettlementId, PrisonerOfPartyId;
        public uint ClanId, KingdomId;
    }

    /// <summary>
    /// Mutable mirror of one town market keyed by its settlement. Categories stays null until a
    /// snapshot record or a delta with at least one category fills it.
    /// </summary>
    public class ClientMarketState
    {
        public uint SettlementId;
        public uint Version;    // Server-side version
        public int TownGold;
        public List<ClientMarketCategory> Categories;
    }
}
