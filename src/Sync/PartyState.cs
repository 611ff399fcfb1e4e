/*
 * Mirrors one moving campaign party: position, heading, morale, food, speed, troop and prisoner
 * counts, activity, movement target, behavior and army. It tracks which of 11 field groups
 * changed. UpdateFrom reads a MobileParty through the property setters, which raise dirty bits
 * only on a change, with small tolerances for some floats. SerializeDelta writes a 16-bit mask
 * plus the dirty groups only. Both Deserialize methods assign fields directly and clear the bits
 * afterwards, so a received copy starts clean.
 */
using System;
using System.IO;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Sincronização de estado de partidos.
    /// </summary>
    public class PartyState : EntityState
    {
        // Bits de dirty para campos diferentes
        private const int BIT_POSITION = 0;
        private const int BIT_BEARING = 1;
        private const int BIT_MORALE = 2;
        private const int BIT_FOOD = 3;
        private const int BIT_SPEED = 4;
        private const int BIT_TROOP_COUNT = 5;
        private const int BIT_PRISONER_COUNT = 6;
        private const int BIT_TARGET = 7;
        private const int BIT_BEHAVIOR = 8;
        private const int BIT_IS_ACTIVE = 9;
        /// <summary>
        /// Bits run from 0 to 10, which is more than a byte holds, so SerializeDelta writes the
        /// mask as a ushort with room up to bit 15.
        /// </summary>
        private const int BIT_ARMY_ID = 10;

        // Campos de estado
        private float _posX, _posY;
        private float _bearing;
        private float _morale;
        private float _food;
        private float _speed;
        private int _troopCount;
        private int _prisonerCount;
        private bool _isActive;
        /// <summary>
        /// The target coordinates share BIT_TARGET with _targetPartyId and _targetSettlementId, and
        /// all four are sent together.
        /// </summary>
        private float _targetX, _targetY;
        private byte _behavior;
        private uint _targetPartyId;    // 0 se não há alvo
        private uint _targetSettlementId; // 0 se não há alvo
        private uint _armyId;           // 0 se não tem

        #region Properties

        /// <summary>
        /// PosX and PosY compare exactly, so any change in a coordinate marks BIT_POSITION.
        /// </summary>
        public float PosX
        {
            get => _posX;
            set { if (_posX != value) { _posX = value; SetDirty(BIT_POSITION); } }
        }

        public float PosY
        {
            get => _posY;
            set { if (_posY != value) { _posY = value; SetDirty(BIT_POSITION); } }
        }

        /// <summary>
        /// The setter goes through PosX and PosY, so it marks dirty only if a coordinate actually
        /// changes.
        /// </summary>
        public Vec2 Position
        {
            get => new Vec2(_posX, _posY);
            set
            {
                PosX = value.x;
                PosY = value.y;
            }
        }

        /// <summary>
        /// The tolerance is measured against the stored value, not the last input. For example,
        /// bearing 1.000 then 1.005 is ignored and stays 1.000, and a later 1.012 is accepted.
        /// </summary>
        public float Bearing
        {
            get => _bearing;
            set { if (Math.Abs(_bearing - value) > 0.01f) { _bearing = value; SetDirty(BIT_BEARING); } }
        }

        /// <summary>
        /// Morale and Food use a wider 0.1 tolerance: morale 50.0 followed by 50.05 is ignored,
        /// while 50.12 is stored and marked.
        /// </summary>
        public float Morale
        {
            get => _morale;
            set { if (Math.Abs(_morale - value) > 0.1f) { _morale = value; SetDirty(BIT_MORALE); } }
        }

        public float Food
        {
            get => _food;
            set { if (Math.Abs(_food - value) > 0.1f) { _food = value; SetDirty(BIT_FOOD); } }
        }

        public float Speed
        {
            get => _speed;
            set { if (Math.Abs(_speed - value) > 0.01f) { _speed = value; SetDirty(BIT_SPEED); } }
        }

        public int TroopCount
        {
            get => _troopCount;
            set { if (_troopCount != value) { _troopCount = value; SetDirty(BIT_TROOP_COUNT); } }
        }

        public int PrisonerCount
        {
            get => _prisonerCount;
            set { if (_prisonerCount != value) { _prisonerCount = value; SetDirty(BIT_PRISONER_COUNT); } }
        }

        public bool IsActive
        {
            get => _isActive;
            set { if (_isActive != value) { _isActive = value; SetDirty(BIT_IS_ACTIVE); } }
        }

        /// <summary>
        /// Unlike the other setters, this one marks BIT_TARGET even when the point is unchanged.
        /// The guard in UpdateFrom avoids that.
        /// </summary>
        public Vec2 TargetPosition
        {
            get => new Vec2(_targetX, _targetY);
            set
            {
                _targetX = value.x;
                _targetY = value.y;
                SetDirty(BIT_TARGET);
            }
        }

        public byte Behavior
        {
            get => _behavior;
            set { if (_behavior != value) { _behavior = value; SetDirty(BIT_BEHAVIOR); } }
        }

        public uint TargetPartyId
        {
            get => _targetPartyId;
            set { if (_targetPartyId != value) { _targetPartyId = value; SetDirty(BIT_TARGET); } }
        }

        public uint TargetSettlementId
        {
            get => _targetSettlementId;
            set { if (_targetSettlementId != value) { _targetSettlementId = value; SetDirty(BIT_TARGET); } }
        }

        public uint ArmyId
        {
            get => _armyId;
            set { if (_armyId != value) { _armyId = value; SetDirty(BIT_ARMY_ID); } }
        }

        #endregion

        /// <summary>
        /// Tamanho estimado dos dados serializados.
        /// </summary>
        public override int EstimatedSize => 52;

        /// <summary>
        /// Atualiza do MobileParty do jogo.
        /// </summary>
        public void UpdateFrom(MobileParty party)
        {
            // A null party leaves every field and dirty bit untouched.
            if (party == null) return;

            var pos = party.GetPosition2D;
            PosX = pos.x;
            PosY = pos.y;

            var bearing = party.Bearing;
            // Converts the heading vector into an angle in radians with Atan2(y, x), in the range
            // −π to π. For example, heading (0, 1) gives π/2 ≈ 1.5708. The 0.01 tolerance applies
            // to this angle.
            Bearing = (float)Math.Atan2(bearing.y, bearing.x);

            Morale = party.Morale;
            Food = party.Food;
            Speed = party.Speed;
            // A missing roster counts as 0 men.
            TroopCount = party.MemberRoster?.TotalManCount ?? 0;
            PrisonerCount = party.PrisonRoster?.TotalManCount ?? 0;
            IsActive = party.IsActive;

            // The behavior enum is stored as its raw number cast to a byte.
            Behavior = (byte)party.DefaultBehavior;

            // A changed target point alone sets the target bit through the setter, which marks dirty
            // without comparing, so it is called only when the point differs.
            var target = party.TargetPosition;
            if (_targetX != target.X || _targetY != target.Y)
                TargetPosition = new Vec2(target.X, target.Y);

            TargetPartyId = (uint)(party.TargetParty?.Id.InternalValue ?? 0);
            TargetSettlementId = (uint)(party.TargetSettlement?.Id.InternalValue ?? 0);
            // This holds the id of the army's owner, and is 0 when the party is in no army or the
            // army has no owner.
            ArmyId = (uint)(party.Army?.ArmyOwner?.Id.InternalValue ?? 0);
        }

        #region Serialization

        public override void SerializeFull(BinaryWriter writer)
        {
            // The field order here must match DeserializeFull exactly.
            writer.Write(Id);
            writer.Write(Version);

            // Todos os campos
            writer.Write(_posX);
            writer.Write(_posY);
            writer.Write(_bearing);
            writer.Write(_morale);
            writer.Write(_food);
            writer.Write(_speed);
            writer.Write(_troopCount);
            writer.Write(_prisonerCount);
            writer.Write(_isActive);
            writer.Write(_targetX);
            writer.Write(_targetY);
            writer.Write(_behavior);
            writer.Write(_targetPartyId);
            writer.Write(_targetSettlementId);
            writer.Write(_armyId);
        }

        public override void SerializeDelta(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Version);
            // Example: if position and troop count changed, the mask is 1<<0 | 1<<5 = 0x21 and the
            // body is posX and posY (8 bytes) then troopCount (4 bytes). With the 4-byte Id and
            // Version the deserializer reads and the 2-byte mask, the total is 22 bytes.
            writer.Write((ushort)DirtyFlags);

            // Só campos sujos
            if (IsDirty(BIT_POSITION))
            {
                writer.Write(_posX);
                writer.Write(_posY);
            }
            if (IsDirty(BIT_BEARING))
                writer.Write(_bearing);
            if (IsDirty(BIT_MORALE))
                writer.Write(_morale);
            if (IsDirty(BIT_FOOD))
                writer.Write(_food);
            if (IsDirty(BIT_SPEED))
                writer.Write(_speed);
            if (IsDirty(BIT_TROOP_COUNT))
                writer.Write(_troopCount);
            if (IsDirty(BIT_PRISONER_COUNT))
                writer.Write(_prisonerCount);
            // IsActive (bit 9) is written before target (bit 7) and behavior (bit 8), so write
            // order is not bit order. DeserializeDelta reads in this same sequence, so both must
            // change together.
            if (IsDirty(BIT_IS_ACTIVE))
                writer.Write(_isActive);
            if (IsDirty(BIT_TARGET))
            {
                writer.Write(_targetX);
                writer.Write(_targetY);
                writer.Write(_targetPartyId);
                writer.Write(_targetSettlementId);
            }
            if (IsDirty(BIT_BEHAVIOR))
                writer.Write(_behavior);
            if (IsDirty(BIT_ARMY_ID))
                writer.Write(_armyId);
        }

        public override void DeserializeFull(BinaryReader reader)
        {
            Id = reader.ReadUInt32();
            Version = reader.ReadUInt32();

            // Direct field assignment skips the setters and their tolerances. ClearDirty at the
            // end leaves the record clean.
            _posX = reader.ReadSingle();
            _posY = reader.ReadSingle();
            _bearing = reader.ReadSingle();
            _morale = reader.ReadSingle();
            _food = reader.ReadSingle();
            _speed = reader.ReadSingle();
            _troopCount = reader.ReadInt32();
            _prisonerCount = reader.ReadInt32();
            _isActive = reader.ReadBoolean();
            _targetX = reader.ReadSingle();
            _targetY = reader.ReadSingle();
            _behavior = reader.ReadByte();
            _targetPartyId = reader.ReadUInt32();
            _targetSettlementId = reader.ReadUInt32();
            _armyId = reader.ReadUInt32();

            ClearDirty();
        }

        public override void DeserializeDelta(BinaryReader reader)
        {
            Id = reader.ReadUInt32();
            Version = reader.ReadUInt32();
            ushort flags = reader.ReadUInt16();

            // Each test uses the same BIT_ constants as SerializeDelta, so the mask meaning is
            // shared by both sides.
            if ((flags & (1 << BIT_POSITION)) != 0)
            {
                _posX = reader.ReadSingle();
                _posY = reader.ReadSingle();
            }
            if ((flags & (1 << BIT_BEARING)) != 0)
                _bearing = reader.ReadSingle();
            if ((flags & (1 << BIT_MORALE)) != 0)
                _morale = reader.ReadSingle();
            if ((flags & (1 << BIT_FOOD)) != 0)
                _food = reader.ReadSingle();
            if ((flags & (1 << BIT_SPEED)) != 0)
                _speed = reader.ReadSingle();
            if ((flags & (1 << BIT_TROOP_COUNT)) != 0)
                _troopCount = reader.ReadInt32();
            if ((flags & (1 << BIT_PRISONER_COUNT)) != 0)
                _prisonerCount = reader.ReadInt32();
            if ((flags & (1 << BIT_IS_ACTIVE)) != 0)
                _isActive = reader.ReadBoolean();
            if ((flags & (1 << BIT_TARGET)) != 0)
            {
                _targetX = reader.ReadSingle();
                _targetY = reader.ReadSingle();
                _targetPartyId = reader.ReadUInt32();
                _targetSettlementId = reader.ReadUInt32();
            }
            if ((flags & (1 << BIT_BEHAVIOR)) != 0)
                _behavior = reader.ReadByte();
            if ((flags & (1 << BIT_ARMY_ID)) != 0)
                _armyId = reader.ReadUInt32();

            // Groups absent from the mask keep their earlier values, so deltas build on a record
            // first filled by DeserializeFull.
            ClearDirty();
        }

        #endregion
    }
}
