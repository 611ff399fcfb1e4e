// Stand-in for the game's API (the game's data loading and TaleWorlds.SaveSystem): builds a new
// campaign's world from world.json and writes and reads save files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace TaleWorlds.SaveSystem
{
    public class SaveGameFileInfo
    {
        internal SaveGameFileInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class LoadResult
    {
        internal CampaignSystem.WorldLoader.SaveData Data { get; set; }
    }

    public static class MBSaveLoad
    {
        internal static string SavePath => Path.Combine(BasePath.Name, "Saves");

        /// <summary>The save files, newest first.</summary>
        public static SaveGameFileInfo[] GetSaveFiles(Func<SaveGameFileInfo, bool> condition = null)
        {
            // In this stub, saves are the .sav files in a Saves folder under BasePath.Name and
            // carry only their name; the game's SaveGameFileInfo also holds the save's metadata.
            if (!Directory.Exists(SavePath)) return Array.Empty<SaveGameFileInfo>();
            return new DirectoryInfo(SavePath).GetFiles("*.sav").OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new SaveGameFileInfo(Path.GetFileNameWithoutExtension(f.Name)))
                .Where(s => condition == null || condition(s)).ToArray();
        }

        /// <summary>Reads a save file back; null when it is missing or unreadable.</summary>
        public static LoadResult LoadSaveGameData(string saveName)
        {
            try
            {
                // This stub reads the save as JSON holding only the data that WorldLoader.Apply
                // puts onto a new world; the game's saves use its own binary format and load a
                // whole game.
                var json = File.ReadAllText(Path.Combine(SavePath, saveName + ".sav"));
                return new LoadResult { Data = JsonSerializer.Deserialize<CampaignSystem.WorldLoader.SaveData>(json, CampaignSystem.WorldLoader.Json) };
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}

namespace TaleWorlds.CampaignSystem
{
    internal static class WorldLoader
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        internal class WorldData
        {
            public List<ObjectData> Skills;
            public List<ObjectData> ItemCategories;
            public List<ObjectData> Items;
            public List<CultureData> Cultures;
            public List<TroopData> Troops;
            public List<KingdomData> Kingdoms;
            public List<ClanData> Clans;
            public List<HeroData> Heroes;
            public List<SettlementData> Settlements;
            public List<PartyData> Parties;
            public string PlayerClan;
            public string MainHero;
            public string MainParty;
        }

        internal class ObjectData
        {
            public string Id;
            public string Name;
            public string Category;
            public int Value;
        }

        internal class CultureData
        {
            public string Id;
            public string Name;
            public bool Bandit;
            public string BasicTroop;
            public string LordTemplate;
            public Dictionary<string, int> PartyTemplate;
        }

        internal class TroopData
        {
            public string Id;
            public string Name;
            public string Culture;
            public int Tier;
            public FormationClass Formation;
            public Occupation Occupation = Occupation.Soldier;
        }

        internal class KingdomData
        {
            public string Id;
            public string Name;
            public List<string> Wars;
        }

        internal class ClanData
        {
            public string Id;
            public string Name;
            public string Culture;
            public string Kingdom;
            public bool Minor;
        }

        internal class HeroData
        {
            public string Id;
            public string Name;
            public string Clan;
            public string Culture;
            public int Gold;
            public int Level = 1;
            public int Age = 30;
            public bool Female;
            public Dictionary<string, int> Skills;
        }

        internal class SettlementData
        {
            public string Id;
            public string Name;
            public string Kind;
            public string Culture;
            public string Owner;
            public float X;
            public float Y;
            public int Gold;
            public float Prosperity;
            public float Food;
            public float Loyalty;
            public float Security;
            public float Militia;
            /// <summary>Per item category: stock, supply, demand.</summary>
            public Dictionary<string, float[]> Market;
        }

        internal class PartyData
        {
            public string Id;
            public string Name;
            public string Kind;
            public string Leader;
            public string Clan;
            public float X;
            public float Y;
            public Dictionary<string, int> Troops;
        }

        internal class SaveData
        {
            public double Hours;
            public string MainHeroCulture;
            public List<PartySave> Parties = new List<PartySave>();
            public List<HeroSave> Heroes = new List<HeroSave>();
            public List<TownSave> Towns = new List<TownSave>();
        }

        internal class PartySave
        {
            public string Id;
            public float X;
            public float Y;
            public bool Active;
            public List<int[]> Troops = new List<int[]>();
            public List<string> TroopIds = new List<string>();
        }

        internal class HeroSave
        {
            public string Id;
            public int Gold;
            public int HitPoints;
            public int Level;
        }

        internal class TownSave
        {
            public string Id;
            public int Gold;
            public float Prosperity;
            public float Food;
        }

        /// <summary>Fills a new campaign with the world of world.json; ids follow the file's order.</summary>
        internal static void Build(Campaign campaign)
        {
            // The game builds a campaign from its modules' XML data; this stub builds the whole
            // world from one world.json under BasePath.Name.
            var data = JsonSerializer.Deserialize<WorldData>(File.ReadAllText(Path.Combine(BasePath.Name, "world.json")), Json);
            var objects = new MBObjectManager();
            MBObjectManager.Instance = objects;
            campaign.CurrentHours = 0;

            foreach (var s in data.Skills) objects.Register(new SkillObject { Name = new TextObject(s.Name) }, s.Id);
            foreach (var c in data.ItemCategories) objects.Register(new ItemCategory { BaseValue = c.Value }, c.Id);
            foreach (var i in data.Items)
            {
                objects.Register(new ItemObject { ItemCategory = objects.GetObject<ItemCategory>(i.Category), Value = i.Value }, i.Id);
            }
            foreach (var c in data.Cultures) objects.Register(new CultureObject { Name = new TextObject(c.Name), IsBandit = c.Bandit }, c.Id);
            foreach (var t in data.Troops)
            {
                objects.Register(new CharacterObject
                {
                    Name = new TextObject(t.Name),
                    Culture = objects.GetObject<CultureObject>(t.Culture),
                    Tier = t.Tier,
                    DefaultFormationClass = t.Formation,
                    Occupation = t.Occupation
                }, t.Id);
            }
            foreach (var c in data.Cultures)
            {
                var culture = objects.GetObject<CultureObject>(c.Id);
                culture.BasicTroop = objects.GetObject<CharacterObject>(c.BasicTroop);
                if (c.LordTemplate != null) culture.LordTemplates = new List<CharacterObject> { objects.GetObject<CharacterObject>(c.LordTemplate) };
                var template = objects.Register(new PartyTemplateObject(), c.Id + "_template");
                foreach (var stack in c.PartyTemplate ?? new Dictionary<string, int>())
                    template.Stacks.Add((objects.GetObject<CharacterObject>(stack.Key), stack.Value));
                culture.DefaultPartyTemplate = template;
            }
            foreach (var k in data.Kingdoms) objects.Register(new Kingdom(), k.Id);
            foreach (var k in data.Kingdoms)
            {
                var kingdom = objects.GetObject<Kingdom>(k.Id);
                foreach (var enemy in k.Wars ?? new List<string>())
                {
                    var other = objects.GetObject<Kingdom>(enemy);
                    kingdom.Wars.Add(other);
                    other.Wars.Add(kingdom);
                }
            }
            foreach (var c in data.Clans)
            {
                var clan = Clan.CreateClan(c.Id);
                clan.ChangeClanName(new TextObject(c.Name), new TextObject(c.Name));
                clan.Culture = objects.GetObject<CultureObject>(c.Culture);
                clan.Kingdom = c.Kingdom == null ? null : objects.GetObject<Kingdom>(c.Kingdom);
                clan.IsMinorFaction = c.Minor;
                clan.Banner = Banner.CreateRandomClanBanner(clan.Id.GetHashCode());
            }
            foreach (var h in data.Heroes)
            {
                var clan = objects.GetObject<Clan>(h.Clan);
                var hero = CreateHero(h.Id, h.Name, h.Culture == null ? null : objects.GetObject<CultureObject>(h.Culture), clan);
                hero.ChangeHeroGold(h.Gold);
                hero.Level = h.Level;
                hero.Age = h.Age;
                hero.IsFemale = h.Female;
                hero.StaticBodyProperties = new StaticBodyProperties { KeyPart1 = (ulong)h.Id.GetHashCode() * 2654435761UL, KeyPart2 = (ulong)h.Name.Length * 40503UL };
                foreach (var skill in h.Skills ?? new Dictionary<string, int>()) hero.SetSkillValue(objects.GetObject<SkillObject>(skill.Key), skill.Value);
                if (clan != null && clan.Leader == null) clan.SetLeader(hero);
            }
            foreach (var s in data.Settlements)
            {
                var settlement = objects.Register(new Settlement
                {
                    Name = new TextObject(s.Name),
                    Kind = s.Kind,
                    Culture = objects.GetObject<CultureObject>(s.Culture),
                    OwnerClan = objects.GetObject<Clan>(s.Owner),
                    Militia = s.Militia,
                    GetPosition2D = new Vec2(s.X, s.Y)
                }, s.Id);
                if (settlement.IsTown)
                {
                    var town = new Town { Settlement = settlement, Prosperity = s.Prosperity, FoodStocks = s.Food, Loyalty = s.Loyalty, Security = s.Security };
                    town.ChangeGold(s.Gold);
                    town.MarketData.Goods = settlement.ItemRoster;
                    foreach (var entry in s.Market ?? new Dictionary<string, float[]>())
                    {
                        var category = objects.GetObject<ItemCategory>(entry.Key);
                        var item = objects.GetObjectTypeList<ItemObject>().First(i => i.ItemCategory == category);
                        settlement.ItemRoster.AddToCounts(new EquipmentElement(item), (int)entry.Value[0]);
                        town.MarketData.Categories[category] = new ItemData { Supply = entry.Value[1], Demand = entry.Value[2] };
                    }
                    settlement.Town = town;
                }
                campaign.Settlements.Add(settlement);
            }
            foreach (var p in data.Parties)
            {
                var leader = p.Leader == null ? null : objects.GetObject<Hero>(p.Leader);
                var clan = objects.GetObject<Clan>(p.Clan ?? leader?.Clan?.StringId ?? "");
                var party = CreateParty(p.Id, new TextObject(p.Name), clan, new Vec2(p.X, p.Y));
                party.IsLordParty = p.Kind == "lord" || p.Kind == "main";
                party.IsBandit = p.Kind == "bandit";
                if (leader != null)
                {
                    party.LeaderHero = leader;
                    leader.PartyBelongedTo = party;
                    party.MemberRoster.AddToCounts(leader.CharacterObject, 1, true);
                }
                foreach (var troop in p.Troops ?? new Dictionary<string, int>())
                    party.MemberRoster.AddToCounts(objects.GetObject<CharacterObject>(troop.Key), troop.Value);
            }
            campaign.PlayerClan = objects.GetObject<Clan>(data.PlayerClan);
            campaign.MainHero = objects.GetObject<Hero>(data.MainHero);
            campaign.MainParty = objects.GetObject<MobileParty>(data.MainParty);
        }

        internal static Hero CreateHero(string id, string name, CultureObject culture, Clan clan)
        {
            var objects = MBObjectManager.Instance;
            var hero = objects.Register(new Hero(), id);
            hero.Culture = culture;
            hero.Clan = clan;
            hero.CharacterObject = objects.Register(new CharacterObject { HeroObject = hero, Culture = culture, Tier = 6, Occupation = Occupation.Lord }, id);
            hero.SetName(new TextObject(name), new TextObject(name));
            Campaign.Current.AliveHeroes.Add(hero);
            return hero;
        }

        internal static MobileParty CreateParty(string id, TextObject name, Clan clan, Vec2 position)
        {
            var party = MBObjectManager.Instance.Register(new MobileParty { Name = name, ActualClan = clan }, id);
            party.Position = new CampaignVec2(position, true);
            lock (Campaign.Current.Sync) Campaign.Current.Parties.Add(party);
            return party;
        }

        /// <summary>Writes the state that changes while playing, keyed by object id, to Saves/name.sav.</summary>
        internal static void Save(Campaign campaign, string saveName)
        {
            // The game's save system stores the whole campaign. This stub stores only the elapsed
            // hours and the main hero's culture, each party's position, active flag and non-hero
            // troops, each hero's gold, hit points and level, and each town's gold, prosperity and
            // food. Everything else comes back as world.json has it.
            var save = new SaveData { Hours = campaign.CurrentHours, MainHeroCulture = campaign.MainHero?.Culture?.StringId };
            foreach (var party in campaign.PartiesCopy())
            {
                var entry = new PartySave { Id = party.StringId, X = party.GetPosition2D.x, Y = party.GetPosition2D.y, Active = party.IsActive };
                foreach (var e in party.MemberRoster.GetTroopRoster().Where(e => !e.Character.IsHero))
                {
                    entry.TroopIds.Add(e.Character.StringId);
                    entry.Troops.Add(new[] { e.Number, e.WoundedNumber, e.Xp });
                }
                save.Parties.Add(entry);
            }
            foreach (var hero in campaign.AliveHeroes)
                save.Heroes.Add(new HeroSave { Id = hero.StringId, Gold = hero.Gold, HitPoints = hero.HitPoints, Level = hero.Level });
            foreach (var town in Town.AllTowns)
                save.Towns.Add(new TownSave { Id = town.Settlement.StringId, Gold = town.Gold, Prosperity = town.Prosperity, Food = town.FoodStocks });
            Directory.CreateDirectory(MBSaveLoad.SavePath);
            File.WriteAllText(Path.Combine(MBSaveLoad.SavePath, saveName + ".sav"), JsonSerializer.Serialize(save, Json));
        }

        /// <summary>Puts a save's state onto a freshly built world; objects made after the start are not in it.</summary>
        internal static void Apply(Campaign campaign, LoadResult loadResult)
        {
            var save = loadResult.Data;
            var objects = MBObjectManager.Instance;
            campaign.CurrentHours = save.Hours;
            if (save.MainHeroCulture != null && campaign.MainHero != null) campaign.MainHero.Culture = objects.GetObject<CultureObject>(save.MainHeroCulture);
            foreach (var p in save.Parties)
            {
                var party = objects.GetObject<MobileParty>(p.Id);
                if (party == null) continue;
                party.Position = new CampaignVec2(new Vec2(p.X, p.Y), true);
                foreach (var e in party.MemberRoster.GetTroopRoster().Where(e => !e.Character.IsHero)) party.MemberRoster.AddToCounts(e.Character, -e.Number);
                for (int i = 0; i < p.TroopIds.Count; i++)
                {
                    var troop = objects.GetObject<CharacterObject>(p.TroopIds[i]);
                    if (troop != null) party.MemberRoster.AddToCounts(troop, p.Troops[i][0], false, p.Troops[i][1], p.Troops[i][2]);
                }
                if (!p.Active) Actions.DestroyPartyAction.Apply(null, party);
            }
            foreach (var h in save.Heroes)
            {
                var hero = objects.GetObject<Hero>(h.Id);
                if (hero == null) continue;
                hero.ChangeHeroGold(h.Gold - hero.Gold);
                hero.HitPoints = h.HitPoints;
                hero.Level = h.Level;
            }
            foreach (var t in save.Towns)
            {
                var town = objects.GetObject<Settlement>(t.Id)?.Town;
                if (town == null) continue;
                town.ChangeGold(t.Gold - town.Gold);
                town.Prosperity = t.Prosperity;
                town.FoodStocks = t.Food;
            }
        }
    }
}
