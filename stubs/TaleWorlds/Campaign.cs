// Stand-in for the game's API (TaleWorlds.CampaignSystem): the campaign, its time, factions, heroes
// and events; only the members the mod calls, plus what the stand-in needs to run them.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public enum CampaignGameMode
    {
        Tutorial,
        Campaign
    }

    public enum CampaignTimeControlMode
    {
        Stop,
        UnstoppablePlay,
        FastForwardStop
    }

    public struct CampaignTime
    {
        private readonly double _hours;

        private CampaignTime(double hours)
        {
            _hours = hours;
        }

        public static CampaignTime Now => new CampaignTime(Campaign.Current?.CurrentHours ?? 0);

        public static CampaignTime Hours(float valueInHours) => new CampaignTime(valueInHours);

        public double ToHours => _hours;
    }

    public struct CampaignVec2
    {
        public float X;
        public float Y;
        public bool IsOnLand;

        public CampaignVec2(Vec2 position, bool isOnLand)
        {
            X = position.x;
            Y = position.y;
            IsOnLand = isOnLand;
        }

        internal Vec2 ToVec2() => new Vec2(X, Y);
    }

    public interface IFaction
    {
        bool IsAtWarWith(IFaction other);
    }

    public class Kingdom : MBObjectBase, IFaction
    {
        internal readonly HashSet<Kingdom> Wars = new HashSet<Kingdom>();

        public bool IsAtWarWith(IFaction other)
        {
            // War is read from the Wars set, and every bandit clan counts as an enemy; the game
            // keeps war stances in its faction manager instead.
            if (other is Clan clan) return clan.IsBanditFaction || (clan.Kingdom != null && Wars.Contains(clan.Kingdom));
            return other is Kingdom kingdom && Wars.Contains(kingdom);
        }
    }

    public class Clan : MBObjectBase, IFaction
    {
        public static Clan PlayerClan => Campaign.Current?.PlayerClan;

        public TextObject Name { get; private set; }
        public TextObject InformalName { get; private set; }
        public CultureObject Culture { get; set; }
        public Banner Banner { get; set; }
        public Hero Leader { get; private set; }
        public Kingdom Kingdom { get; internal set; }
        public bool IsMinorFaction { get; internal set; }
        public Settlement HomeSettlement { get; set; }
        public int Gold => Campaign.Current.AliveHeroes.Where(h => h.Clan == this).Sum(h => h.Gold);
        internal bool IsBanditFaction => Culture != null && Culture.IsBandit;

        public static Clan CreateClan(string stringId)
        {
            var clan = MBObjectManager.Instance.Register(new Clan(), stringId);
            Campaign.Current.Clans.Add(clan);
            return clan;
        }

        public void ChangeClanName(TextObject name, TextObject informalName)
        {
            Name = name;
            InformalName = informalName;
        }

        public void SetLeader(Hero leader)
        {
            Leader = leader;
        }

        public bool IsAtWarWith(IFaction other)
        {
            // A clan outside a kingdom is at war only with bandit clans, a bandit clan is at war
            // with every other faction, and a null faction gives false; the game reads stances
            // from its faction manager.
            if (other == null || other == (IFaction)this) return false;
            if (IsBanditFaction) return true;
            if (other is Clan clan && clan.IsBanditFaction) return true;
            if (Kingdom != null) return Kingdom.IsAtWarWith(other);
            return false;
        }
    }

    public class CultureObject : MBObjectBase
    {
        public TextObject Name { get; internal set; }
        public bool IsBandit { get; internal set; }
        public CharacterObject BasicTroop { get; internal set; }
        public PartyTemplateObject DefaultPartyTemplate { get; internal set; }
        public IEnumerable<CharacterObject> LordTemplates { get; internal set; } = new List<CharacterObject>();
    }

    /// <summary>The troops a new party of a culture starts with.</summary>
    public class PartyTemplateObject : MBObjectBase
    {
        internal readonly List<(CharacterObject Troop, int Count)> Stacks = new List<(CharacterObject, int)>();
    }

    public class CharacterObject : BasicCharacterObject
    {
        public bool IsHero => HeroObject != null;
        internal Hero HeroObject { get; set; }
        public Occupation Occupation { get; internal set; }
        public int Tier { get; internal set; }
        public CultureObject Culture { get; internal set; }
        public FormationClass DefaultFormationClass { get; internal set; }
    }

    public class HeroDeveloper
    {
        /// <summary>
        /// Does nothing in this stub, while the game's version prepares the hero's development
        /// data.
        /// </summary>
        public void InitializeHeroDeveloper()
        {
        }
    }

    public class Hero : MBObjectBase
    {
        public enum CharacterStates
        {
            NotSpawned,
            Active,
            Prisoner,
            Fugitive,
            Dead
        }

        private readonly Dictionary<SkillObject, int> _skills = new Dictionary<SkillObject, int>();

        public static Hero MainHero => Campaign.Current?.MainHero;
        public static IEnumerable<Hero> AllAliveHeroes => Campaign.Current?.AliveHeroes.ToList() ?? new List<Hero>();

        public TextObject Name { get; private set; }
        public CultureObject Culture { get; set; }
        public Clan Clan { get; internal set; }
        public CharacterObject CharacterObject { get; internal set; }
        public HeroDeveloper HeroDeveloper { get; } = new HeroDeveloper();
        public int Gold { get; private set; }
        public int Level { get; set; } = 1;
        public int HitPoints { get; set; } = 100;
        /// <summary>
        /// Fixed at 100 in this stub; the game derives it from the hero's character.
        /// </summary>
        public int MaxHitPoints => 100;
        public bool IsWounded => HitPoints <= 20;
        public CharacterStates HeroState { get; private set; } = CharacterStates.Active;
        public bool IsDead => HeroState == CharacterStates.Dead;
        public bool IsAlive => !IsDead;
        public int Age { get; internal set; } = 30;
        public bool IsFemale { get; set; }
        public StaticBodyProperties StaticBodyProperties { get; set; }
        public MobileParty PartyBelongedTo { get; internal set; }
        public Settlement StayingInSettlement { get; internal set; }
        public PartyBase PartyBelongedToAsPrisoner { get; internal set; }

        public BodyProperties BodyProperties => new BodyProperties
        {
            Age = Age,
            Weight = 0.5f,
            Build = 0.5f,
            StaticProperties = StaticBodyProperties
        };

        /// <summary>
        /// firstName is ignored in this stub, unlike the game, where the hero keeps it as its first
        /// name.
        /// </summary>
        public void SetName(TextObject fullName, TextObject firstName)
        {
            Name = fullName;
            if (CharacterObject != null) CharacterObject.Name = fullName;
        }

        public void ChangeState(CharacterStates state)
        {
            HeroState = state;
        }

        public void ChangeHeroGold(int changeAmount)
        {
            Gold = Math.Max(0, Gold + changeAmount);
        }

        /// <summary>
        /// addXp is ignored here, unlike the game, which can grant experience; hit points rise
        /// capped at MaxHitPoints, so 90 healed by 30 ends at 100.
        /// </summary>
        public void Heal(int healAmount, bool addXp = false)
        {
            HitPoints = Math.Min(MaxHitPoints, HitPoints + healAmount);
        }

        public int GetSkillValue(SkillObject skill) => _skills.TryGetValue(skill, out int value) ? value : 0;

        public void SetSkillValue(SkillObject skill, int value)
        {
            _skills[skill] = value;
        }

        public override string ToString() => Name?.ToString() ?? StringId;
    }

    public static class HeroCreator
    {
        /// <summary>A new hero made from a template troop, born in the given settlement.</summary>
        public static Hero CreateSpecialHero(CharacterObject template, Settlement bornSettlement = null, Clan faction = null, Clan supporterOfClan = null, int age = -1)
        {
            // supporterOfClan is ignored in this stub, while the game uses it to make the hero a
            // supporter of that clan.
            var campaign = Campaign.Current;
            string id = (template?.StringId ?? "hero") + "_" + campaign.AliveHeroes.Count + "_" + MBRandom.RandomInt(100000);
            var hero = WorldLoader.CreateHero(id, template?.Name?.ToString() ?? "Hero", template?.Culture ?? faction?.Culture, faction);
            if (age > 0) hero.Age = age;
            hero.StayingInSettlement = bornSettlement;
            return hero;
        }
    }

    public class MbEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> _listeners = new List<Action<T1, T2>>();

        /// <summary>
        /// owner is ignored in this stub, so listeners cannot be cleared by owner as the game
        /// allows.
        /// </summary>
        public void AddNonSerializedListener(object owner, Action<T1, T2> action) => _listeners.Add(action);

        internal void Invoke(T1 a, T2 b)
        {
            foreach (var listener in _listeners.ToList()) listener(a, b);
        }
    }

    public class MbEvent<T1, T2, T3>
    {
        private readonly List<Action<T1, T2, T3>> _listeners = new List<Action<T1, T2, T3>>();

        public void AddNonSerializedListener(object owner, Action<T1, T2, T3> action) => _listeners.Add(action);

        internal void Invoke(T1 a, T2 b, T3 c)
        {
            foreach (var listener in _listeners.ToList()) listener(a, b, c);
        }
    }

    /// <summary>The events of the running campaign.</summary>
    public static class CampaignEvents
    {
        public static MbEvent<MobileParty, Settlement, Hero> SettlementEntered => Campaign.Current.SettlementEnteredEvent;
        public static MbEvent<MobileParty, Settlement> OnSettlementLeftEvent => Campaign.Current.SettlementLeftEvent;
    }

    public interface IDataStore
    {
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();
        public abstract void SyncData(IDataStore dataStore);
    }

    public class CampaignGameStarter : IGameStarter
    {
        internal readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();

        public void AddBehavior(CampaignBehaviorBase campaignBehavior)
        {
            Behaviors.Add(campaignBehavior);
        }
    }

    public class Army
    {
        public Hero ArmyOwner { get; internal set; }
    }

    /// <summary>Writes the campaign's state to a save file under the game root.</summary>
    public class SaveHandler
    {
        public void SaveAs(string saveName)
        {
            WorldLoader.Save(Campaign.Current, saveName);
        }
    }

    public class GameModels
    {
        public DefaultCombatSimulationModel CombatSimulationModel { get; } = new DefaultCombatSimulationModel();
        public DefaultMapDistanceModel MapDistanceModel { get; } = new DefaultMapDistanceModel();
        public DefaultMapWeatherModel MapWeatherModel { get; } = new DefaultMapWeatherModel();
        public DefaultMilitaryPowerModel MilitaryPowerModel { get; } = new DefaultMilitaryPowerModel();
    }

    public class Campaign
    {
        private CampaignTimeControlMode _timeControlMode = CampaignTimeControlMode.Stop;
        private bool _timeControlModeLocked;

        /// <summary>Campaign hours that pass in one real second while time runs.</summary>
        internal const float HoursPerSecond = 1f;

        public static Campaign Current { get; internal set; }

        /// <summary>
        /// gameMode is ignored here, unlike the game's campaign, which stores it.
        /// </summary>
        public Campaign(CampaignGameMode gameMode)
        {
        }

        public IMapSceneCreator MapSceneCreator { get; set; }
        internal IMapScene MapScene { get; set; }
        public MBObjectManager ObjectManager => MBObjectManager.Instance;
        public SaveHandler SaveHandler { get; } = new SaveHandler();
        public MapEventManager MapEventManager { get; } = new MapEventManager();
        public GameModels Models { get; } = new GameModels();

        public CampaignTimeControlMode TimeControlMode
        {
            get => _timeControlMode;
            set
            {
                if (!_timeControlModeLocked) _timeControlMode = value;
            }
        }

        public void SetTimeControlModeLock(bool isLocked)
        {
            _timeControlModeLocked = isLocked;
        }

        // The world, as built by WorldLoader. Lists are copied when read from another thread.
        internal readonly object Sync = new object();
        internal double CurrentHours;
        internal Hero MainHero;
        internal Clan PlayerClan;
        internal MobileParty MainParty;
        internal readonly List<Clan> Clans = new List<Clan>();
        internal readonly List<Hero> AliveHeroes = new List<Hero>();
        internal readonly List<Settlement> Settlements = new List<Settlement>();
        internal readonly List<MobileParty> Parties = new List<MobileParty>();
        internal readonly MbEvent<MobileParty, Settlement, Hero> SettlementEnteredEvent = new MbEvent<MobileParty, Settlement, Hero>();
        internal readonly MbEvent<MobileParty, Settlement> SettlementLeftEvent = new MbEvent<MobileParty, Settlement>();

        internal List<MobileParty> PartiesCopy()
        {
            lock (Sync) return new List<MobileParty>(Parties);
        }

        /// <summary>One frame: campaign time runs unless stopped, parties think and move.</summary>
        internal void Tick(float realDt)
        {
            if (TimeControlMode == CampaignTimeControlMode.Stop) return;
            float hours = realDt * HoursPerSecond;
            CurrentHours += hours;
            foreach (var party in PartiesCopy())
            {
                if (!party.IsActive) continue;
                party.OnAiTick();
                party.TickMovement(hours);
            }
        }
    }

    public class MapEventManager
    {
    }
}

namespace TaleWorlds.CampaignSystem.Map
{
    public struct MapPatchData
    {
    }

    public interface IMapScene
    {
        void Load();
        PathFaceRecord GetFaceIndex(in CampaignVec2 vec2);
        TerrainType GetTerrainTypeAtPosition(in CampaignVec2 vec2);
        List<TerrainType> GetEnvironmentTerrainTypes(in CampaignVec2 vec2);
        List<TerrainType> GetEnvironmentTerrainTypesCount(in CampaignVec2 vec2, out TerrainType currentPositionTerrainType);
        MapPatchData GetMapPatchAtPosition(in CampaignVec2 position);
        CampaignVec2 GetNearestFaceCenterForPosition(in CampaignVec2 vec2, int[] excludedFaceIds);
        CampaignVec2 GetAccessiblePointNearPosition(in CampaignVec2 vec2, float radius);
        bool GetHeightAtPoint(in CampaignVec2 point, ref float height);
        void AddNewEntityToMapScene(string entityId, in CampaignVec2 position);
    }

    public interface IMapSceneCreator
    {
        IMapScene CreateMapScene();
    }
}

namespace TaleWorlds.CampaignSystem.GameMenus
{
    // The game's menus are drawn by its renderer; the mod only imports the namespace.
    internal static class GameMenusNamespace
    {
    }
}

namespace TaleWorlds.CampaignSystem.Conversation
{
    // The game's conversations are drawn by its renderer; the mod only imports the namespace.
    internal static class ConversationNamespace
    {
    }
}
