/*
 * Adds and removes troops in the main party's roster, one troop type and tier at a time. Two
 * static fields pick a formation class and a tier. FindSelectedTroop turns that pair into a
 * character of the main hero's culture. AddTroops and RemoveTroops change that character's count
 * in the roster, and the cycle methods change the pair. The selection is shared process-wide and
 * lasts until the process ends. Every result goes through ShowMessage to both the on-screen
 * message list and the debug log.
 */
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace HeadlessCampaignServer.Combat
{
    /// <summary>
    /// Adds and removes troops of a selected type and tier (from the main hero's culture) in the
    /// main party. Hotkeys: P=+10, Shift+P=-10, Ctrl+P=+50, G=composition, H=type, Ctrl+H=tier
    /// </summary>
    public static class TroopManager
    {
        /// <summary>
        /// The order of this array is the cycle order used by CycleTroopType: Infantry, then
        /// Ranged, then Cavalry, then back to Infantry.
        /// </summary>
        private static readonly FormationClass[] TroopTypes = { FormationClass.Infantry, FormationClass.Ranged, FormationClass.Cavalry };
        private const int MaxTier = 5;

        /// <summary>
        /// Index into TroopTypes, kept in 0..2 by the modulo in CycleTroopType; the start value 0
        /// selects Infantry.
        /// </summary>
        private static int _typeIndex = 0;
        /// <summary>
        /// Selected tier, kept in 1..MaxTier by CycleTier; it starts at 1.
        /// </summary>
        private static int _tier = 1;

        private static FormationClass SelectedType => TroopTypes[_typeIndex];

        public static void AddTroops(int count)
        {
            var party = MobileParty.MainParty;
            if (party == null)
            {
                ShowMessage("No main party", Colors.Red);
                return;
            }

            // Only the first matching character is used, so if a culture has several non-hero
            // troops of the same class and tier, the others are never picked.
            var troop = FindSelectedTroop();
            if (troop == null)
            {
                ShowMessage($"No {SelectedType} troop of tier {_tier} in this culture", Colors.Yellow);
                return;
            }

            party.MemberRoster.AddToCounts(troop, count);
            ShowMessage($"Added {count}x {troop.Name} (T{troop.Tier}), party: {party.MemberRoster.TotalManCount}", Colors.Green);
        }

        public static void RemoveTroops(int count)
        {
            var party = MobileParty.MainParty;
            if (party == null)
            {
                ShowMessage("No main party", Colors.Red);
                return;
            }

            var troop = FindSelectedTroop();
            // Only troops of the selected type and tier are removed, never more than the party has.
            int present = troop == null ? 0 : party.MemberRoster.GetTroopRoster().Where(e => e.Character == troop).Sum(e => e.Number);
            // Caps the removal at what is present, for example count 10 with 4 present removes 4;
            // a missing troop gives present 0 and takes the early return.
            int removed = Math.Min(count, present);
            if (removed == 0)
            {
                ShowMessage($"No {SelectedType} T{_tier} troops in party", Colors.Yellow);
                return;
            }

            // troop is non-null here, because removed above zero needs present above zero, and
            // that is only computed when troop was found.
            party.MemberRoster.AddToCounts(troop, -removed);
            ShowMessage($"Removed {removed}x {troop.Name} (T{troop.Tier}), party: {party.MemberRoster.TotalManCount}", Colors.Yellow);
        }

        public static void CycleTroopType()
        {
            // Wraps around after the last type, for example index 2 becomes (2 + 1) % 3 = 0.
            _typeIndex = (_typeIndex + 1) % TroopTypes.Length;
            ShowSelection();
        }

        public static void CycleTier()
        {
            // Steps 1→2→…→5→1: tier 3 gives 3 % 5 + 1 = 4, and tier 5 gives 5 % 5 + 1 = 1.
            _tier = _tier % MaxTier + 1;
            ShowSelection();
        }

        public static void ShowPartyComposition()
        {
            var party = MobileParty.MainParty;
            if (party == null)
            {
                ShowMessage("No main party", Colors.Red);
                return;
            }

            ShowMessage($"=== {party.Name} ===", Colors.Cyan);
            foreach (var element in party.MemberRoster.GetTroopRoster())
            {
                // Heroes show the word "hero" instead of a tier number.
                string tier = element.Character.IsHero ? "hero" : $"T{element.Character.Tier}";
                ShowMessage($"  {element.Character.Name} ({tier}): {element.Number}", Colors.White);
            }
            ShowMessage($"Total: {party.MemberRoster.TotalManCount}", Colors.Green);
        }

        private static void ShowSelection()
        {
            var troop = FindSelectedTroop();
            ShowMessage($"Selected: {SelectedType} T{_tier} ({troop?.Name?.ToString() ?? "none in this culture"})", Colors.Cyan);
        }

        private static CharacterObject FindSelectedTroop()
        {
            var culture = Hero.MainHero?.Culture;
            // Returns null when there is no main hero, no culture or no object manager, for
            // example before a campaign is loaded; callers treat null as "no troop".
            if (culture == null || MBObjectManager.Instance == null) return null;
            return MBObjectManager.Instance.GetObjectTypeList<CharacterObject>()
                .FirstOrDefault(c => !c.IsHero && c.Culture == culture && c.DefaultFormationClass == SelectedType && c.Tier == _tier);
        }

        private static void ShowMessage(string msg, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(msg, color));
            // Writes the same text to the debug log with a "[TroopManager]" prefix, so console
            // output matches what the player sees.
            Debug.Print("[TroopManager] " + msg, 0, Debug.DebugColor.White, 17592186044416UL);
        }
    }
}
