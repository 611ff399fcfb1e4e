/*
 * Holds one settlement's synced values with change tracking: each setter stores a value only when
 * it differs beyond a tolerance, then sets a dirty bit. UpdateFrom reads a live Settlement through
 * those setters. SerializeFull writes every field, and SerializeDelta writes the dirty flags
 * followed by only the flagged fields in bit order. The two Deserialize methods read those layouts
 * back directly into the fields, bypassing the setters, and then clear the dirty bits. Writer and
 * reader must keep the same field order and types.
 */
using System;
using System.IO;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Settlement state for multiplayer sync.
    /// Tracks towns, castles, and their fortification/economy state.
    /// </summary>
    public class SettlementState : EntityState
    {
        // Militia count
        private float _militia;
        /// <summary>
        /// Changes of 0.5 or less are ignored. Going from 100 to 100.4 keeps 100 and sets no bit,
        /// while 100.6 is stored and marks bit 0.
        /// </summary>
        public float Militia { get { return _militia; } set { if (Math.Abs(_militia - value) > 0.5f) { _militia = value; SetDirty(BIT_MILITIA); } } }
        
        // Settlement type flags
        public bool IsTown { get; set; }
        /// <summary>
        /// The type flags have no dirty bit, so they travel only in the flags byte of
        /// SerializeFull.
        /// </summary>
        public bool IsCastle { get; set; }
        public bool IsVillage { get; set; }
        
        // Hit points (for walls, siege damage)
        private float _hitPoints;
        public float HitPoints { get { return _hitPoints; } set { if (Math.Abs(_hitPoints - value) > 0.01f) { _hitPoints = value; SetDirty(BIT_HITPOINTS); } } }
        
        // Walls hit points (3 wall sections)
        private float _wallHp1, _wallHp2, _wallHp3;
        /// <summary>
        /// A move of more than 0.01 in any one section replaces all three and marks a single shared
        /// bit, so a delta always carries all three values.
        /// </summary>
        public void SetWallHitPoints(float hp1, float hp2, float hp3) { if (Math.Abs(_wallHp1 - hp1) > 0.01f || Math.Abs(_wallHp2 - hp2) > 0.01f || Math.Abs(_wallHp3 - hp3) > 0.01f) { _wallHp1 = hp1; _wallHp2 = hp2; _wallHp3 = hp3; SetDirty(BIT_WALL); } }
        
        // Siege state
        private bool _isUnderSiege;
        public bool IsUnderSiege { get { return _isUnderSiege; } set { if (_isUnderSiege != value) { _isUnderSiege = value; SetDirty(BIT_SIEGE); } } }
        
        // Owner (kingdom/faction)
        private uint _ownerClanId;
        private uint _ownerKingdomId;
        /// <summary>
        /// Clan and kingdom share BIT_OWNER, so a change to either one sends both ids in a delta.
        /// </summary>
        public uint OwnerClanId { get { return _ownerClanId; } set { if (_ownerClanId != value) { _ownerClanId = value; SetDirty(BIT_OWNER); } } }
        public uint OwnerKingdomId { get { return _ownerKingdomId; } set { if (_ownerKingdomId != value) { _ownerKingdomId = value; SetDirty(BIT_OWNER); } } }
        
        // Town-specific: prosperity
        private float _prosperity;
        /// <summary>
        /// Prosperity and food stocks ignore changes of 1 or less.
        /// </summary>
        public float Prosperity { get { return _prosperity; } set { if (Math.Abs(_prosperity - value) > 1f) { _prosperity = value; SetDirty(BIT_PROSPERITY); } } }
        
        // Town-specific: food stocks (for siege tracking)
        private float _foodStocks;
        public float FoodStocks { get { return _foodStocks; } set { if (Math.Abs(_foodStocks - value) > 1f) { _foodStocks = value; SetDirty(BIT_FOOD); } } }
        
        // Town-specific: loyalty/security (for AI decisions)
        private float _loyalty;
        private float _security;
        /// <summary>
        /// Loyalty and security use the same 0.5 tolerance as militia.
        /// </summary>
        public float Loyalty { get { return _loyalty; } set { if (Math.Abs(_loyalty - value) > 0.5f) { _loyalty = value; SetDirty(BIT_LOYALTY); } } }
        public float Security { get { return _security; } set { if (Math.Abs(_security - value) > 0.5f) { _security = value; SetDirty(BIT_SECURITY); } } }
        
        // Garrison total troops count
        private int _garrisonCount;
        /// <summary>
        /// Compared exactly, so any change in troop count marks the bit.
        /// </summary>
        public int GarrisonCount { get { return _garrisonCount; } set { if (_garrisonCount != value) { _garrisonCount = value; SetDirty(BIT_GARRISON); } } }
        
        // Bit positions
        private const int BIT_MILITIA = 0;
        private const int BIT_HITPOINTS = 1;
        private const int BIT_WALL = 2;
        private const int BIT_SIEGE = 3;
        private const int BIT_OWNER = 4;
        private const int BIT_PROSPERITY = 5;
        private const int BIT_FOOD = 6;
        private const int BIT_LOYALTY = 7;
        private const int BIT_SECURITY = 8;
        private const int BIT_GARRISON = 9;

        public override int EstimatedSize { get { return 50; } }
        
        /// <summary>
        /// A null settlement leaves the state untouched. Owner ids fall back to 0 when there is no
        /// owner clan or kingdom. Wall values are taken only when at least three section ratios
        /// exist. Settlements without a Town keep their previous town values, and a missing
        /// garrison party or roster gives a garrison of 0.
        /// </summary>
        public void UpdateFrom(TaleWorlds.CampaignSystem.Settlements.Settlement settlement)
        {
            if (settlement == null) return;
            IsTown = settlement.IsTown;
            IsCastle = settlement.IsCastle;
            IsVillage = settlement.IsVillage;
            Militia = settlement.Militia;
            HitPoints = settlement.SettlementHitPoints;
            IsUnderSiege = settlement.IsUnderSiege;
            OwnerClanId = settlement.OwnerClan != null ? settlement.OwnerClan.Id.InternalValue : 0;
            OwnerKingdomId = settlement.OwnerClan?.Kingdom != null ? settlement.OwnerClan.Kingdom.Id.InternalValue : 0;
            var ratios = settlement.SettlementWallSectionHitPointsRatioList;
            if (ratios != null && ratios.Count >= 3) SetWallHitPoints(ratios[0], ratios[1], ratios[2]);
            // Town/Fief-specific fields
            if (settlement.Town != null)
            {
                Prosperity = settlement.Town.Prosperity;
                FoodStocks = settlement.Town.FoodStocks;
                Loyalty = settlement.Town.Loyalty;
                Security = settlement.Town.Security;
                GarrisonCount = settlement.Town.GarrisonParty?.MemberRoster?.TotalManCount ?? 0;
            }
        }
        
        /// <summary>
        /// Writes the id and version, then a flags byte (1 town, 2 castle, 4 village), then every
        /// field in fixed order. The dirty bits are left as they are.
        /// </summary>
        public override void SerializeFull(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Version);
            byte flags = 0;
            if (IsTown) flags |= 1;
            if (IsCastle) flags |= 2;
            if (IsVillage) flags |= 4;
            writer.Write(flags);
            writer.Write(_militia);
            writer.Write(_hitPoints);
            writer.Write(_wallHp1);
            writer.Write(_wallHp2);
            writer.Write(_wallHp3);
            writer.Write(_isUnderSiege);
            writer.Write(_ownerClanId);
            writer.Write(_ownerKingdomId);
            writer.Write(_prosperity);
            writer.Write(_foodStocks);
            writer.Write(_loyalty);
            writer.Write(_security);
            writer.Write(_garrisonCount);
        }
        
        /// <summary>
        /// Writes the id, the version and the low 16 bits of the dirty flags, then each flagged
        /// field in ascending bit order. For example, with militia and owner dirty it writes flags
        /// 0x11, then militia, clan id and kingdom id. The type flags never appear in a delta.
        /// </summary>
        public override void SerializeDelta(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Version);
            writer.Write((ushort)DirtyFlags);
            if (IsDirty(BIT_MILITIA)) writer.Write(_militia);
            if (IsDirty(BIT_HITPOINTS)) writer.Write(_hitPoints);
            if (IsDirty(BIT_WALL)) { writer.Write(_wallHp1); writer.Write(_wallHp2); writer.Write(_wallHp3); }
            if (IsDirty(BIT_SIEGE)) writer.Write(_isUnderSiege);
            if (IsDirty(BIT_OWNER)) { writer.Write(_ownerClanId); writer.Write(_ownerKingdomId); }
            if (IsDirty(BIT_PROSPERITY)) writer.Write(_prosperity);
            if (IsDirty(BIT_FOOD)) writer.Write(_foodStocks);
            if (IsDirty(BIT_LOYALTY)) writer.Write(_loyalty);
            if (IsDirty(BIT_SECURITY)) writer.Write(_security);
            if (IsDirty(BIT_GARRISON)) writer.Write(_garrisonCount);
        }
        
        /// <summary>
        /// Reads the exact SerializeFull layout straight into the fields, so no tolerance is
        /// applied and no bit is set, then clears any bits left over.
        /// </summary>
        public override void DeserializeFull(BinaryReader reader)
        {
            Id = reader.ReadUInt32();
            Version = reader.ReadUInt32();
            byte flags = reader.ReadByte();
            IsTown = (flags & 1) != 0;
            IsCastle = (flags & 2) != 0;
            IsVillage = (flags & 4) != 0;
            _militia = reader.ReadSingle();
            _hitPoints = reader.ReadSingle();
            _wallHp1 = reader.ReadSingle();
            _wallHp2 = reader.ReadSingle();
            _wallHp3 = reader.ReadSingle();
            _isUnderSiege = reader.ReadBoolean();
            _ownerClanId = reader.ReadUInt32();
            _ownerKingdomId = reader.ReadUInt32();
            _prosperity = reader.ReadSingle();
            _foodStocks = reader.ReadSingle();
            _loyalty = reader.ReadSingle();
            _security = reader.ReadSingle();
            _garrisonCount = reader.ReadInt32();
            ClearDirty();
        }
        
        /// <summary>
        /// Reads only the fields whose bit is set in the received flags, in the same order
        /// SerializeDelta wrote them. Unflagged fields keep their previous values, so a delta has
        /// to land on an earlier full state for the same id. Received values are not marked dirty
        /// locally.
        /// </summary>
        public override void DeserializeDelta(BinaryReader reader)
        {
            Id = reader.ReadUInt32();
            Version = reader.ReadUInt32();
            ushort flags = reader.ReadUInt16();
            if ((flags & (1 << BIT_MILITIA)) != 0) _militia = reader.ReadSingle();
            if ((flags & (1 << BIT_HITPOINTS)) != 0) _hitPoints = reader.ReadSingle();
            if ((flags & (1 << BIT_WALL)) != 0) { _wallHp1 = reader.ReadSingle(); _wallHp2 = reader.ReadSingle(); _wallHp3 = reader.ReadSingle(); }
            if ((flags & (1 << BIT_SIEGE)) != 0) _isUnderSiege = reader.ReadBoolean();
            if ((flags & (1 << BIT_OWNER)) != 0) { _ownerClanId = reader.ReadUInt32(); _ownerKingdomId = reader.ReadUInt32(); }
            if ((flags & (1 << BIT_PROSPERITY)) != 0) _prosperity = reader.ReadSingle();
            if ((flags & (1 << BIT_FOOD)) != 0) _foodStocks = reader.ReadSingle();
            if ((flags & (1 << BIT_LOYALTY)) != 0) _loyalty = reader.ReadSingle();
            if ((flags & (1 << BIT_SECURITY)) != 0) _security = reader.ReadSingle();
            if ((flags & (1 << BIT_GARRISON)) != 0) _garrisonCount = reader.ReadInt32();
            ClearDirty();
        }
    }
}
