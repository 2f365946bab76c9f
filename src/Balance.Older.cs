/*
 * Replaces a production plan with a minimum-cost one. It builds a constraint matrix from the
 * tree's recipes and item nodes, works out each item's external demand from the current counts,
 * and hands matrix, demand and cost to Simplex.Minimize. The answer is accepted only if it lowers
 * the cost, or some demand is unmet, and it covers every demand. Every early return comes before
 * the first write, so a rejected plan leaves the tree as it was.
 */
using System;
using System.Collections.Generic;
using DSPCalculator.Logic;

// Minimum-cost production plan over the graph built by the calculator.
//
// Each recipe gets one column whose entries are its net output rate per unit
// count: outputs add, inputs subtract. Each ore item gets one extra column that
// supplies it directly. The simplex solver minimises ore use plus a tiny
// tie-break per recipe count. Every item's external demand must still be met.
public static class Balance
{
    // Cost of one unit of recipe count, so ore use always dominates.
    public const double TieBreak = 1e-6;

    // Number of plans replaced so far.
    public static int Improved;

    // Replace the tree's plan with the minimum-cost one, in place on its
    // node/recipe graph. Returns false and leaves the tree unchanged when a
    // recipe input is not in the graph, when the LP has no solution, when the
    // new plan is not cheaper and no non-ore demand is unmet, or when the new
    // plan leaves a demand uncovered.
    public static bool Optimize(SolutionTree tree)
    {
        List<RecipeInfo> recipes = new List<RecipeInfo>(tree.recipeInfos.Values);
        List<ItemNode> nodes = new List<ItemNode>(tree.itemNodes.Values);
        // Maps item id to matrix row; the order of the recipes list fixes column r, and ore k sits
        // at column recipeCount + k.
        Dictionary<int, int> itemRow = new Dictionary<int, int>();
        for (int i = 0; i < nodes.Count; i++) itemRow[nodes[i].itemId] = i;

        int items = nodes.Count;
        int recipeCount = recipes.Count;
        List<int> oreRows = new List<int>();
        for (int i = 0; i < items; i++)
        {
            if (nodes[i].IsOre(tree.userPreference)) oreRows.Add(i);
        }
        int columns = recipeCount + oreRows.Count;

        // A[row, r] = net rate of item row per unit count of recipe r;
        // need[row] = what the recipes currently in the tree consume of it.
        double[,] A = new double[items, columns];
        double[] need = new double[items];
        for (int r = 0; r < recipeCount; r++)
        {
            RecipeInfo recipe = recipes[r];
            foreach (int product in recipe.productIndices.Keys)
            {
                // Outputs outside the graph are dropped silently, while a missing input aborts
                // below.
                int row;
                if (itemRow.TryGetValue(product, out row))
                    A[row, r] += recipe.GetOutputSpeedByChangedCount(product, 1);
            }
            foreach (int res in recipe.resourceIndices.Keys)
            {
                int row;
                if (!itemRow.TryGetValue(res, out row))
                    return false; // input is not part of the graph

                // Example: a recipe making 2/s of item P from 1/s of ore O per unit count gives
                // A[P, r] = 2 and A[O, r] = -1; with count 3 it adds 3 to need[O].
                double use = recipe.GetInputSpeedByChangedCount(res, 1);
                A[row, r] -= use;
                need[row] += use * recipe.count;
            }
        }
        for (int k = 0; k < oreRows.Count; k++) A[oreRows[k], recipeCount + k] = 1;

        // External demand: the part of each item's need not caused by recipes.
        double[] demand = new double[items];
        // Example: needSpeed 10 with recipes consuming 4 gives demand 6; consumption above
        // needSpeed clamps to 0, keeping every right-hand side non-negative, which the solver's
        // starting basis relies on.
        for (int i = 0; i < items; i++)
            demand[i] = Math.Max(0, nodes[i].needSpeed - need[i]);

        double[] cost = new double[columns];
        for (int r = 0; r < recipeCount; r++) cost[r] = TieBreak;
        for (int k = 0; k < oreRows.Count; k++) cost[recipeCount + k] = 1;

        // Cost of the current plan, measured the same way.
        double before = 0;
        // Current cost in the same units as cost times x: ore rates at weight 1 plus TieBreak per
        // unit of recipe count.
        foreach (int row in oreRows) before += nodes[row].speedFromOre;
        for (int r = 0; r < recipeCount; r++) before += TieBreak * recipes[r].count;

        // A non-ore item whose need is not yet satisfied makes the new plan
        // acceptable even when it is not cheaper.
        bool needsSupport = false;
        // The tolerance is relative above 1: needSpeed 50 allows a shortfall up to 0.005,
        // needSpeed 0.2 allows 0.0001.
        foreach (ItemNode node in nodes)
            needsSupport |= !node.IsOre(tree.userPreference)
                && node.satisfiedSpeed < node.needSpeed - 1e-4 * Math.Max(1, node.needSpeed);

        double[] result = Simplex.Minimize(A, demand, cost);
        if (result == null) return false;

        double after = 0;
        for (int i = 0; i < columns; i++) after += cost[i] * result[i];
        // The new cost must undercut the old by a relative margin, so before 100 requires after at
        // most 99.9999 and an equal-cost plan is rejected.
        if (!needsSupport && after > before - TieBreak * Math.Max(1, before)) return false;

        // Reject a solution that leaves any demand uncovered.
        for (int i = 0; i < items; i++)
        {
            double coverage = 0;
            for (int c = 0; c < columns; c++) coverage += A[i, c] * result[c];
            if (coverage < demand[i] - TieBreak * Math.Max(1, demand[i])) return false;
        }

        for (int r = 0; r < recipeCount; r++) recipes[r].count = result[r];
        // needSpeed restarts at external demand and is rebuilt below from the new counts; ore and
        // satisfied rates start at zero.
        for (int i = 0; i < items; i++)
        {
            nodes[i].needSpeed = demand[i];
            nodes[i].satisfiedSpeed = 0;
            nodes[i].speedFromOre = 0;
        }
        for (int r = 0; r < recipeCount; r++)
        {
            RecipeInfo recipe = recipes[r];
            foreach (int product in recipe.productIndices.Keys)
            {
                int row;
                if (itemRow.TryGetValue(product, out row))
                    nodes[row].satisfiedSpeed += recipe.GetOutputSpeedByChangedCount(product, result[r]);
            }
            // Every input was found in itemRow during setup or the method would have returned, so
            // the indexer finds it.
            foreach (int res in recipe.resourceIndices.Keys)
                nodes[itemRow[res]].needSpeed += recipe.GetInputSpeedByChangedCount(res, result[r]);
        }
        // Runs after all recipes are added, so needSpeed holds the full consumption; ore covers
        // whatever recipes do not produce, and non-ore nodes get no ore supply.
        for (int k = 0; k < oreRows.Count; k++)
        {
            ItemNode node = nodes[oreRows[k]];
            node.speedFromOre = Math.Max(0, node.needSpeed - node.satisfiedSpeed);
            node.satisfiedSpeed += node.speedFromOre;
        }

        Improved++;
        return true;
    }
}
