using System;
using System.IO;

namespace HeadlessCampaignServer.Sync
{
    /// <summary>
    /// Base class for all entity states.
    /// Supports dirty tracking and serialization.
    /// </summary>
    public abstract class EntityState
    {
        /// <summary>
        /// Set freely by callers; the state itself does not enforce uniqueness.
        /// </summary>
        public uint Id { get; set; }
        public uint Version { get; protected set; }
        public ulong DirtyFlags { get; protected set; }
        public long LastUpdateTick { get; set; }
        
        /// <summary>
        /// Bit index must be 0 to 63; shifts of a ulong use only the low six bits, so 64 would
        /// alias bit 0.
        /// </summary>
        protected void SetDirty(int bitIndex)
        {
            DirtyFlags |= (1UL << bitIndex);
            // Version rises on every SetDirty, even when the bit was already set.
            Version++;
        }
        
        public bool IsDirty(int bitIndex)
        {
            return (DirtyFlags & (1UL << bitIndex)) != 0;
        }
        
        public void ClearDirty()
        {
            // Clears flags only; Version keeps counting so it keeps rising after deltas are sent.
            DirtyFlags = 0;
        }
        
        public bool HasChanges => DirtyFlags != 0;
        
        /// <summary>
        /// Serialize full state to binary.
        /// </summary>
        public abstract void SerializeFull(BinaryWriter writer);
        
        /// <summary>
        /// Serialize only changed fields to binary.
        /// </summary>
        public abstract void SerializeDelta(BinaryWriter writer);
        
        /// <summary>
        /// Deserialize full state from binary.
        /// </summary>
        public abstract void DeserializeFull(BinaryReader reader);
        
        /// <summary>
        /// Deserialize delta from binary.
        /// </summary>
        public abstract void DeserializeDelta(BinaryReader reader);
        
        /// <summary>
        /// Get estimated serialized size in bytes.
        /// </summary>
        public abstract int EstimatedSize { get; }
    }
}
