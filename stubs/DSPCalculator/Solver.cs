// Stand-in for the calculator mod's tree solver: each needed item gets one node that its main
// recipe satisfies; the recipe's inputs are pushed as new needs and popped until none is left.
using System;
using System.Collections.Generic;
using DSPCalculator.Logic.LP;

namespace DSPCalculator.Logic {
    public class ItemTarget {
        public int itemId;
        public double speed;
        public ItemTarget(int itemId, double speed) { this.itemId = itemId; this.speed = speed; }
    }

    public class ItemNode {
        public int itemId;
        public double needSpeed, satisfiedSpeed, speedFromOre;
        public RecipeInfo mainRecipe;
        public List<RecipeInfo> byProductRecipes = new List<RecipeInfo>();
        public List<ItemNode> parents = new List<ItemNode>();
        // Pushed needs of this item not yet popped.
        public int unsolvedCount;
        public SolutionTree solutionTree;

        public ItemNode(int itemId, double needSpeed, SolutionTree tree) {
            this.itemId = itemId; this.needSpeed = needSpeed; solutionTree = tree;
        }

        public bool IsOre(UserPreference pref) { return IsOre(itemId, pref); }
        internal static bool IsOre(int itemId, UserPreference pref) {
            if (!CalcDB.itemDict.TryGetValue(itemId, out ItemData data)) return true;
            bool ore = data.defaultAsOre || data.recipes.Count == 0;
            if (pref.itemConfigs.TryGetValue(itemId, out ItemConfig cfg)) {
                ore |= cfg.consideredAsOre;
                if (cfg.forceNotOre && data.recipes.Count > 0) ore = false;
            }
            return ore;
        }

        // Covers what this popped need leaves short on the item's node, from ore or from the
        // main recipe, whose inputs become new needs.
        public void SolveOne() {
            SolutionTree tree = solutionTree;
            ItemNode node = tree.itemNodes.TryGetValue(itemId, out ItemNode n) ? n : this;
            if (node.unsolvedCount > 0) node.unsolvedCount--;
            double shortfall = node.needSpeed - node.satisfiedSpeed;
            double cover = node == this ? shortfall : Math.Min(shortfall, needSpeed);
            if (cover <= 1e-6) return;
            UserPreference pref = tree.userPreference;
            if (node.IsOre(pref)) { node.speedFromOre += cover; node.satisfiedSpeed += cover; return; }
            if (node.mainRecipe == null) {
                ItemData data = CalcDB.itemDict[itemId];
                NormalizedRecipe r = null;
                if (pref.itemConfigs.TryGetValue(itemId, out ItemConfig cfg) && cfg.recipeID > 0) CalcDB.recipeDict.TryGetValue(cfg.recipeID, out r);
                node.mainRecipe = tree.GetRecipeInfo(r ?? data.recipes[0]);
            }
            RecipeInfo ri = node.mainRecipe;
            double added = ri.CalcCountByOutputSpeed(itemId, cover);
            ri.count += added;
            foreach (int product in ri.productIndices.Keys) {
                ItemNode p = tree.GetNode(product);
                p.satisfiedSpeed += ri.GetOutputSpeedByChangedCount(product, added);
                if (product != itemId && !p.byProductRecipes.Contains(ri)) p.byProductRecipes.Add(ri);
            }
            foreach (int input in ri.resourceIndices.Keys) {
                var need = new ItemNode(input, ri.GetInputSpeedByChangedCount(input, added), tree);
                need.parents.Add(node);
                tree.Push(need);
            }
        }
    }

    public class SolutionTree {
        public UserPreference userPreference = new UserPreference();
        public List<ItemTarget> targets = new List<ItemTarget>();
        public Dictionary<int, ItemNode> itemNodes = new Dictionary<int, ItemNode>();
        public Dictionary<int, RecipeInfo> recipeInfos = new Dictionary<int, RecipeInfo>();
        public List<ItemNode> nodeStack = new List<ItemNode>();
        // Proliferator items used per second, by item id.
        public Dictionary<int, double> proliferatorUsed = new Dictionary<int, double>();

        public ItemNode GetNode(int itemId) {
            if (!itemNodes.TryGetValue(itemId, out ItemNode n)) itemNodes[itemId] = n = new ItemNode(itemId, 0, this);
            return n;
        }
        public RecipeInfo GetRecipeInfo(NormalizedRecipe r) {
            if (!recipeInfos.TryGetValue(r.ID, out RecipeInfo ri)) recipeInfos[r.ID] = ri = new RecipeInfo(r, userPreference);
            return ri;
        }
        // The first need of an item makes its node; later ones add to it.
        public void Push(ItemNode need) {
            if (!itemNodes.TryGetValue(need.itemId, out ItemNode node)) itemNodes[need.itemId] = node = need;
            else node.needSpeed += need.needSpeed;
            if (node.parents.Count == 0) node.parents.AddRange(need.parents);
            node.unsolvedCount++;
            nodeStack.Add(need);
        }
        public ItemNode Pop() {
            ItemNode n = nodeStack[nodeStack.Count - 1];
            nodeStack.RemoveAt(nodeStack.Count - 1);
            return n;
        }

        public bool Solve() {
            itemNodes.Clear(); recipeInfos.Clear(); nodeStack.Clear(); proliferatorUsed.Clear();
            if (targets.Count == 0 || targets.Exists(t => !(t.speed > 0))) return false;
            if (userPreference.useLinearSolver) {
                if (!new LPProductionCalculator(this).Solve()) return false;
            }
            else {
                foreach (ItemTarget t in targets) Push(new ItemNode(t.itemId, t.speed, this));
                while (nodeStack.Count > 0) Pop().SolveOne();
            }
            CalcProliferator();
            return true;
        }
        public bool ReSolve(double speed) {
            targets[0].speed = speed;
            return Solve();
        }

        public void CalcProliferator() {
            if (!userPreference.solveProliferators) return;
            foreach (RecipeInfo ri in recipeInfos.Values) CalcProliferatorInProductLine(ri);
        }

        // Adds the proliferator items one recipe sprays, at the level the user chose among the
        // proliferator levels; false when that level is not one of them.
        public bool CalcProliferatorInProductLine(RecipeInfo ri) {
            int[] ids = new int[3];
            int[] abilities = new int[3];
            int[] sprays = new int[3];
            double[] used = new double[3];
            if (CalcDB.proliferatorItemIds.Count < 3) return false;
            for (int i = 0; i < 3; i++) {
                ids[i] = CalcDB.proliferatorItemIds[i];
                abilities[i] = CalcDB.proliferatorAbilitiesMap[ids[i]];
                sprays[i] = LDB.items.Select(ids[i])?.HpMax ?? 0;
            }
            // Levels must rise with the index.
            for (int i = 1; i < 3; i++) if (abilities[i] < abilities[i - 1]) return false;
            ri.GetProliferatorUsed(out double sprayed);
            bool found = false;
            for (int i = 0; i < 3; i++)
                if (abilities[i] == userPreference.incAbility && sprays[i] > 0) { used[i] = sprayed / sprays[i]; found = true; }
            if (!found) return false;
            for (int i = 0; i < 3; i++)
                if (used[i] > 0) proliferatorUsed[ids[i]] = (proliferatorUsed.TryGetValue(ids[i], out double u) ? u : 0) + used[i];
            return true;
        }
    }
}
