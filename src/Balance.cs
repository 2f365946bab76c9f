/*
 * Recomputes a SolutionTree's recipe counts as a linear program. Optimize turns each recipe into a
 * column of per-item net rates at count 1, adds a unit-cost supply column per ore node, and passes
 * matrix, targets and costs to Simplex.Minimize. The result is written back to recipe counts and
 * to each node's needSpeed, satisfiedSpeed and speedFromOre only if it covers every target and
 * either costs clearly less or the current plan leaves a non-ore node short. Every earlier exit
 * returns false with the tree unchanged.
 */
using System;
using System.Collections.Generic;
using DSPCalculator.Logic;

/// <summary>
/// Restates the solution of a SolutionTree directly as min sum(cost * count) s.t. net >= target
/// and solves it with a two-phase simplex. Raw ore is costed at one unit per item, and recipe
/// counts carry a small tie-break cost.
/// </summary>
public static class Balance
{
    /// <summary>
    /// Cost per unit of recipe count; far below the ore cost of 1, so it only separates plans with
    /// equal ore use, favouring a smaller total count.
    /// </summary>
    public const double TieBreak = 1e-6;

    public static int Improved;

    /// <summary>Returns false to fall back to the game's chain when the LP is infeasible or not a
    /// clear win over the game's own output.</summary>
    public static bool Optimize(SolutionTree tree)
    {
        List<RecipeInfo> recipes = new List<RecipeInfo>(tree.recipeInfos.Values);
        List<ItemNode> nodes = new List<ItemNode>(tree.itemNodes.Values);

        Dictionary<int, int> nodeIndexByItemId = new Dictionary<int, int>();
        for (int i = 0; i < nodes.Count; i++) nodeIndexByItemId[nodes[i].itemId] = i;

        int numNodes = nodes.Count;
        int numRecipes = recipes.Count;

        // Raw-ore nodes each get a unit-cost supply column, so any demand a recipe can't meet is
        // costed as ore.
        List<int> oreRows = new List<int>();
        for (int i = 0; i < numNodes; i++)
            if (nodes[i].IsOre(tree.userPreference)) oreRows.Add(i);
        int numVars = numRecipes + oreRows.Count;

        // A[node][recipe] = net change to node.itemId when the recipe runs at count 1.
        double[,] A = new double[numNodes, numVars];
        // Input demand of the recipes at their current counts.
        double[] residualDemand = new double[numNodes];
        // Paired with EndSuppress in the finally block, so every return inside the try still ends
        // it.
        Loops.BeginSuppress();
        try
        {
            for (int r = 0; r < numRecipes; r++)
            {
                RecipeInfo ri = recipes[r];
                foreach (int outputId in ri.productIndices.Keys)
                {
                    int ni;
                    if (nodeIndexByItemId.TryGetValue(outputId, out ni))
                        A[ni, r] += ri.GetOutputSpeedByChangedCount(outputId, 1.0);
                }
                foreach (int inputId in ri.resourceIndices.Keys)
                {
                    int ni;
                    // An input with no node abandons the solve, so the write-back below can index
                    // inputs directly.
                    if (!nodeIndexByItemId.TryGetValue(inputId, out ni)) return false;
                    double consume = ri.GetInputSpeedByChangedCount(inputId, 1.0);
                    A[ni, r] -= consume;
                    // Consumption at current counts, subtracted from needSpeed below so only
                    // demand from outside the recipes becomes a target.
                    residualDemand[ni] += consume * ri.count;
                }
            }

            for (int c = 0; c < oreRows.Count; c++)
                A[oreRows[c], numRecipes + c] = 1.0;

            double[] targets = new double[numNodes];
            if (tree.targets != null && tree.targets.Count > 0)
            {
                foreach (var t in tree.targets)
                {
                    int ni;
                    if (t.speed > 0 && nodeIndexByItemId.TryGetValue(t.itemId, out ni))
                        targets[ni] += t.speed;
                }
            }
            else
            {
                for (int i = 0; i < numNodes; i++)
                    targets[i] = Math.Max(0, nodes[i].needSpeed - residualDemand[i]);
            }

            double[] cost = new double[numVars];
            for (int r = 0; r < numRecipes; r++) cost[r] = TieBreak;
            for (int c = 0; c < oreRows.Count; c++) cost[numRecipes + c] = 1.0;

            double gameCost = 0;
            // Ore drawn plus tie-break on current counts, in the same units as cand.
            foreach (int row in oreRows) gameCost += nodes[row].speedFromOre;
            for (int r = 0; r < numRecipes; r++) gameCost += TieBreak * recipes[r].count;

            double[] counts = Simplex.Minimize(A, targets, cost);
            if (counts == null) return false;

            double cand = 0;
            for (int r = 0; r < numVars; r++) cand += cost[r] * counts[r];

            bool infeasible = false;
            foreach (ItemNode n in nodes)
            {
                if (n.IsOre(tree.userPreference)) continue;
                // The current plan counts as short if a non-ore node falls below need by more than
                // a relative 1e-4; a short plan is replaced even by a costlier LP answer.
                if (n.satisfiedSpeed < n.needSpeed - 1e-4 * Math.Max(1, n.needSpeed)) infeasible = true;
            }
            // Otherwise the LP must win by more than TieBreak scaled by cost: at gameCost 100,
            // cand must fall below 99.9999.
            if (!infeasible && cand > gameCost - TieBreak * Math.Max(1, gameCost)) return false;

            for (int i = 0; i < numNodes; i++)
            {
                double supplied = 0;
                for (int c = 0; c < numVars; c++) supplied += A[i, c] * counts[c];
                // Rechecks A·counts against each target, rejecting results drifted by rounding.
                if (supplied < targets[i] - TieBreak * Math.Max(1, targets[i])) return false;
            }

            for (int r = 0; r < numRecipes; r++)
                recipes[r].count = counts[r];

            // Write the same needSpeed / satisfiedSpeed split the game would have produced.
            for (int i = 0; i < numNodes; i++)
            {
                // Restarts from the external target; inputs at the new counts are added back
                // below.
                nodes[i].needSpeed = targets[i];
                nodes[i].satisfiedSpeed = 0;
                nodes[i].speedFromOre = 0;
            }
            for (int r = 0; r < numRecipes; r++)
            {
                RecipeInfo ri = recipes[r];
                foreach (int outputId in ri.productIndices.Keys)
                {
                    int ni;
                    if (nodeIndexByItemId.TryGetValue(outputId, out ni))
                        nodes[ni].satisfiedSpeed += ri.GetOutputSpeedByChangedCount(outputId, counts[r]);
                }
                foreach (int inputId in ri.resourceIndices.Keys)
                    nodes[nodeIndexByItemId[inputId]].needSpeed += ri.GetInputSpeedByChangedCount(inputId, counts[r]);
            }
            foreach (int row in oreRows)
            {
                ItemNode node = nodes[row];
                // Ore covers whatever recipes leave unmet: need 12 with 5 produced draws 7 from
                // ore.
                node.speedFromOre = Math.Max(0, node.needSpeed - node.satisfiedSpeed);
                node.satisfiedSpeed += node.speedFromOre;
            }
            Improved++;
            return true;
        }
        finally
        {
            Loops.EndSuppress();
        }
    }
}
