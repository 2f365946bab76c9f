/*
 * Guards and closes production loops for the calculator's tree solver. Step counts work per thread
 * and throws LimitException once StepLimit is passed, except while BeginSuppress and EndSuppress
 * calls are nested. ClosePopped pops nodes off the tree's node stack; for each node that Closable
 * accepts, it solves the node's first parent and adds to Closed. Closable follows first-parent
 * links back to the item's existing node and accepts the cycle only if Gain along that path stays
 * below MaxGain.
 */
using System;
using System.Collections.Generic;
using DSPCalculator.Logic;

public static class Loops
{
    public sealed class LimitException : Exception { public LimitException() : base("production loop did not settle") {} }
    public const int StepLimit = 3000000;
    public const double MaxGain = 0.95;
    /// <summary>
    /// Both counters are per thread, so solves on different threads get separate budgets; Closed is
    /// shared by all threads.
    /// </summary>
    [ThreadStatic] static int steps;
    [ThreadStatic] static int suppressDepth;
    public static int Closed;
    /// <summary>
    /// Zeroes only this thread's counters; without it steps carry over between calls on the same
    /// thread.
    /// </summary>
    public static void Reset() { steps = 0; suppressDepth = 0; }
    internal static void BeginSuppress() { suppressDepth++; }
    /// <summary>
    /// The counter never goes below zero, so an unmatched EndSuppress does nothing.
    /// </summary>
    internal static void EndSuppress() { if (suppressDepth > 0) suppressDepth--; }
    public static void Step() { if (suppressDepth > 0) return; if (++steps > StepLimit) throw new LimitException(); }

    // Closes loops for popped nodes. When the node stack runs empty, a fresh
    // node for the first target is returned.
    public static ItemNode ClosePopped(SolutionTree tree, ItemNode node) {
        while (node != null && Closable(tree, node)) {
            node.parents[0].SolveOne();
            Closed++;
            int k = tree.nodeStack.Count - 1;
            // An empty stack hands back a fresh node for the first target instead of null.
            if (k < 0) return new ItemNode(tree.targets[0].itemId, 0, tree);
            node = tree.nodeStack[k];
            tree.nodeStack.RemoveAt(k);
        }
        return node;
    }

    // Close an upstream cycle when the parent path returns to the item's node,
    // every recipe on it is user-chosen or the newest tier, and the loop gain
    // stays below MaxGain.
    public static bool Closable(SolutionTree tree, ItemNode node) {
        if (node.parents.Count == 0) return false;
        ItemNode anchor;
        // The item must already have a different node with unsolved work; the cycle ends at that
        // node.
        if (!tree.itemNodes.TryGetValue(node.itemId, out anchor) || anchor == node || anchor.unsolvedCount <= 0) return false;

        var path = new List<ItemNode>();
        var seen = new HashSet<ItemNode>();
        ItemNode at = node.parents[0];
        while (true) {
            if (at == null || at.mainRecipe == null || !seen.Add(at)) return false;
            ItemConfig cfg;
            ItemData item;
            // A path node without a user-chosen recipe fails if its recipe is not the last in the
            // item's list; items missing from itemDict pass.
            if (!(tree.userPreference.itemConfigs.TryGetValue(at.itemId, out cfg) && cfg.recipeID > 0) &&
                CalcDB.itemDict.TryGetValue(at.itemId, out item) && item.recipes.IndexOf(at.mainRecipe.recipeNorm) < item.recipes.Count - 1) return false;
            path.Add(at);
            if (at == anchor) break;
            if (at.parents.Count == 0) return false;
            at = at.parents[0];
        }
        return Gain(path, node.itemId) < MaxGain;
    }

    /// <summary>
    /// Multiplies, node by node, the amount of the previous item consumed per unit produced.
    /// Example: 2 consumed per 4 produced, then 1 per 2, gives 0.25, below MaxGain. Speed figures
    /// are tried first; recipe counts replace both when they give no output.
    /// </summary>
    public static double Gain(List<ItemNode> path, int item) {
        double gain = 1;
        int consume = item;
        foreach (ItemNode node in path) {
            double produce = 0, consumed = 0;
            if (node.mainRecipe.userPreference != null) {
                produce = CalcFixes.GetOutputSpeedByChangedCount(node.mainRecipe, node.itemId, 1);
                consumed = node.mainRecipe.GetInputSpeedByChangedCount(consume, 1);
            }
            if (produce <= 0) {
                NormalizedRecipe r = node.mainRecipe.recipeNorm;
                produce = Count(r.products, r.productCounts, node.itemId);
                consumed = Count(r.resources, r.resourceCounts, consume);
            }
            // A node that cannot make its own item returns MaxValue, so the loop is never
            // accepted.
            if (produce <= 0) return double.MaxValue;
            gain *= consumed / produce;
            consume = node.itemId;
        }
        return gain;
    }

    // Report-side estimate for one simple production path.
    public static double Gain(UserPreference pref, List<int> loop) {
        if (loop.Count < 2) return double.MaxValue;
        double gain = 1;
        for (int i = 0; i + 1 < loop.Count; i++) {
            NormalizedRecipe recipe = null;
            ItemConfig cfg;
            if (pref.itemConfigs.TryGetValue(loop[i], out cfg) && cfg.recipeID > 0) CalcDB.recipeDict.TryGetValue(cfg.recipeID, out recipe);
            if (recipe == null) recipe = CalcDB.itemDict[loop[i]].recipes[0];
            double produced = Count(recipe.products, recipe.productCounts, loop[i]);
            if (produced <= 0) return double.MaxValue;
            gain *= Count(recipe.resources, recipe.resourceCounts, loop[i + 1]) / produced;
        }
        return gain;
    }
    /// <summary>
    /// Adds the counts at every matching position, so an id listed twice counts twice; returns 0 if
    /// absent.
    /// </summary>
    static double Count(int[] ids, int[] counts, int id) { double n = 0; for (int i = 0; i < ids.Length; i++) if (ids[i] == id) n += counts[i]; return n; }
}
