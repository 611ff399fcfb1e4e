/*
 * Resolves a fight between two parties with a round-based random model and returns a CombatResult
 * describing it. SimulateBattle loops over rounds. In each, CalculateTicks gives each side a
 * number of strikes from both troop counts, SimulateRound spends those strikes through
 * CalculateDamage to produce casualties, and UpdateMorale lowers morale from that round's losses.
 * The loop ends when one side is wiped out, falls below 10 morale, or 100 rounds pass. The winner
 * then gets loot and prisoners based on the loser's size and wounded. A single shared Instance
 * holds the random generator, the strike modifiers and the running battle and casualty totals.
 */
using System;
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Roster;

namespace HeadlessCampaignServer.Combat
{
    /// <summary>
    /// Combat outcome data
    /// </summary>
    public class CombatResult
    {
        public BattleOutcome Outcome { get; set; }
        /// <summary>
        /// Winner and loser stay 0 when the battle ends with Outcome still Ongoing.
        /// </summary>
        public uint WinnerPartyId { get; set; }
        public uint LoserPartyId { get; set; }
        public uint AttackerPartyId { get; set; }
        public int AttackerInitialStrength { get; set; }
        /// <summary>
        /// Killed plus wounded, summed over all rounds.
        /// </summary>
        public int AttackerCasualties { get; set; }
        public int AttackerKilled { get; set; }
        public int AttackerWounded { get; set; }
        /// <summary>
        /// Troops left at the end, floored at 0.
        /// </summary>
        public int AttackerRemaining { get; set; }
        public uint DefenderPartyId { get; set; }
        public int DefenderInitialStrength { get; set; }
        public int DefenderCasualties { get; set; }
        public int DefenderKilled { get; set; }
        public int DefenderWounded { get; set; }
        public int DefenderRemaining { get; set; }
        public int TotalRounds { get; set; }
        /// <summary>
        /// Half an hour per round, so the 100-round cap gives 50 hours.
        /// </summary>
        public float BattleDurationHours { get; set; }
        /// <summary>
        /// SimulateBattle sets this only on an outright victory; retreats and unfinished battles
        /// leave it 0.
        /// </summary>
        public int GoldLooted { get; set; }
        public int PrisonersTaken { get; set; }

        /// <summary>
        /// False only when SimulateBattle hit its round limit with no result.
        /// </summary>
        public bool IsComplete => Outcome != BattleOutcome.Ongoing;
        public bool AttackerWon => Outcome == BattleOutcome.AttackerVictory;
        public bool DefenderWon => Outcome == BattleOutcome.DefenderVictory;

        public override string ToString()
        {
            string outcome = Outcome switch
            {
                BattleOutcome.AttackerVictory => "ATTACKER WINS",
                BattleOutcome.DefenderVictory => "DEFENDER WINS",
                BattleOutcome.Draw => "DRAW",
                BattleOutcome.AttackerRetreat => "ATTACKER RETREATS",
                BattleOutcome.DefenderRetreat => "DEFENDER RETREATS",
                _ => "ONGOING"
            };

            return $"{outcome} | " +
                   $"Attacker: {AttackerRemaining}/{AttackerInitialStrength} (-{AttackerCasualties}) | " +
                   $"Defender: {DefenderRemaining}/{DefenderInitialStrength} (-{DefenderCasualties}) | " +
                   $"Rounds: {TotalRounds}";
        }
    }

    /// <summary>
    /// Simulates combat with a round-based stochastic model
    /// using troop counts, morale and terrain modifiers.
    /// </summary>
    public class CombatSimulator
    {
        private static CombatSimulator? _instance;
        /// <summary>
        /// Created on first access and kept for the life of the process, so its settings and totals
        /// are shared by every caller.
        /// </summary>
        public static CombatSimulator Instance => _instance ?? (_instance = new CombatSimulator());

        // Combat mechanics constants
        private const float BaseDamage = 40f;
        private const float PowerExponent = 0.7f;
        private const float DamageVariance = 0.5f;
        private const float WoundedChance = 0.7f;
        private const float BluntDamageChance = 0.1f;
        private const int MaxRoundsPerBattle = 100;
        private const int PursuitRounds = 4;

        // State
        public bool DryRunMode { get; set; } = true;
        /// <summary>
        /// TerrainModifier and MoraleMultiplier both scale the hit chance of every strike in
        /// CalculateDamage, equally for both sides.
        /// </summary>
        public float TerrainModifier { get; set; } = 1.0f;
        public float MoraleMultiplier { get; set; } = 1.0f;
        public int TotalBattlesSimulated { get; private set; }
        /// <summary>
        /// Casualties of both sides over all battles since the last ResetStats.
        /// </summary>
        public int TotalCasualties { get; private set; }

        // Random number generator
        private readonly Random _random = new Random();

        /// <summary>
        /// Simulates a battle between two parties, round by round,
        /// until one side is destroyed or retreats, or the round limit is reached.
        /// </summary>
        public CombatResult SimulateBattle(Sync.PartyState attacker, Sync.PartyState defender, float defenderAdvantage = 1.0f)
        {
            if (attacker == null) throw new ArgumentNullException(nameof(attacker));
            if (defender == null) throw new ArgumentNullException(nameof(defender));

            var result = new CombatResult
            {
                AttackerPartyId = attacker.Id,
                DefenderPartyId = defender.Id,
                AttackerInitialStrength = attacker.TroopCount,
                DefenderInitialStrength = defender.TroopCount,
                Outcome = BattleOutcome.Ongoing
            };

            // Working copies. The PartyState objects are not changed, and their TroopCount stays
            // the base for morale loss and loot.
            int attackerTroops = attacker.TroopCount;
            int defenderTroops = defender.TroopCount;
            float attackerMorale = attacker.Morale;
            float defenderMorale = defender.Morale;

            int round = 0;

            // Log DryRun only if enabled
            if (DryRunMode)
            {
                // DryRunMode only decides whether this run is logged; in this class the simulation
                // and its result are the same either way.
                LogDryRun($"[COMBAT DRY RUN] Starting battle: {attacker.Id} ({attackerTroops}) vs {defender.Id} ({defenderTroops})");
                LogDryRun($"  Attacker morale: {attackerMorale:F1}, Defender morale: {defenderMorale:F1}, Advantage: {defenderAdvantage:F2}");
            }

            // Stops as soon as an outcome is set, or after 100 rounds with Outcome still Ongoing.
            while (!result.IsComplete && round < MaxRoundsPerBattle)
            {
                round++;

                // Calculate ticks (strikes) per side
                int attackerTicks = CalculateTicks(attackerTroops, defenderTroops);
                // The defender's count is then scaled by defenderAdvantage and truncated: 16 ticks
                // at 1.2 become 19, and 1 tick at 0.5 becomes 0.
                int defenderTicks = CalculateTicks(defenderTroops, attackerTroops);

                // Apply defender advantage to defender ticks
                defenderTicks = (int)(defenderTicks * defenderAdvantage);

                // Simulate round
                var roundResult = SimulateRound(
                    attackerTroops, defenderTroops,
                    attackerTicks, defenderTicks,
                    attackerMorale, defenderMorale);

                // Apply casualties
                attackerTroops -= roundResult.AttackerCasualties;
                defenderTroops -= roundResult.DefenderCasualties;

                result.AttackerKilled += roundResult.AttackerKilled;
                result.AttackerWounded += roundResult.AttackerWounded;
                result.DefenderKilled += roundResult.DefenderKilled;
                result.DefenderWounded += roundResult.DefenderWounded;

                // Update morale based on casualties
                attackerMorale = UpdateMorale(attackerMorale, roundResult.AttackerCasualties, attacker.TroopCount);
                // Loss is measured against each party's starting TroopCount, not the troops left,
                // so every lost man costs the same morale throughout the battle.
                defenderMorale = UpdateMorale(defenderMorale, roundResult.DefenderCasualties, defender.TroopCount);

                // Check for battle end
                if (attackerTroops <= 0)
                {
                    // The attacker is checked first, so if both sides are wiped out in the same
                    // round the defender wins. Wipe-outs are checked before morale, so a side
                    // reduced to zero never counts as retreating.
                    result.Outcome = BattleOutcome.DefenderVictory;
                    result.WinnerPartyId = defender.Id;
                    result.LoserPartyId = attacker.Id;
                }
                else if (defenderTroops <= 0)
                {
                    result.Outcome = BattleOutcome.AttackerVictory;
                    result.WinnerPartyId = attacker.Id;
                    result.LoserPartyId = defender.Id;
                }
                else if (attackerMorale < 10)
                {
                    // Total losses cannot exceed the starting strength, so morale falls by at most
                    // 30 points. A side can only retreat if it began below 40; at the default of
                    // 50, neither side ever retreats.
                    result.Outcome = BattleOutcome.AttackerRetreat;
                    result.WinnerPartyId = defender.Id;
                    result.LoserPartyId = attacker.Id;
                }
                else if (defenderMorale < 10)
                {
                    result.Outcome = BattleOutcome.DefenderRetreat;
                    result.WinnerPartyId = attacker.Id;
                    result.LoserPartyId = defender.Id;
                }

                // Only the first five rounds of each battle are logged.
                if (DryRunMode && round <= 5)
                {
                    LogDryRun($"  Round {round}: ATK -{roundResult.AttackerCasualties} (now {attackerTroops}), " +
                              $"DEF -{roundResult.DefenderCasualties} (now {defenderTroops})");
                }
            }

            // Calculate final casualties
            result.AttackerCasualties = result.AttackerKilled + result.AttackerWounded;
            result.DefenderCasualties = result.DefenderKilled + result.DefenderWounded;
            result.AttackerRemaining = Math.Max(0, attackerTroops);
            result.DefenderRemaining = Math.Max(0, defenderTroops);
            result.TotalRounds = round;
            result.BattleDurationHours = round * 0.5f; // Each round ≈ 30 minutes
            TotalBattlesSimulated++;
            TotalCasualties += result.AttackerCasualties + result.DefenderCasualties;

            // Calculate looting for the winner
            if (result.AttackerWon)
            {
                // Loot scales with the loser's starting size. 40 defenders give 200 times a factor
                // in [0.5, 1.0), so 100 to 199 gold after truncation. Prisoners are 30% of the
                // loser's wounded, rounded down, so 7 wounded give 2.
                result.GoldLooted = (int)(defender.TroopCount * 5 * (0.5 + _random.NextDouble() * 0.5));
                result.PrisonersTaken = (int)(result.DefenderWounded * 0.3);
            }
            else if (result.DefenderWon)
            {
                result.GoldLooted = (int)(attacker.TroopCount * 5 * (0.5 + _random.NextDouble() * 0.5));
                result.PrisonersTaken = (int)(result.AttackerWounded * 0.3);
            }

            if (DryRunMode)
            {
                LogDryRun($"[COMBAT DRY RUN] Result: {result}");
                LogDryRun($"  Gold looted: {result.GoldLooted}, Prisoners: {result.PrisonersTaken}");
            }

            return result;
        }

        /// <summary>
        /// Simulates combat from raw numbers (for testing)
        /// </summary>
        public CombatResult SimulateBattle(int attackerTroops, int defenderTroops,
            float attackerMorale = 50, float defenderMorale = 50, float defenderAdvantage = 1.0f)
        {
            var attacker = new Sync.PartyState { Id = 1, TroopCount = attackerTroops, Morale = attackerMorale };
            var defender = new Sync.PartyState { Id = 2, TroopCount = defenderTroops, Morale = defenderMorale };
            // Ids 1 and 2 mark the attacker and defender in the result.
            return SimulateBattle(attacker, defender, defenderAdvantage);
        }

        /// <summary>
        /// Calculates number of ticks (strikes) for a side
        /// </summary>
        private int CalculateTicks(int ownTroops, int enemyTroops)
        {
            // Small sides (10 or fewer) strike 30% of their size, capped at three times the enemy
            // count and never below 1: 5 troops give round(1.5) = 2. Larger sides strike their
            // size to the power 0.6, capped at twice the enemy count: 100 against 50 gives
            // round(15.85) = 16, so strikes grow much more slowly than numbers. A side with no
            // troops still gets one tick, while a large side facing none gets 0.
            if (ownTroops <= 10)
            {
                // Small sides at ≤10 troops
                return Math.Max((int)Math.Round(Math.Min(enemyTroops * 3f, ownTroops * 0.3f)), 1);
            }

            // Larger sides
            return (int)Math.Round(Math.Min(enemyTroops * 2f, MathF.Pow(ownTroops, 0.6f)));
        }

        /// <summary>
        /// Simulates a single round of combat
        /// </summary>
        private (int AttackerCasualties, int AttackerKilled, int AttackerWounded,
                 int DefenderCasualties, int DefenderKilled, int DefenderWounded)
            SimulateRound(int attackerTroops, int defenderTroops,
                          int attackerTicks, int defenderTicks,
                          float attackerMorale, float defenderMorale)
        {
            // totalTicks is fixed at the start of the loop. Each strike goes to a side with a
            // probability based on both sides' remaining ticks, so the split between sides is random.
            int totalTicks = attackerTicks + defenderTicks;
            // Guards the division below; with no strikes at all, the round changes nothing.
            if (totalTicks == 0)
                return (0, 0, 0, 0, 0, 0);

            int attackerCasualties = 0;
            int defenderCasualties = 0;

            for (int i = 0; i < totalTicks; i++)
            {
                // Each pass picks a side in proportion to its remaining ticks and spends one of
                // them, so the denominator is never zero inside the loop. Once a side runs out,
                // the other takes every remaining pass, so each side strikes exactly its own tick
                // count, only in random order.
                if (_random.NextDouble() < (double)attackerTicks / (attackerTicks + defenderTicks))
                {
                    // Attacker strikes
                    attackerTicks--;
                    int damage = CalculateDamage(attackerMorale, defenderMorale);
                    defenderCasualties += damage;
                }
                else
                {
                    // Defender strikes
                    defenderTicks--;
                    int damage = CalculateDamage(defenderMorale, attackerMorale);
                    attackerCasualties += damage;
                }
            }

            // A side cannot lose more men than it has: 12 hits on a side of 9 count as 9.
            attackerCasualties = Math.Min(attackerCasualties, attackerTroops);
            defenderCasualties = Math.Min(defenderCasualties, defenderTroops);

            // Split casualties between killed and wounded
            int attackerKilled = (int)(attackerCasualties * 0.3f);
            int attackerWounded = attackerCasualties - attackerKilled;
            int defenderKilled = (int)(defenderCasualties * 0.3f);
            int defenderWounded = defenderCasualties - defenderKilled;

            return (attackerCasualties, attackerKilled, attackerWounded, defenderCasualties, defenderKilled, defenderWounded);
        }

        /// <summary>
        /// Calculates casualties from a single strike.
        /// </summary>
        private int CalculateDamage(float strikerMorale, float targetMorale)
        {
            // Base damage (random variance)
            float randomVariance = 0.6f + (float)_random.NextDouble() * 0.4f;

            // Morale modifier
            float moraleDiff = (strikerMorale - targetMorale) * 0.01f;
            // Each point of morale lead adds 1% to the hit chance, clamped to 0.5..1.5. A striker
            // at 60 against 40 gets 1.2; with variance between 0.6 and 1.0 and both modifiers at
            // 1, its hit chance runs from 0.72 to 1.0. Any product of 1 or more makes every strike
            // hit.
            float moraleModifier = 1.0f + moraleDiff;
            moraleModifier = Math.Max(0.5f, Math.Min(1.5f, moraleModifier));

            // Combine modifiers
            float damageMultiplier = randomVariance * moraleModifier * TerrainModifier * MoraleMultiplier;

            // Chance to hit scales with the combined modifiers
            if (_random.NextDouble() < damageMultiplier)
            {
                // 20% of hits cause 2 casualties
                if (_random.NextDouble() < 0.2f)
                    return 2;

                // Counting the rare double, hits average 1.2 casualties.
                return 1; // 1 casualty
            }

            return 0; // Miss
        }

        /// <summary>
        /// Updates morale based on casualties
        /// </summary>
        private float UpdateMorale(float currentMorale, int casualties, int initialStrength)
        {
            // A party that started empty gets morale 0.
            if (initialStrength <= 0) return 0;

            // Example: 10 casualties out of 100 starting troops is 10%, which costs 3 morale
            // points; the result never goes below 0.
            float casualtyPercent = (float)casualties / initialStrength * 100f;
            float moraleLoss = casualtyPercent * 0.3f; // 30% of troop loss reflects in morale

            return Math.Max(0, currentMorale - moraleLoss);
        }

        private void LogDryRun(string message)
        {
            Debug.Print($"[HCS] {message}", 0, Debug.DebugColor.White);
        }

        /// <summary>
        /// Resets combat statistics
        /// </summary>
        public void ResetStats()
        {
            // Only the two running totals are cleared; DryRunMode and the modifiers keep their
            // values.
            TotalBattlesSimulated = 0;
            TotalCasualties = 0;
        }

        /// <summary>
        /// Gets current combat statistics as a formatted string
        /// </summary>
        public string GetStatsString()
        {
            return $"Battles: {TotalBattlesSimulated}, Total Casualties: {TotalCasualties}, DryRun: {(DryRunMode ? "ON" : "OFF")}";
        }
    }
}
