/*
 * Checks and applies a player's requests to spend, refund or wipe talent points, and works out how
 * many points they have. Each request copies the saved rank map from TalentState and tests it
 * against the node's rank cap, the tree's connectivity rules in TalentGraph and the point budget.
 * It then saves the changed map back. No balance is kept anywhere: TalentBudget.Get recomputes
 * earned points from level, bosses and prestige and subtracts what the saved ranks cost, so saving
 * a smaller map is what gives points back.
 */
using System.Collections.Generic;
using SkillsReworked.Api;

namespace TalentForge
{
    /// <summary>Spends, refunds and resets points. Everything here is a player request being checked.</summary>
    public static class TalentActions
    {
        public static bool TryAllocate(Player player, TalentNode node, out string message)
        {
            if (node.IsOrigin) { message = Loc.T("The origin is always yours."); return false; }

            // Works on a copy, so the stored map changes only through Save below. A missing id
            // leaves current at 0.
            var ranks = new Dictionary<string, int>(TalentState.GetRanks(player));
            ranks.TryGetValue(node.Id, out int current);

            if (current >= node.MaxRank)
            {
                message = node.MaxRank > 1 ? Loc.F("{0} is already at its maximum rank ({1}).", Loc.T(node.Name), node.MaxRank)
                                           : Loc.F("{0} is already taken.", Loc.T(node.Name));
                return false;
            }
            // The link check applies only to a first rank, because IsAvailable answers false for a
            // node already owned. Later ranks need only the cap and the points.
            if (current == 0 && !TalentGraph.IsAvailable(node, new HashSet<string>(ranks.Keys)))
            {
                message = Loc.F("{0} is not connected to your tree yet.", Loc.T(node.Name));
                return false;
            }
            // Get reads the saved ranks, not this copy.
            var budget = TalentBudget.Get(player);
            if (budget.Available < node.Cost)
            {
                message = Loc.F("Not enough points for {0} (needs {1}, you have {2}).", Loc.T(node.Name), node.Cost, budget.Available);
                return false;
            }

            // Example: a notable at rank 1 of 3 with enough points becomes rank 2 and is saved.
            ranks[node.Id] = current + 1;
            TalentState.Save(player, ranks);
            message = node.MaxRank > 1 ? Loc.F("{0} rank {1}/{2}: {3} per rank.", Loc.T(node.Name), current + 1, node.MaxRank, node.Describe())
                                       : Loc.F("{0} taken: {1}.", Loc.T(node.Name), node.Describe());
            return true;
        }

        public static bool TryRefund(Player player, TalentNode node, out string message)
        {
            var ranks = new Dictionary<string, int>(TalentState.GetRanks(player));
            if (!ranks.TryGetValue(node.Id, out int current)) { message = Loc.F("{0} is not taken.", Loc.T(node.Name)); return false; }

            // Lowering a rank keeps the node owned, so nothing hanging off it loses its path and
            // no connectivity check is needed.
            if (current > 1)
            {
                ranks[node.Id] = current - 1;
                TalentState.Save(player, ranks);
                message = Loc.F("{0} refunded ({1} point(s) back).", Loc.T(node.Name), node.Cost);
                return true;
            }

            // Dropping the last rank removes the node, so CanRefund makes sure every other owned
            // node still reaches the origin without it.
            if (!TalentGraph.CanRefund(node, new HashSet<string>(ranks.Keys)))
            {
                message = Loc.F("{0} holds up other nodes. Refund those first, or use Respec.", Loc.T(node.Name));
                return false;
            }
            ranks.Remove(node.Id);
            TalentState.Save(player, ranks);
            message = Loc.F("{0} refunded ({1} point(s) back).", Loc.T(node.Name), node.Cost);
            return true;
        }

        /// <summary>
        /// Wipes every rank with no checks. The whole spend returns because Spent is recomputed
        /// from the empty map.
        /// </summary>
        public static void Respec(Player player) => TalentState.Save(player, new Dictionary<string, int>());
    }

    /// <summary>
    /// How many points a player has: points from level, defeated bosses and prestige, less what is already spent.
    /// </summary>
    public static class TalentBudget
    {
        /// <summary>
        /// Keeps the raw counts, the points each source gives and the totals together for the
        /// caller.
        /// </summary>
        public struct Breakdown
        {
            public int Level, Bosses, Prestige;
            public int FromLevel, FromBosses, FromPrestige;
            public int Total, Spent;
            /// <summary>
            /// Goes negative when Spent exceeds Total, for instance after the per-source settings
            /// are lowered. TryAllocate then refuses any node whose Cost is above that.
            /// </summary>
            public int Available => Total - Spent;
        }

        public static Breakdown Get(Player player)
        {
            var budget = new Breakdown();
            // A null player yields a breakdown with every field at zero and nothing available.
            if (player == null) return budget;

            budget.Level = SkillsReworkedApi.GetLevel(player);
            budget.Bosses = SkillsReworkedApi.GetDefeatedBossCount(player);
            budget.Prestige = SkillsReworkedApi.GetPrestigeLevel(player);

            // Example: level 20 at 1 point per level, 3 bosses at 5 each and prestige 1 at 10 give
            // 20 + 15 + 10 = 45 in total.
            budget.FromLevel = budget.Level * TalentForgePlugin.PointsPerLevel.Value;
            budget.FromBosses = budget.Bosses * TalentForgePlugin.PointsPerBoss.Value;
            budget.FromPrestige = budget.Prestige * TalentForgePlugin.PointsPerPrestigeRank.Value;
            budget.Total = budget.FromLevel + budget.FromBosses + budget.FromPrestige;

            budget.Spent = TalentState.SpentPoints(TalentState.GetRanks(player));
            return budget;
        }
    }
}
