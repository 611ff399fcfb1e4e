/*
 * Mirrors one campaign hero as a compact record of hit points, gold, level, wound and life state,
 * location ids and clan ids, and tracks which groups of these changed so that only those are sent.
 * UpdateFrom copies values from a game Hero through the property setters, and each setter raises a
 * dirty bit only when its value really changes. SerializeFull writes the whole record and
 * SerializeDelta writes only the dirty groups. The matching Deserialize methods read values back
 * by assigning fields directly and then clear the dirty bits, so a received copy does not look
 * changed.
 */
using System;
using System.IO;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Sincronização de estado de heróis/NPCs.
    /// ~40 bytes por herói.
    /// </summary>
    public class HeroState : EntityState
    {
        // Bits de dirty
        private const int BIT_HITPOINTS = 0;
        /// <summary>
        /// Some fields share one bit: hit points with max hit points, hero state with IsDead, the
        /// three location ids, and clan with kingdom. A change to any member of a group sends the
        /// whole group.
        /// </summary>
        private const int BIT_GOLD = 1;
        private const int BIT_STATE = 2;     // Active/Released/Prisoner/Dead
        private const int BIT_LOCATION = 3;  // Party ou Settlement
        private const int BIT_CLAN = 4;
        private const int BIT_LEVEL = 5;
        /// <summary>
        /// Bit 6 is the highest in use, so every flag fits in the single byte that SerializeDelta
        /// writes for the mask. A bit of 7 or above would be cut off by that byte cast.
        /// </summary>
        private const int BIT_WOUNDED = 6;

        // Campos de estado
        private int _hitPoints;
        private int _maxHitPoints;
        private int _gold;
        private int _level;
        private bool _isWounded;

        /// <summary>
        /// This is filled by casting hero.HeroState in UpdateFrom and is sent as a raw number, so
        /// the receiver gets the byte value, not a checked enum member.
        /// </summary>
        private byte _heroState; // HeroState enum como byte
        private bool _isDead;

        private uint _partyId;       // 0 se não em party
        private uint _settlementId;  // 0 se não em settlement
        private uint _prisonerOfPartyId; // 0 se não preso

        private uint _clanId;
        private uint _kingdomId;

        #region Properties

        /// <summary>
        /// Each setter compares against the stored value and calls SetDirty only on a real change.
        /// UpdateFrom writes every property on each call, and unchanged values leave the record
        /// clean.
        /// </summary>
        public int HitPoints
        {
            get => _hitPoints;
            set { if (_hitPoints != value) { _hitPoints = value; SetDirty(BIT_HITPOINTS); } }
        }

        /// <summary>
        /// This shares BIT_HITPOINTS with HitPoints, so a change in either value puts both integers
        /// into the next delta.
        /// </summary>
        public int MaxHitPoints
        {
            get => _maxHitPoints;
            set { if (_maxHitPoints != value) { _maxHitPoints = value; SetDirty(BIT_HITPOINTS); } }
        }

        public int Gold
        {
            get => _gold;
            set { if (_gold != value) { _gold = value; SetDirty(BIT_GOLD); } }
        }

        public int Level
        {
            get => _level;
            set { if (_level != value) { _level = value; SetDirty(BIT_LEVEL); } }
        }

        public bool IsWounded
        {
            get => _isWounded;
            set { if (_isWounded != value) { _isWounded = value; SetDirty(BIT_WOUNDED); } }
        }

        public byte HeroStateValue
        {
            get => _heroState;
            set { if (_heroState != value) { _heroState = value; SetDirty(BIT_STATE); } }
        }

        /// <summary>
        /// This shares BIT_STATE with HeroStateValue, so the delta carries the state byte and this
        /// flag together.
        /// </summary>
        public bool IsDead
        {
            get => _isDead;
            set { if (_isDead != value) { _isDead = value; SetDirty(BIT_STATE); } }
        }

        /// <summary>
        /// PartyId, SettlementId and PrisonerOfPartyId all raise BIT_LOCATION, so moving between
        /// any of them sends all three ids (12 bytes).
        /// </summary>
        public uint PartyId
        {
            get => _partyId;
            set { if (_partyId != value) { _partyId = value; SetDirty(BIT_LOCATION); } }
        }

        public uint SettlementId
        {
            get => _settlementId;
            set { if (_settlementId != value) { _settlementId = value; SetDirty(BIT_LOCATION); } }
        }

        public uint PrisonerOfPartyId
        {
            get => _prisonerOfPartyId;
            set { if (_prisonerOfPartyId != value) { _prisonerOfPartyId = value; SetDirty(BIT_LOCATION); } }
        }

        public uint ClanId
        {
            get => _clanId;
            set { if (_clanId != value) { _clanId = value; SetDirty(BIT_CLAN); } }
        }

        /// <summary>
        /// This shares BIT_CLAN with ClanId, so a change of kingdom alone still sends both ids.
        /// </summary>
        public uint KingdomId
        {
            get => _kingdomId;
            set { if (_kingdomId != value) { _kingdomId = value; SetDirty(BIT_CLAN); } }
        }

        #endregion

        /// <summary>
        /// This is a fixed figure and is not recomputed from the fields that are written.
        /// </summary>
        public override int EstimatedSize => 40;

        /// <summary>
        /// Atualiza do Hero do jogo.
        /// </summary>
        public void UpdateFrom(Hero hero)
        {
            // A null hero leaves every field and dirty bit as it was.
            if (hero == null) return;

            HitPoints = hero.HitPoints;
            MaxHitPoints = hero.MaxHitPoints;
            Gold = hero.Gold;
            Level = hero.Level;
            IsWounded = hero.IsWounded;
            HeroStateValue = (byte)hero.HeroState;
            IsDead = hero.IsDead;

            // Any missing link in the ?. chain yields 0, the "none" value for these ids. The
            // entity's InternalValue is cast to uint.
            PartyId = (uint)(hero.PartyBelongedTo?.Id.InternalValue ?? 0);
            SettlementId = (uint)(hero.StayingInSettlement?.Id.InternalValue ?? 0);
            // The captor's id is taken from the prison party's MobileParty, so it is 0 both when
            // the hero is free and when that party has no MobileParty.
            PrisonerOfPartyId = (uint)(hero.PartyBelongedToAsPrisoner?.MobileParty?.Id.InternalValue ?? 0);

            ClanId = (uint)(hero.Clan?.Id.InternalValue ?? 0);
            // The kingdom is reached through the clan, so a hero with no clan also gets kingdom 0.
            KingdomId = (uint)(hero.Clan?.Kingdom?.Id.InternalValue ?? 0);
        }

        #region Serialization

        public override void SerializeFull(BinaryWriter writer)
        {
            // Id and Version come first, then every field in a fixed order. DeserializeFull reads
            // exactly this order, so the two methods must be changed together.
            writer.Write(Id);
            writer.Write(Version);

            writer.Write(_hitPoints);
            writer.Write(_maxHitPoints);
            writer.Write(_gold);
            writer.Write(_level);
            writer.Write(_isWounded);

            writer.Write(_heroState);
            writer.Write(_isDead);

            writer.Write(_partyId);
            writer.Write(_settlementId);
            writer.Write(_prisonerOfPartyId);

            writer.Write(_clanId);
            writer.Write(_kingdomId);
        }

        public override void SerializeDelta(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Version);
            // Example: if only Gold and Level changed since the last clear, the mask is 0x02 |
            // 0x20 = 0x22, and the body after it is gold (4 bytes) then level (4 bytes). Writing a
            // delta does not clear the dirty bits here.
            writer.Write((byte)DirtyFlags);

            // Groups are written in the order hit points, gold, level, wounded, state, location,
            // clan, which is not bit order. DeserializeDelta reads them in this same sequence, so
            // reordering one side misaligns every later value.
            if (IsDirty(BIT_HITPOINTS))
            {
                writer.Write(_hitPoints);
                writer.Write(_maxHitPoints);
            }

            if (IsDirty(BIT_GOLD))
                writer.Write(_gold);

            if (IsDirty(BIT_LEVEL))
                writer.Write(_level);

            if (IsDirty(BIT_WOUNDED))
                writer.Write(_isWounded);

            if (IsDirty(BIT_STATE))
            {
                writer.Write(_heroState);
                writer.Write(_isDead);
            }

            if (IsDirty(BIT_LOCATION))
            {
                writer.Write(_partyId);
                writer.Write(_settlementId);
                writer.Write(_prisonerOfPartyId);
            }

            if (IsDirty(BIT_CLAN))
            {
                writer.Write(_clanId);
                writer.Write(_kingdomId);
            }
        }

        public override void DeserializeFull(BinaryReader reader)
        {
            // Fields are assigned directly, bypassing the setters, so reading raises no dirty
            // bits. The ClearDirty at the end also drops any bits that were set before.
            Id = reader.ReadUInt32();
            Version = reader.ReadUInt32();

            _hitPoints = reader.ReadInt32();
            _maxHitPoints = reader.ReadInt32();
            _gold = reader.ReadInt32();
            _level = reader.ReadInt32();
            _isWounded = reader.ReadBoolean();

            _heroState = reader.ReadByte();
            _isDead = reader.ReadBoolean();

            _partyId = reader.ReadUInt32();
            _settlementId = reader.ReadUInt32();
            _prisonerOfPartyId = reader.ReadUInt32();

            _clanId = reader.ReadUInt32();
            _kingdomId = reader.ReadUInt32();

            ClearDirty();
        }

        public override void DeserializeDelta(BinaryReader reader)
        {
            Id = reader.ReadUInt32();
            Version = reader.ReadUInt32();
            // Each test below uses 1 shifted by the matching BIT_ constant: 0x01 hit points, 0x02
            // gold, 0x04 state, 0x08 location, 0x10 clan, 0x20 level, 0x40 wounded.
            byte flags = reader.ReadByte();

            if ((flags & 0x01) != 0)
            {
                _hitPoints = reader.ReadInt32();
                _maxHitPoints = reader.ReadInt32();
            }
            if ((flags & 0x02) != 0)
                _gold = reader.ReadInt32();
            if ((flags & 0x20) != 0)
                _level = reader.ReadInt32();
            if ((flags & 0x40) != 0)
                _isWounded = reader.ReadBoolean();
            if ((flags & 0x04) != 0)
            {
                _heroState = reader.ReadByte();
                _isDead = reader.ReadBoolean();
            }
            if ((flags & 0x08) != 0)
            {
                _partyId = reader.ReadUInt32();
                _settlementId = reader.ReadUInt32();
                _prisonerOfPartyId = reader.ReadUInt32();
            }
            if ((flags & 0x10) != 0)
            {
                _clanId = reader.ReadUInt32();
                _kingdomId = reader.ReadUInt32();
            }

            // Groups missing from the mask keep their earlier values, so a delta only makes sense
            // on top of a record already filled by DeserializeFull or by earlier deltas.
            ClearDirty();
        }

        #endregion
    }
}
