// Stand-in for the game's API (TaleWorlds.CampaignSystem.MapEvents, .Encounters, .GameComponents,
// .GameState): battles, their simulation, the map state and the campaign models that the mod
// patches; only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.MapEvents
{
    public enum BattleState
    {
        None,
        DefenderVictory,
        AttackerVictory
    }

    public class MapEventSide
    {
        internal MapEventSide(PartyBase party)
        {
            Party = party;
        }

        internal PartyBase Party { get; }
        internal int InitialStrength { get; set; }
        internal int Remaining => InitialStrength - TroopCasualties;
        public int TroopCasualties { get; internal set; }

        /// <summary>Average power of one fighting man of this side.</summary>
        internal float Power()
        {
            var model = Campaign.Current.Models.MilitaryPowerModel;
            var troops = Party.MemberRoster.GetTroopRoster();
            int men = troops.Sum(e => e.Number - e.WoundedNumber);
            if (men <= 0) return 1f;
            return troops.Sum(e => model.GetTroopPower(e.Character) * (e.Number - e.WoundedNumber)) / men;
        }
    }

    /// <summary>A battle between two parties, simulated in rounds from their rosters.</summary>
    public class MapEvent
    {
        private static uint _nextId;

        internal MapEvent(PartyBase attacker, PartyBase defender)
        {
            Id = new MBGUID(++_nextId);
            AttackerSide = new MapEventSide(attacker);
            DefenderSide = new MapEventSide(defender);
            attacker.MobileParty.MapEvent = this;
            defender.MobileParty.MapEvent = this;
        }

        public MBGUID Id { get; }
        public MapEventSide AttackerSide { get; }
        public MapEventSide DefenderSide { get; }
        public BattleState BattleState { get; private set; }
        public bool HasWinner => BattleState != BattleState.None;

        /// <summary>
        /// priorTroops is ignored in this stub, while the game sets the sides up from it.
        /// </summary>
        public void SimulateBattleSetup(FlattenedTroopRoster[] priorTroops)
        {
            foreach (var side in new[] { AttackerSide, DefenderSide })
            {
                side.InitialStrength = side.Party.MemberRoster.GetTroopRoster().Sum(e => e.Number - e.WoundedNumber);
                side.TroopCasualties = 0;
            }
            UpdateState();
        }

        /// <summary>Each tick is one blow; it fells a man of the other side with a chance that grows with this side's power.</summary>
        public void SimulateBattleRound(int simulationTicksAttacker, int simulationTicksDefender)
        {
            if (HasWinner) return;
            float attackerPower = AttackerSide.Power(), defenderPower = DefenderSide.Power();
            Strike(simulationTicksAttacker, attackerPower / (attackerPower + defenderPower), DefenderSide);
            Strike(simulationTicksDefender, defenderPower / (attackerPower + defenderPower), AttackerSide);
            UpdateState();
        }

        private static void Strike(int ticks, float chance, MapEventSide target)
        {
            for (int i = 0; i < ticks && target.Remaining > 0; i++)
            {
                if (MBRandom.RandomFloat < chance) target.TroopCasualties++;
            }
        }

        private void UpdateState()
        {
            if (DefenderSide.Remaining <= 0) BattleState = BattleState.AttackerVictory;
            else if (AttackerSide.Remaining <= 0) BattleState = BattleState.DefenderVictory;
        }

        public void FinalizeEvent()
        {
            AttackerSide.Party.MobileParty.MapEvent = null;
            DefenderSide.Party.MobileParty.MapEvent = null;
        }

        /// <summary>Takes each side's casualties out of its roster, regular troops first from the back.</summary>
        internal void ApplyCasualties()
        {
            foreach (var side in new[] { AttackerSide, DefenderSide })
            {
                var roster = side.Party.MemberRoster;
                // Each casualty leaves the roster as killed and heroes are skipped, unlike the
                // game's simulation, which also wounds troops: 7 casualties against a roster
                // ending with 5 recruits then 4 spearmen remove all 4 spearmen and 3 recruits.
                int left = side.TroopCasualties;
                for (int i = roster.Count - 1; i >= 0 && left > 0; i--)
                {
                    var element = roster.GetElementCopyAtIndex(i);
                    if (element.Character.IsHero) continue;
                    int removed = Math.Min(element.Number, left);
                    roster.AddToCounts(element.Character, -removed);
                    left -= removed;
                }
            }
        }
    }

    public class FieldBattleEventComponent
    {
        public MapEvent MapEvent { get; private set; }

        public static FieldBattleEventComponent CreateFieldBattleEvent(PartyBase attackerParty, PartyBase defenderParty)
        {
            return new FieldBattleEventComponent { MapEvent = new MapEvent(attackerParty, defenderParty) };
        }
    }
}

namespace TaleWorlds.CampaignSystem.Encounters
{
    /// <summary>The player's battle played round by round while the map state shows it.</summary>
    public class BattleSimulation
    {
        internal BattleSimulation(MapEvent mapEvent)
        {
            MapEvent = mapEvent;
            MapEvent.SimulateBattleSetup(null);
        }

        internal MapEvent MapEvent { get; }
        internal int Rounds { get; private set; }

        /// <summary>Plays one round; true once the battle is decided (or has gone on for 500 rounds).</summary>
        internal bool Tick()
        {
            var (attackerTicks, defenderTicks) = Campaign.Current.Models.CombatSimulationModel.GetSimulationTicksForBattleRound(MapEvent);
            MapEvent.SimulateBattleRound(attackerTicks, defenderTicks);
            Rounds++;
            // The 500-round cap is this stub's own; a battle still undecided then ends with
            // BattleState None.
            return MapEvent.HasWinner || Rounds >= 500;
        }
    }

    public class PlayerEncounter
    {
        private PartyBase _attackerParty;
        private PartyBase _defenderParty;
        private MapEvent _mapEvent;

        public static PlayerEncounter Current { get; private set; }

        public BattleSimulation BattleSimulation { get; private set; }

        public static void Start()
        {
            Current = new PlayerEncounter();
        }

        public void SetupFields(PartyBase attackerParty, PartyBase defenderParty)
        {
            _attackerParty = attackerParty;
            _defenderParty = defenderParty;
        }

        public static MapEvent StartBattle()
        {
            var encounter = Current;
            if (encounter?._attackerParty == null || encounter._defenderParty == null) return null;
            encounter._mapEvent = FieldBattleEventComponent.CreateFieldBattleEvent(encounter._attackerParty, encounter._defenderParty).MapEvent;
            return encounter._mapEvent;
        }

        /// <summary>
        /// Both prior-troop rosters are ignored here, while the game passes them to its simulation.
        /// </summary>
        public static void InitSimulation(FlattenedTroopRoster priorTroops, FlattenedTroopRoster priorAllyTroops)
        {
            if (Current?._mapEvent != null) Current.BattleSimulation = new BattleSimulation(Current._mapEvent);
        }

        public static void Finish(bool forcePlayerOutFromSettlement = true)
        {
            Current?._mapEvent?.FinalizeEvent();
            Current = null;
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class MapState : TaleWorlds.Core.GameState
    {
        private BattleSimulation _simulation;

        public bool IsSimulationActive => _simulation != null;

        public void StartBattleSimulation()
        {
            _simulation = PlayerEncounter.Current?.BattleSimulation;
            if (_simulation != null)
                InformationManager.DisplayMessage(new InformationMessage("Battle simulation started", Colors.White));
        }

        internal override void OnActivate()
        {
            SandBox.View.Map.MapScreen.Current = new SandBox.View.Map.MapScreen(this);
        }

        /// <summary>The campaign runs on the map; a shown battle plays one round a frame until it ends.</summary>
        internal override void OnTick(float dt)
        {
            Campaign.Current?.Tick(dt);
            if (_simulation == null || !_simulation.Tick()) return;
            var mapEvent = _simulation.MapEvent;
            mapEvent.ApplyCasualties();
            InformationManager.DisplayMessage(new InformationMessage(
                $"Battle over after {_simulation.Rounds} rounds: {mapEvent.BattleState}, " +
                $"{mapEvent.AttackerSide.Party.Name} -{mapEvent.AttackerSide.TroopCasualties}, " +
                $"{mapEvent.DefenderSide.Party.Name} -{mapEvent.DefenderSide.TroopCasualties}", Colors.White));
            _simulation = null;
            PlayerEncounter.Finish();
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameComponents
{
    public class DefaultMapDistanceModel
    {
        /// <summary>
        /// Distance is a straight line between map positions, and the port and navigation arguments
        /// are ignored here, unlike the game, which measures along the map's paths.
        /// </summary>
        public float GetDistance(Settlement fromSettlement, Settlement toSettlement, bool isFromPort, bool isTargetingPort, MobileParty.NavigationType navigationCapability)
        {
            return fromSettlement.GetPosition2D.Distance(toSettlement.GetPosition2D);
        }

        public float GetDistance(MobileParty fromMobileParty, Settlement toSettlement, bool isTargetingPort, MobileParty.NavigationType customCapability)
        {
            return fromMobileParty.GetPosition2D.Distance(toSettlement.GetPosition2D);
        }

        public float GetDistance(MobileParty fromMobileParty, MobileParty toMobileParty, MobileParty.NavigationType customCapability)
        {
            return fromMobileParty.GetPosition2D.Distance(toMobileParty.GetPosition2D);
        }

        /// <summary>The three nearest other fortifications.</summary>
        public MBReadOnlyList<Settlement> GetNeighborsOfFortification(Town town, MobileParty.NavigationType navigationCapabilities)
        {
            var from = town.Settlement;
            return new MBReadOnlyList<Settlement>(Settlement.All.Where(s => s != from && s.IsFortification)
                .OrderBy(s => s.GetPosition2D.Distance(from.GetPosition2D)).Take(3).ToList());
        }
    }

    public class WeatherEvent
    {
        internal WeatherEvent(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class DefaultMapWeatherModel
    {
        public CampaignTime WeatherUpdateFrequency => CampaignTime.Hours(1f);

        /// <summary>Snow in the far north, rain on a third of the days elsewhere, else clear.</summary>
        public WeatherEvent GetWeatherEventInPosition(Vec2 pos)
        {
            // This is the stub's own rule: snow above y 550, else rain when the day plus x over
            // 100, each rounded down, is a multiple of three; day 4 at x 250 gives 6, so rain.
            if (pos.y > 550f) return new WeatherEvent("Snow");
            long day = (long)(CampaignTime.Now.ToHours / 24);
            return new WeatherEvent((day + (long)(pos.x / 100f)) % 3 == 0 ? "Rain" : "Clear");
        }
    }

    public class DefaultMilitaryPowerModel
    {
        public float GetTroopPower(CharacterObject troop)
        {
            // This is the stub's own formula: a tier-4 cavalry trooper gives (2 + 4) * 1.3 = 7.8.
            float power = 2f + troop.Tier;
            if (troop.IsHero) power += 3f;
            if (troop.DefaultFormationClass == FormationClass.Cavalry) power *= 1.3f;
            return power;
        }
    }

    public class DefaultCombatSimulationModel
    {
        /// <summary>One blow a round for every five fighting men left on each side.</summary>
        public (int, int) GetSimulationTicksForBattleRound(MapEvent battle)
        {
            // This is the stub's own rule, one blow per five remaining men rounded up: 12 men give
            // (12 + 4) / 5 = 3.
            return ((battle.AttackerSide.Remaining + 4) / 5, (battle.DefenderSide.Remaining + 4) / 5);
        }
    }
}
