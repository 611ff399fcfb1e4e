// Stand-in for the game's API (TaleWorlds.CampaignSystem.Party, .Roster, .PartyComponents, .Actions):
// parties, their rosters and movement; only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Roster
{
    public struct TroopRosterElement
    {
        public CharacterObject Character;
        public int Number;
        public int WoundedNumber;
        public int Xp;
    }

    public class TroopRoster
    {
        private readonly List<TroopRosterElement> _elements = new List<TroopRosterElement>();

        public int Count => _elements.Count;
        public int TotalManCount => _elements.Sum(e => e.Number);

        public TroopRosterElement GetElementCopyAtIndex(int index) => _elements[index];

        public MBList<TroopRosterElement> GetTroopRoster() => new MBList<TroopRosterElement>(_elements);

        /// <summary>Adds (or with a negative count removes) troops; an emptied stack is dropped.</summary>
        public int AddToCounts(CharacterObject character, int count, bool insertAtFront = false, int woundedCount = 0, int xpChange = 0)
        {
            int index = _elements.FindIndex(e => e.Character == character);
            if (index < 0)
            {
                if (count <= 0) return -1;
                var element = new TroopRosterElement { Character = character };
                if (insertAtFront) _elements.Insert(0, element); else _elements.Add(element);
                index = insertAtFront ? 0 : _elements.Count - 1;
            }
            var e = _elements[index];
            e.Number = Math.Max(0, e.Number + count);
            e.WoundedNumber = Math.Min(e.Number, Math.Max(0, e.WoundedNumber + woundedCount));
            e.Xp = Math.Max(0, e.Xp + xpChange);
            if (e.Number == 0)
            {
                _elements.RemoveAt(index);
                return -1;
            }
            _elements[index] = e;
            return index;
        }

        public void RemoveTroop(CharacterObject troop, int numberToRemove = 1)
        {
            AddToCounts(troop, -numberToRemove);
        }
    }

    public struct ItemRosterElement
    {
        public EquipmentElement EquipmentElement;
        public int Amount;
    }

    public class ItemRoster
    {
        private readonly List<ItemRosterElement> _elements = new List<ItemRosterElement>();

        public int Count => _elements.Count;

        public ItemRosterElement GetElementCopyAtIndex(int index) => _elements[index];

        public void Clear() => _elements.Clear();

        public int AddToCounts(EquipmentElement rosterElement, int number)
        {
            int index = _elements.FindIndex(e => e.EquipmentElement.Item == rosterElement.Item && e.EquipmentElement.ItemModifier == rosterElement.ItemModifier);
            if (index < 0)
            {
                if (number <= 0) return -1;
                _elements.Add(new ItemRosterElement { EquipmentElement = rosterElement });
                index = _elements.Count - 1;
            }
            var e = _elements[index];
            e.Amount = Math.Max(0, e.Amount + number);
            if (e.Amount == 0)
            {
                _elements.RemoveAt(index);
                return -1;
            }
            _elements[index] = e;
            return index;
        }
    }

    /// <summary>The troops of a roster, one entry per man (the game's argument type; the stand-in needs no content).</summary>
    public class FlattenedTroopRoster
    {
    }
}

namespace TaleWorlds.CampaignSystem.Party
{
    public enum AiBehavior
    {
        Hold,
        GoToPoint,
        GoToSettlement,
        EngageParty
    }

    public class MobilePartyAi
    {
        internal bool DoNotMakeNewDecisions;

        public void SetDoNotMakeNewDecisions(bool doNotMakeNewDecisions)
        {
            DoNotMakeNewDecisions = doNotMakeNewDecisions;
        }
    }

    public class PartyBase
    {
        private static int _nextIndex;

        internal PartyBase(MobileParty mobileParty)
        {
            MobileParty = mobileParty;
            Index = System.Threading.Interlocked.Increment(ref _nextIndex);
        }

        public int Index { get; }
        public MobileParty MobileParty { get; }
        internal TextObject Name => MobileParty.Name;
        internal TroopRoster MemberRoster => MobileParty.MemberRoster;
    }

    public class MobileParty : MBObjectBase
    {
        public enum NavigationType
        {
            None,
            Default,
            Naval
        }

        private Vec2 _position;

        internal MobileParty()
        {
            Party = new PartyBase(this);
        }

        public static MBReadOnlyList<MobileParty> All => new MBReadOnlyList<MobileParty>(Campaign.Current?.PartiesCopy() ?? new List<MobileParty>());
        public static MobileParty MainParty => Campaign.Current?.MainParty;

        public TextObject Name { get; internal set; }
        public PartyBase Party { get; }
        public MobilePartyAi Ai { get; } = new MobilePartyAi();
        public TroopRoster MemberRoster { get; } = new TroopRoster();
        public TroopRoster PrisonRoster { get; } = new TroopRoster();
        public ItemRoster ItemRoster { get; } = new ItemRoster();
        public Hero LeaderHero { get; internal set; }
        internal Clan ActualClan { get; set; }
        public bool IsActive { get; internal set; } = true;
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// Always false in this stub; in the game this is true while the party is disbanding.
        /// </summary>
        public bool IsDisbanding => false;
        public bool IsLordParty { get; internal set; }
        public bool IsBandit { get; internal set; }
        /// <summary>
        /// Always null in this stub, so no party is ever part of an army; in the game this is the
        /// army the party has joined, if any.
        /// </summary>
        public Army Army => null;
        public MapEvent MapEvent { get; internal set; }
        public Settlement CurrentSettlement { get; internal set; }
        public float Morale { get; internal set; } = 50f;
        public float Food { get; internal set; } = 20f;
        public Vec2 Bearing { get; private set; } = new Vec2(1f, 0f);
        public AiBehavior DefaultBehavior { get; private set; } = AiBehavior.Hold;
        public CampaignVec2 TargetPosition { get; private set; }
        public MobileParty TargetParty { get; private set; }
        public Settlement TargetSettlement { get; private set; }

        public IFaction MapFaction => (IFaction)ActualClan?.Kingdom ?? ActualClan;

        /// <summary>Map units per campaign hour: slower for large parties, faster when all are mounted.</summary>
        public float Speed
        {
            // The game gets party speed from its speed model, which weighs many more factors; this
            // stub uses only head count and the share of mounted men. For example, 100 men with 50
            // mounted gives 6 - 2 + 2 * 50 / 100 = 5.
            get
            {
                var roster = MemberRoster.GetTroopRoster();
                int men = roster.Sum(e => e.Number);
                int mounted = roster.Where(e => e.Character.DefaultFormationClass == FormationClass.Cavalry || e.Character.DefaultFormationClass == FormationClass.HorseArcher).Sum(e => e.Number);
                float speed = 6f - Math.Min(3f, men * 0.02f);
                if (men > 0) speed += 2f * mounted / men;
                return speed;
            }
        }

        public Vec2 GetPosition2D => _position;

        public CampaignVec2 Position
        {
            get => new CampaignVec2(_position, true);
            set => _position = value.ToVec2();
        }

        public void SetMoveGoToPoint(CampaignVec2 point, NavigationType navigationType)
        {
            DefaultBehavior = AiBehavior.GoToPoint;
            TargetPosition = point;
            TargetParty = null;
            TargetSettlement = null;
        }

        public void SetMoveEngageParty(MobileParty party, NavigationType navigationType)
        {
            DefaultBehavior = AiBehavior.EngageParty;
            TargetParty = party;
            TargetSettlement = null;
            TargetPosition = party.Position;
        }

        internal void SetMoveGoToSettlement(Settlement settlement)
        {
            DefaultBehavior = AiBehavior.GoToSettlement;
            TargetSettlement = settlement;
            TargetParty = null;
            TargetPosition = new CampaignVec2(settlement.GetPosition2D, true);
        }

        internal void SetMoveModeHold()
        {
            DefaultBehavior = AiBehavior.Hold;
            TargetParty = null;
            TargetSettlement = null;
        }

        /// <summary>
        /// The party's own decision: a party free to decide and with nothing to do picks a plain
        /// goal, a town for a lord's party and a nearby point for anyone else.
        /// </summary>
        public void OnAiTick()
        {
            // The game's party AI weighs many possible actions; this stub does something only for
            // an idle party that is free to decide, not the main party and not in a settlement,
            // and only in about 5 of 100 calls. A lord's party is then sent to a random town, and
            // any other party to a random point up to 30 units away on each axis.
            if (Ai.DoNotMakeNewDecisions || this == MainParty || DefaultBehavior != AiBehavior.Hold || CurrentSettlement != null) return;
            if (MBRandom.RandomInt(100) >= 5) return;
            if (IsLordParty)
            {
                var towns = Settlement.All.Where(s => s.IsTown).ToList();
                if (towns.Count > 0) SetMoveGoToSettlement(towns[MBRandom.RandomInt(towns.Count)]);
            }
            else
            {
                var goal = new Vec2(_position.x + MBRandom.RandomInt(-30, 31), _position.y + MBRandom.RandomInt(-30, 31));
                SetMoveGoToPoint(new CampaignVec2(goal, true), NavigationType.Default);
            }
        }

        /// <summary>Moves toward the current target at the party's speed.</summary>
        internal void TickMovement(float hours)
        {
            // The game moves parties along paths over its map; this stub moves them in a straight
            // line toward the target.
            if (DefaultBehavior == AiBehavior.Hold || CurrentSettlement != null || MapEvent != null) return;
            Vec2 target = DefaultBehavior == AiBehavior.EngageParty && TargetParty != null ? TargetParty.GetPosition2D : TargetPosition.ToVec2();
            float dx = target.x - _position.x, dy = target.y - _position.y;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            float step = Speed * hours;
            if (distance > 0f) Bearing = new Vec2(dx / distance, dy / distance);
            if (distance <= step)
            {
                _position = target;
                if (DefaultBehavior != AiBehavior.EngageParty) SetMoveModeHold();
            }
            else
            {
                _position = new Vec2(_position.x + dx / distance * step, _position.y + dy / distance * step);
            }
        }

        public override string ToString() => Name?.ToString() ?? StringId;
    }
}

namespace TaleWorlds.CampaignSystem.Party.PartyComponents
{
    public static class LordPartyComponent
    {
        /// <summary>A lord's party led by the hero, filled from its culture's default party template.</summary>
        public static MobileParty CreateLordParty(string stringId, Hero hero, CampaignVec2 position, float spawnRadius, Settlement spawnSettlement, Hero partyLeader)
        {
            // This stub places the party exactly at the position, and spawnRadius, spawnSettlement
            // and hero go unused; the game uses them to set up where the party appears.
            var party = WorldLoader.CreateParty(stringId, new TextObject(partyLeader.Name + "'s Party"), partyLeader.Clan, position.ToVec2());
            party.IsLordParty = true;
            party.LeaderHero = partyLeader;
            partyLeader.PartyBelongedTo = party;
            party.MemberRoster.AddToCounts(partyLeader.CharacterObject, 1, true);
            var template = (partyLeader.Culture ?? partyLeader.Clan?.Culture)?.DefaultPartyTemplate;
            if (template != null)
            {
                foreach (var (troop, count) in template.Stacks) party.MemberRoster.AddToCounts(troop, count);
            }
            return party;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class EnterSettlementAction
    {
        public static void ApplyForParty(MobileParty mobileParty, Settlement settlement)
        {
            mobileParty.Position = new CampaignVec2(settlement.GetPosition2D, true);
            mobileParty.CurrentSettlement = settlement;
            mobileParty.SetMoveModeHold();
            if (mobileParty.LeaderHero != null) mobileParty.LeaderHero.StayingInSettlement = settlement;
            Campaign.Current.SettlementEnteredEvent.Invoke(mobileParty, settlement, mobileParty.LeaderHero);
        }
    }

    internal static class LeaveSettlementAction
    {
        public static void ApplyForParty(MobileParty mobileParty)
        {
            var settlement = mobileParty.CurrentSettlement;
            if (settlement == null) return;
            mobileParty.CurrentSettlement = null;
            if (mobileParty.LeaderHero != null) mobileParty.LeaderHero.StayingInSettlement = null;
            Campaign.Current.SettlementLeftEvent.Invoke(mobileParty, settlement);
        }
    }

    public static class DestroyPartyAction
    {
        /// <summary>Removes the party from the map; its leader is left without a party.</summary>
        public static void Apply(PartyBase destroyerParty, MobileParty destroyedParty)
        {
            // The game's action also raises the campaign's party-destroyed event and deals with
            // the party's members; this stub only deactivates the party, unlinks its leader and
            // removes it from the campaign's party list.
            destroyedParty.IsActive = false;
            if (destroyedParty.LeaderHero != null) destroyedParty.LeaderHero.PartyBelongedTo = null;
            lock (Campaign.Current.Sync) Campaign.Current.Parties.Remove(destroyedParty);
        }
    }
}
