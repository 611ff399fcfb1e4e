/*
 * Captures a mobile party's position, morale, food, leader gold, member troops, prisoners and
 * inventory into plain entries, and can later write them back onto a party. FromParty builds a
 * snapshot from live game objects. ApplyToParty resolves the stored string ids through
 * MBObjectManager and rebuilds the rosters. Serialize and Deserialize move a snapshot to and from
 * a binary stream in one fixed field order. PartySnapshotManager keeps one snapshot per party id
 * in a static dictionary shared by all callers: SavePlayerParty stores the player's snapshot,
 * SerializeAll and DeserializeAll write and read all snapshots, and LoadPlayerParty applies the
 * stored one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace HeadlessCampaignServer.Persistence
{
    /// <summary>
    /// Party state snapshot for persistence
    /// Captures troops, inventory, position at save time
    /// </summary>
    public class PartySnapshot
    {
        /// <summary>
        /// Taken from the party's Id.InternalValue. It is also the key PartySnapshotManager stores
        /// the snapshot under.
        /// </summary>
        public uint PartyId { get; set; }
        public float PosX { get; set; }
        public float PosY { get; set; }
        public float Morale { get; set; }
        public float Food { get; set; }
        /// <summary>
        /// Gold of the party's leader hero, not of the party. It is 0 when there is no leader hero,
        /// and ApplyToParty then leaves gold untouched.
        /// </summary>
        public int Gold { get; set; }
        
        // Serialized as simple structures
        public List<TroopEntry> Troops { get; set; } = new List<TroopEntry>();
        public List<TroopEntry> Prisoners { get; set; } = new List<TroopEntry>();
        /// <summary>
        /// One entry per ItemRoster index. An item stack with a modifier and one without give two
        /// separate entries.
        /// </summary>
        public List<ItemEntry> Items { get; set; } = new List<ItemEntry>();
        
        #region Snapshot Creation
        
        /// <summary>
        /// Capture a snapshot of a party's current state
        /// </summary>
        public static PartySnapshot FromParty(MobileParty party)
        {
            // A null party gives a null snapshot, which SavePlayerParty checks before storing.
            if (party == null) return null;
            
            // Position is read as the two components of GetPosition2D. Gold falls back to 0 when
            // the party has no leader hero.
            var snapshot = new PartySnapshot
            {
                PartyId = party.Id.InternalValue,
                PosX = party.GetPosition2D.x,
                PosY = party.GetPosition2D.y,
                Morale = party.Morale,
                Food = party.Food,
                Gold = party.LeaderHero?.Gold ?? 0
            };
            
            // Capture troops
            if (party.MemberRoster != null)
            {
                // Heroes, the leader included, are recorded here too. RestoreRoster skips hero
                // entries when applying, so they only count toward TotalTroops.
                foreach (var element in party.MemberRoster.GetTroopRoster())
                {
                    // Elements without a character are dropped rather than written with a null id.
                    if (element.Character != null)
                    {
                        snapshot.Troops.Add(new TroopEntry
                        {
                            CharacterId = element.Character.StringId,
                            Count = element.Number,
                            WoundedCount = element.WoundedNumber,
                            Xp = element.Xp
                        });
                    }
                }
            }
            
            // Capture prisoners
            if (party.PrisonRoster != null)
            {
                // Same capture as for the member roster, kept in a separate list so prisoners go
                // back into the prison roster on restore.
                foreach (var element in party.PrisonRoster.GetTroopRoster())
                {
                    if (element.Character != null)
                    {
                        snapshot.Prisoners.Add(new TroopEntry
                        {
                            CharacterId = element.Character.StringId,
                            Count = element.Number,
                            WoundedCount = element.WoundedNumber,
                            Xp = element.Xp
                        });
                    }
                }
            }
            
            // Capture items
            if (party.ItemRoster != null)
            {
                for (int i = 0; i < party.ItemRoster.Count; i++)
                {
                    // ModifierId becomes an empty string when the element has no modifier, and
                    // RestoreItemRoster reads that back as a plain item.
                    var element = party.ItemRoster.GetElementCopyAtIndex(i);
                    if (element.EquipmentElement.Item != null)
                    {
                        snapshot.Items.Add(new ItemEntry
                        {
                            ItemId = element.EquipmentElement.Item.StringId,
                            Amount = element.Amount,
                            ModifierId = element.EquipmentElement.ItemModifier?.StringId ?? ""
                        });
                    }
                }
            }
            
            Debug.Print($"[PartySnapshot] Saved: {snapshot.Troops.Count} troop types, {snapshot.Items.Count} item types");
            return snapshot;
        }
        
        #endregion
        
        #region Snapshot Application
        
        /// <summary>
        /// Apply this snapshot back to a party
        /// </summary>
        public bool ApplyToParty(MobileParty party)
        {
            // A null or inactive party is refused with false before any state is changed.
            if (party == null || !party.IsActive) return false;
            
            // Steps run in the order position, members, prisoners, gold, items. If one throws, the
            // steps before it stay applied and the method returns false. Morale and Food are kept
            // in the snapshot but are not written back here.
            try
            {
                // Restore position
                var newPos = new Vec2(PosX, PosY);
                // The stored X and Y become the party's new map position.
                party.Position = new CampaignVec2(newPos, true);
                
                // Restore troops
                if (party.MemberRoster != null)
                {
                    // Clear existing (keep leader)
                    RestoreRoster(party.MemberRoster, Troops);
                }
                
                // Restore prisoners
                if (party.PrisonRoster != null)
                {
                    RestoreRoster(party.PrisonRoster, Prisoners);
                }
                
                // Restore gold
                if (party.LeaderHero != null)
                {
                    // Gold is restored as a relative change. A snapshot of 1500 against a current
                    // 1000 gives a goldDiff of 500, and a current 1800 gives -300, so the hero
                    // ends at the stored amount either way.
                    int goldDiff = Gold - party.LeaderHero.Gold;
                    if (goldDiff != 0)
                    {
                        party.LeaderHero.ChangeHeroGold(goldDiff);
                    }
                }
                
                // Restore items
                if (party.ItemRoster != null)
                {
                    RestoreItemRoster(party.ItemRoster, Items);
                }
                
                Debug.Print($"[PartySnapshot] Applied to {party.Name}: " +
                    $"{Troops.Count} troop types, {Items.Count} item types");
                return true;
            }
            catch (Exception ex)
            {
                Debug.Print($"[PartySnapshot] Apply failed: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Replaces the non-hero troops of a roster with the snapshot entries, while every hero
        /// already in the roster stays. An empty entry list leaves a roster of heroes only.
        /// </summary>
        private void RestoreRoster(TroopRoster roster, List<TroopEntry> entries)
        {
            // Find the leader and save them
            CharacterObject leader = null;
            // Records the first hero found as the leader. The removal pass below excludes both
            // this hero and any other hero.
            foreach (var element in roster.GetTroopRoster())
            {
                if (element.Character?.IsHero == true)
                {
                    leader = element.Character;
                    break;
                }
            }
            
            // Clear non-hero troops
            var toRemove = new List<(CharacterObject, int)>();
            // Removals are collected first and applied after the scan, so the roster is not
            // changed while it is being enumerated.
            foreach (var element in roster.GetTroopRoster())
            {
                if (element.Character != null && element.Character != leader && !element.Character.IsHero)
                {
                    toRemove.Add((element.Character, element.Number));
                }
            }
            foreach (var (character, count) in toRemove)
            {
                // Removes the element's whole Number count for that character.
                roster.RemoveTroop(character, count);
            }
            
            // Add back troops from snapshot
            foreach (var entry in entries)
            {
                // Entries with a null or empty id are skipped. TroopEntry.Serialize writes a null
                // id as an empty string.
                if (!string.IsNullOrEmpty(entry.CharacterId))
                {
                    var character = MBObjectManager.Instance.GetObject<CharacterObject>(entry.CharacterId);
                    if (character == null)
                    {
                        Debug.Print($"[PartySnapshot] Character not found: {entry.CharacterId}");
                        // An id that no longer resolves is logged and skipped, and the rest of the
                        // roster is still rebuilt.
                        continue;
                    }
                    // Hero entries are skipped, so heroes are neither added nor doubled on top of
                    // the ones kept above.
                    if (!character.IsHero)
                    {
                        // Add troops with proper wounded and XP
                        roster.AddToCounts(character, entry.Count, false, entry.WoundedCount, entry.Xp);
                    }
                }
            }
            
            Debug.Print($"[PartySnapshot] Roster rebuilt: {entries.Count} troop types");
        }
        
        /// <summary>
        /// Wipes the whole inventory and then re-adds each entry, resolving item and modifier ids
        /// by string.
        /// </summary>
        private void RestoreItemRoster(ItemRoster roster, List<ItemEntry> entries)
        {
            // Clear existing items
            roster.Clear();
            
            // Restore items from snapshot
            foreach (var entry in entries)
            {
                // Empty item ids are skipped. Unknown ids are logged and skipped below.
                if (!string.IsNullOrEmpty(entry.ItemId))
                {
                    var item = MBObjectManager.Instance.GetObject<ItemObject>(entry.ItemId);
                    if (item == null)
                    {
                        Debug.Print($"[PartySnapshot] Item not found: {entry.ItemId}");
                        continue;
                    }
                    
                    // Create equipment element
                    EquipmentElement equipmentElement;
                    // An empty ModifierId, which FromParty writes for unmodified items, builds a
                    // plain EquipmentElement.
                    if (!string.IsNullOrEmpty(entry.ModifierId))
                    {
                        var modifier = MBObjectManager.Instance.GetObject<ItemModifier>(entry.ModifierId);
                        equipmentElement = new EquipmentElement(item, modifier);
                    }
                    else
                    {
                        equipmentElement = new EquipmentElement(item);
                    }
                    
                    // Add to roster
                    roster.AddToCounts(equipmentElement, entry.Amount);
                }
            }
            
            Debug.Print($"[PartySnapshot] Inventory rebuilt: {entries.Count} item types");
        }
        
        #endregion
        
        #region Serialization
        
        /// <summary>
        /// Writes a fixed layout: PartyId as a uint, then PosX, PosY, Morale and Food as floats,
        /// then Gold as an int. After that come troops, prisoners and items, each as an int count
        /// followed by that many entries. Deserialize reads the same order, so any change here
        /// needs the same change there, or files written before the change would be misread.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(PartyId);
            writer.Write(PosX);
            writer.Write(PosY);
            writer.Write(Morale);
            writer.Write(Food);
            writer.Write(Gold);
            
            // Troops
            writer.Write(Troops.Count);
            foreach (var t in Troops) t.Serialize(writer);
            
            // Prisoners
            writer.Write(Prisoners.Count);
            foreach (var p in Prisoners) p.Serialize(writer);
            
            // Items
            writer.Write(Items.Count);
            foreach (var i in Items) i.Serialize(writer);
        }
        
        /// <summary>
        /// Reads the layout Serialize writes. A truncated stream makes the BinaryReader throw, and
        /// the partly filled snapshot never reaches the caller.
        /// </summary>
        public static PartySnapshot Deserialize(BinaryReader reader)
        {
            var snapshot = new PartySnapshot
            {
                PartyId = reader.ReadUInt32(),
                PosX = reader.ReadSingle(),
                PosY = reader.ReadSingle(),
                Morale = reader.ReadSingle(),
                Food = reader.ReadSingle(),
                Gold = reader.ReadInt32()
            };
            
            // Each count is read just before its entries, so the three lists must appear in the
            // order troops, prisoners, items.
            int troopCount = reader.ReadInt32();
            for (int i = 0; i < troopCount; i++)
                snapshot.Troops.Add(TroopEntry.Deserialize(reader));
            
            int prisonerCount = reader.ReadInt32();
            for (int i = 0; i < prisonerCount; i++)
                snapshot.Prisoners.Add(TroopEntry.Deserialize(reader));
            
            int itemCount = reader.ReadInt32();
            for (int i = 0; i < itemCount; i++)
                snapshot.Items.Add(ItemEntry.Deserialize(reader));
            
            return snapshot;
        }
        
        #endregion
        
        #region Helper Structures
        
        /// <summary>
        /// Plain value record for one troop stack, identified by the character's StringId.
        /// </summary>
        public struct TroopEntry
        {
            public string CharacterId;
            public int Count;
            public int WoundedCount;
            public int Xp;
            
            public void Serialize(BinaryWriter writer)
            {
                // A null id is written as an empty string because BinaryWriter.Write throws on a
                // null string. It comes back empty, and RestoreRoster skips it.
                writer.Write(CharacterId ?? "");
                writer.Write(Count);
                writer.Write(WoundedCount);
                writer.Write(Xp);
            }
            
            /// <summary>
            /// Reads the four fields in the same order Serialize writes them.
            /// </summary>
            public static TroopEntry Deserialize(BinaryReader reader)
            {
                return new TroopEntry
                {
                    CharacterId = reader.ReadString(),
                    Count = reader.ReadInt32(),
                    WoundedCount = reader.ReadInt32(),
                    Xp = reader.ReadInt32()
                };
            }
        }
        
        /// <summary>
        /// Plain value record for one inventory stack. ModifierId is empty when the item has no
        /// modifier.
        /// </summary>
        public struct ItemEntry
        {
            public string ItemId;
            public int Amount;
            public string ModifierId;
            
            public void Serialize(BinaryWriter writer)
            {
                // Both strings are written as empty when null, so Deserialize gets a string back
                // for each.
                writer.Write(ItemId ?? "");
                writer.Write(Amount);
                writer.Write(ModifierId ?? "");
            }
            
            public static ItemEntry Deserialize(BinaryReader reader)
            {
                return new ItemEntry
                {
                    ItemId = reader.ReadString(),
                    Amount = reader.ReadInt32(),
                    ModifierId = reader.ReadString()
                };
            }
        }
        
        #endregion
        
        #region Accessors
        
        /// <summary>
        /// Sums only the Count of the member entries, heroes included. WoundedCount and prisoners
        /// are not added, so entries of 10 and 5 give 15.
        /// </summary>
        public int TotalTroops => Troops.Sum(t => t.Count);
        
        #endregion
    }
    
    /// <summary>
    /// Manager for party snapshots
    /// </summary>
    public static class PartySnapshotManager
    {
        /// <summary>
        /// Holds one snapshot per party id and is shared by every caller of this static class.
        /// </summary>
        private static Dictionary<uint, PartySnapshot> _snapshots = new Dictionary<uint, PartySnapshot>();
        
        /// <summary>
        /// Save the player's party state
        /// </summary>
        public static void SavePlayerParty()
        {
            if (MobileParty.MainParty == null) return;
            
            var snapshot = PartySnapshot.FromParty(MobileParty.MainParty);
            if (snapshot != null)
            {
                // The indexer assignment replaces any earlier snapshot for the same party.
                _snapshots[snapshot.PartyId] = snapshot;
                Debug.Print($"[PartySnapshot] Saved player party: {snapshot.TotalTroops} troops");
            }
        }
        
        /// <summary>
        /// Load and restore the player's party state
        /// </summary>
        public static bool LoadPlayerParty()
        {
            if (MobileParty.MainParty == null) return false;
            
            // The lookup uses the live party's current id, so a snapshot is only applied to the
            // party it was taken from.
            uint partyId = MobileParty.MainParty.Id.InternalValue;
            if (_snapshots.TryGetValue(partyId, out var snapshot))
            {
                // Returns ApplyToParty's result, which is false for an inactive party or for an
                // exception during the restore.
                return snapshot.ApplyToParty(MobileParty.MainParty);
            }
            
            Debug.Print("[PartySnapshot] No snapshot found for player party");
            return false;
        }
        
        /// <summary>
        /// Serialize all snapshots for saving
        /// </summary>
        public static byte[] SerializeAll()
        {
            // Output starts with the snapshot count as an int, followed by each snapshot in
            // Serialize's layout. DeserializeAll reads this same shape.
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(_snapshots.Count);
                foreach (var snapshot in _snapshots.Values)
                {
                    snapshot.Serialize(writer);
                }
                return ms.ToArray();
            }
        }
        
        /// <summary>
        /// Deserialize snapshots from save data
        /// </summary>
        public static void DeserializeAll(byte[] data)
        {
            // Existing snapshots are cleared before reading. If the data is truncated, the
            // dictionary ends up holding only the snapshots read before the exception.
            _snapshots.Clear();
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var snapshot = PartySnapshot.Deserialize(reader);
                    // When the data holds duplicate party ids, the last one read is kept.
                    _snapshots[snapshot.PartyId] = snapshot;
                }
            }
            Debug.Print($"[PartySnapshot] Loaded {_snapshots.Count} party snapshots");
        }
        
        /// <summary>
        /// Get snapshot for a party
        /// </summary>
        public static PartySnapshot GetSnapshot(uint partyId)
        {
            // Returns null when no snapshot is stored for that id.
            return _snapshots.TryGetValue(partyId, out var snapshot) ? snapshot : null;
        }
        
        /// <summary>
        /// Clear all snapshots
        /// </summary>
        public static void Clear()
        {
            _snapshots.Clear();
        }
        
        public static int Count => _snapshots.Count;
    }
}
