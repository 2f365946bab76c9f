/*
 * Keeps the calculator's tree solver from running forever on production loops. Step advances a
 * per-thread counter and throws LimitException once it passes StepLimit, and Reset clears that
 * counter. ClosePopped uses Closable to spot a popped node that feeds back through recipe parents
 * into an earlier unsolved node of the same item. It closes that cycle only when Gain shows the
 * cycle needs less than MaxGain of its own item per unit made.
 */
using System;
using System.Collections.Generic;
using DSPCalculator.Logic;

public static class Loops
{
    // Production loops and byproduct cycles do not necessarily settle. This bound protects every caller.
    public const int StepLimit = 3000000;

    // A material may feed a recipe loop without exceeding the other requested outputs.
    public const double MaxGain = 0.95;

    [ThreadStatic] private static int steps;
    public static int Closed;

    public sealed class LimitException : Exception
    {
        public LimitException() : base("production loop did not settle") {}
    }

    public static void Reset()
    {
        steps = 0;
    }

    public static void Step()
    {
        if (++steps > StepLimit) {
            throw new LimitException();
        }
    }

    /// <summary>
    /// While the current node closes a cycle, this calls SolveOne on its first parent and pops the
    /// next node off tree.nodeStack. It returns the first node that does not close a cycle, or null
    /// when given null.
    /// </summary>
    public static ItemNode ClosePopped(SolutionTree tree, ItemNode node)
    {
        while (node != null && Closable(tree, node)) {
            node.parents[0].SolveOne();
            Closed++;
            int i = tree.nodeStack.Count - 1;
            if (i < 0) {
                // Never drain the target stack. Preserve the original stop behavior.
                return new ItemNode(tree.targets[0].itemId, 0, tree);
            }
            node = tree.nodeStack[i];
            tree.nodeStack.RemoveAt(i);
        }
        return node;
    }

    public static bool Closable(SolutionTree tree, ItemNode node)
    {
        ItemNode ancestor;
        // A node qualifies only if it has a parent and tree.itemNodes maps its item to a different
        // node that still has unsolved work.
        if (node.parents.Count == 0 || !tree.itemNodes.TryGetValue(node.itemId, out ancestor)
            || ReferenceEquals(ancestor, node) || ancestor.unsolvedCount <= 0) {
            return false;
        }
        // Close only recipe-level cycles. Treating every earlier item node as an ancestor corrupts normal replicated solutions.
        var path = new List<ItemNode>();
        ItemNode cur = node.parents[0];
        while (true) {
            if (cur.mainRecipe == null) {
                return false;
            }
            bool pinned = tree.userPreference.itemConfigs.TryGetValue(cur.itemId, out ItemConfig cfg) && cfg.recipeID > 0;
            ItemData item;
            // Each node on the walk must have a user-pinned recipe or use the last recipe listed
            // for its item; otherwise the cycle is not closed.
            if (!pinned && CalcDB.itemDict.TryGetValue(cur.itemId, out item) && item.recipes.IndexOf(cur.mainRecipe.recipeNorm) < item.recipes.Count - 1) {
                return false;
            }
            path.Add(cur);
            // The walk stops at the ancestor node itself by reference, so the ancestor is the last
            // entry in path.
            if (cur == ancestor) {
                break;
            }
            if (cur.parents.Count == 0) {
                return false;
            }
            cur = cur.parents[0];
        }
        return Gain(path, node.itemId) < MaxGain;
    }

    public static double Gain(List<ItemNode> path, int item)
    {
        double gain = 1;
        foreach (ItemNode n in path) {
            var r = n.mainRecipe.recipeNorm;
            double produced = Count(r.products, r.productCounts, n.itemId);
            if (produced <= 0) {
                return double.MaxValue;
            }
            // Each step multiplies in the previous item consumed per unit of this node's item
            // made. Example: 1 A for 2 B gives 0.5, then 1 B for 1 A gives 1, so the loop's gain
            // of 0.5 is under MaxGain and the loop closes.
            gain *= Count(r.resources, r.resourceCounts, item) / produced;
            item = n.itemId;
        }
        return gain;
    }

    public static double Gain(UserPreference pref, List<int> loop)
    {
        if (loop.Count < 2) {
            return double.MaxValue;
        }
        double gain = 1;
        for (int i = 0; i + 1 < loop.Count; i++) {
            NormalizedRecipe r = null;
            // The user's pinned recipe is used when it is set and found, otherwise the item's
            // first recipe; the item must exist in CalcDB.itemDict.
            if (pref.itemConfigs.TryGetValue(loop[i], out ItemConfig cfg) && cfg.recipeID > 0) {
                CalcDB.recipeDict.TryGetValue(cfg.recipeID, out r);
            }
            if (r == null) {
                r = CalcDB.itemDict[loop[i]].recipes[0];
            }
            double produced = Count(r.products, r.productCounts, loop[i]);
            if (produced <= 0) {
                return double.MaxValue;
            }
            gain *= Count(r.resources, r.resourceCounts, loop[i + 1]) / produced;
        }
        return gain;
    }

    private static double Count(int[] ids, int[] counts, int id)
    {
        double s = 0;
        for (int i = 0; i < ids.Length; i++) {
            if (ids[i] == id) {
                s += counts[i];
            }
        }
        return s;
    }
}
