/*
 * HeroSnapshot copies a hero's level, hit points, gold and every registered skill value. It can
 * write them back to a living hero or to and from a BinaryWriter. HeroSnapshotManager keeps one
 * snapshot per hero id in a static dictionary. SaveMainHero fills it, and a later save for the
 * same hero replaces the earlier one. LoadMainHero applies the stored entry, and SerializeAll and
 * DeserializeAll move the whole dictionary to and from a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace HeadlessCampaignServer.Persistence
{
    /// <summary>
    /// Hero state snapshot for persistence: level, hit points, gold and skill values
    /// </summary>
    public class HeroSnapshot
    {
        public uint HeroId { get; set; }
        public int Level { get; set; }
        public int HitPoints { get; set; }
        public int Gold { get; set; }
        public List<SkillEntry> Skills { get; set; } = new List<SkillEntry>();

        /// <summary>
        /// Capture a snapshot of a hero's current state
        /// </summary>
        public static HeroSnapshot FromHero(Hero hero)
        {
            if (hero == null) return null;

            var snapshot = new HeroSnapshot
            {
                HeroId = hero.Id.InternalValue,
                Level = hero.Level,
                HitPoints = hero.HitPoints,
                Gold = hero.Gold
            };

            // Walks every SkillObject the object manager knows, so the snapshot lists all skills,
            // including those with value 0.
            foreach (var skill in MBObjectManager.Instance.GetObjectTypeList<SkillObject>())
            {
                snapshot.Skills.Add(new SkillEntry { SkillId = skill.StringId, Value = hero.GetSkillValue(skill) });
            }

            Debug.Print($"[HeroSnapshot] Saved: level {snapshot.Level}, {snapshot.Skills.Count} skills");
            return snapshot;
        }

        /// <summary>
        /// Apply this snapshot back to a hero
        /// </summary>
        public bool ApplyToHero(Hero hero)
        {
            // A null or dead hero is left untouched and the method returns false.
            if (hero == null || !hero.IsAlive) return false;

            hero.Level = Level;
            hero.HitPoints = HitPoints;
            // Gold is applied as a difference, because ChangeHeroGold adds an amount.
            int goldDiff = Gold - hero.Gold;
            // For example, a snapshot Gold of 500 with the hero at 800 gives a goldDiff of -300. A
            // difference of 0 skips the call.
            if (goldDiff != 0)
            {
                hero.ChangeHeroGold(goldDiff);
            }

            foreach (var entry in Skills)
            {
                // Skill ids that no longer resolve are skipped without error, so the other skills
                // are still applied.
                var skill = MBObjectManager.Instance.GetObject<SkillObject>(entry.SkillId);
                if (skill != null)
                {
                    hero.SetSkillValue(skill, entry.Value);
                }
            }

            Debug.Print($"[HeroSnapshot] Applied to {hero.Name}: level {Level}, {Skills.Count} skills");
            return true;
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(HeroId);
            writer.Write(Level);
            writer.Write(HitPoints);
            writer.Write(Gold);
            // The count prefix tells Deserialize how many id/value pairs follow.
            writer.Write(Skills.Count);
            foreach (var s in Skills)
            {
                // A null skill id is written as an empty string, which later fails the lookup in
                // ApplyToHero and is skipped.
                writer.Write(s.SkillId ?? "");
                writer.Write(s.Value);
            }
        }

        public static HeroSnapshot Deserialize(BinaryReader reader)
        {
            var snapshot = new HeroSnapshot
            {
                HeroId = reader.ReadUInt32(),
                Level = reader.ReadInt32(),
                HitPoints = reader.ReadInt32(),
                Gold = reader.ReadInt32()
            };

            // Pairs are read back as string then int, matching the order written in Serialize.
            int skillCount = reader.ReadInt32();
            for (int i = 0; i < skillCount; i++)
                snapshot.Skills.Add(new SkillEntry { SkillId = reader.ReadString(), Value = reader.ReadInt32() });

            return snapshot;
        }

        public struct SkillEntry
        {
            public string SkillId;
            public int Value;
        }
    }

    /// <summary>
    /// Manager for hero snapshots, keyed by hero id
    /// </summary>
    public static class HeroSnapshotManager
    {
        /// <summary>
        /// Shared static store: one entry per hero id, kept for the life of the process.
        /// </summary>
        private static Dictionary<uint, HeroSnapshot> _snapshots = new Dictionary<uint, HeroSnapshot>();

        /// <summary>
        /// Save the main hero's state
        /// </summary>
        public static void SaveMainHero()
        {
            var snapshot = HeroSnapshot.FromHero(Hero.MainHero);
            if (snapshot != null)
            {
                // Indexer assignment replaces any earlier snapshot for the same hero id.
                _snapshots[snapshot.HeroId] = snapshot;
            }
        }

        /// <summary>
        /// Load and restore the main hero's state
        /// </summary>
        public static bool LoadMainHero()
        {
            if (Hero.MainHero == null) return false;

            // The lookup uses the main hero's current id, so a snapshot is found only if it was
            // saved under the same id.
            if (_snapshots.TryGetValue(Hero.MainHero.Id.InternalValue, out var snapshot))
            {
                return snapshot.ApplyToHero(Hero.MainHero);
            }

            Debug.Print("[HeroSnapshot] No snapshot found for main hero");
            return false;
        }

        public static byte[] SerializeAll()
        {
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

        public static void DeserializeAll(byte[] data)
        {
            // Clearing first makes the loaded data replace the store instead of merging with it.
            // If reading throws partway, the store keeps only the entries read before the failure.
            _snapshots.Clear();
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var snapshot = HeroSnapshot.Deserialize(reader);
                    // If the data holds the same hero id twice, the later entry wins.
                    _snapshots[snapshot.HeroId] = snapshot;
                }
            }
            Debug.Print($"[HeroSnapshot] Loaded {_snapshots.Count} hero snapshots");
        }

        /// <summary>
        /// The number of distinct hero ids currently stored.
        /// </summary>
        public static int Count => _snapshots.Count;
    }
}
