/*
 * Collects per-side casualty totals from the callbacks a battle sends to an IBattleObserver.
 * TroopNumberChanged adds each report's killed, wounded and routed numbers to the attacker or
 * defender counters, and BattleResultsReady marks the battle finished. The counters only ever
 * grow, so Reset must run before one instance is reused for another battle.
 */
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core.ImageIdentifiers;

namespace HeadlessCampaignServer.Combat
{
    /// <summary>
    /// IBattleObserver implementation to receive battle results.
    /// Tracks casualties on both sides.
    /// </summary>
    public class CombatObserver : IBattleObserver
    {
        /// <summary>
        /// Running sums over every TroopNumberChanged call since the last Reset.
        /// </summary>
        public int AttackerKilled { get; private set; }
        public int AttackerWounded { get; private set; }
        public int AttackerRouted { get; private set; }

        public int DefenderKilled { get; private set; }
        public int DefenderWounded { get; private set; }
        public int DefenderRouted { get; private set; }

        /// <summary>
        /// Set only by BattleResultsReady and cleared only by Reset.
        /// </summary>
        public bool IsFinished { get; private set; }

        public void Reset()
        {
            AttackerKilled = 0;
            AttackerWounded = 0;
            AttackerRouted = 0;
            DefenderKilled = 0;
            DefenderWounded = 0;
            DefenderRouted = 0;
            IsFinished = false;
        }

        public void TroopNumberChanged(BattleSideEnum side, IBattleCombatant battleCombatant,
            BasicCharacterObject character, int number, int numberKilled, int numberWounded,
            int numberRouted, int killCount, int numberReadyToUpgrade)
        {
            // Any side other than Attacker, including BattleSideEnum.None, is counted as defender.
            if (side == BattleSideEnum.Attacker)
            {
                AttackerKilled += numberKilled;
                AttackerWounded += numberWounded;
                AttackerRouted += numberRouted;
            }
            else
            {
                DefenderKilled += numberKilled;
                DefenderWounded += numberWounded;
                DefenderRouted += numberRouted;
            }

            // Reports that carry only routed troops still add to the routed counters but are not
            // logged.
            if (numberKilled > 0 || numberWounded > 0)
            {
                string charName = character?.Name?.ToString() ?? "Unknown";
                Debug.Print($"[HCS][Observer] {side}: {charName} K:{numberKilled} W:{numberWounded} R:{numberRouted}", 0, Debug.DebugColor.White);
            }
        }

        public void TroopSideChanged(BattleSideEnum prevSide, BattleSideEnum newSide,
            IBattleCombatant battleCombatant, BasicCharacterObject character)
        {
            string charName = character?.Name?.ToString() ?? "Unknown";
            Debug.Print($"[HCS][Observer] Troop side changed: {charName} from {prevSide} to {newSide}", 0, Debug.DebugColor.White);
        }

        public void HeroSkillIncreased(BattleSideEnum side, IBattleCombatant battleCombatant,
            BasicCharacterObject heroCharacter, SkillObject skill)
        {
            // Hero skill tracking not needed for our purposes
        }

        public void BattleResultsReady()
        {
            // Only sets the flag and logs; the counters keep their values until Reset.
            IsFinished = true;
            Debug.Print($"[HCS][Observer] Battle finished. ATK: K{AttackerKilled}/W{AttackerWounded} DEF: K{DefenderKilled}/W{DefenderWounded}", 0, Debug.DebugColor.White);
        }

        public override string ToString()
        {
            // The figure after the minus sign is killed plus wounded, with routed troops left out.
            // K3 W5 with 2 routed prints -8.
            return $"Attacker: -{AttackerKilled + AttackerWounded} (K:{AttackerKilled} W:{AttackerWounded}), " +
                   $"Defender: -{DefenderKilled + DefenderWounded} (K:{DefenderKilled} W:{DefenderWounded})";
        }
    }
}
