// Stand-in for the calculator mod's linear solver: recipe counts and ore supplies as variables of a
// linear program (Google OR-Tools, GLOP) that covers every target at the least ore.
using System.Collections.Generic;
using Google.OrTools.LinearSolver;

namespace DSPCalculator.Logic.LP {
    public class LPProductionCalculator {
        SolutionTree tree;
        UserPreference pref;
        Dictionary<int, RecipeInfo> recipeInfoCache;
        Solver solver;
        Dictionary<int, Variable> recipeVars = new Dictionary<int, Variable>();
        Dictionary<int, Variable> oreVars = new Dictionary<int, Variable>();
        Dictionary<int, LinearExpr> balance = new Dictionary<int, LinearExpr>();
        Dictionary<int, NormalizedRecipe> recipes = new Dictionary<int, NormalizedRecipe>();

        public LPProductionCalculator(SolutionTree tree) { this.tree = tree; pref = tree.userPreference; }

        static bool IsOre(int itemId, UserPreference pref) { return ItemNode.IsOre(itemId, pref); }

        LinearExpr Balance(int itemId) { return balance.TryGetValue(itemId, out LinearExpr e) ? e : new LinearExpr(); }

        // Walks from the targets through every candidate recipe of each item that is not raw.
        void BuildModel() {
            var queue = new Queue<int>();
            var seen = new HashSet<int>();
            foreach (ItemTarget t in tree.targets) if (seen.Add(t.itemId)) queue.Enqueue(t.itemId);
            while (queue.Count > 0) {
                int itemId = queue.Dequeue();
                if (IsOre(itemId, pref)) {
                    Variable ore = oreVars[itemId] = solver.MakeNumVar(0, double.PositiveInfinity, "ore" + itemId);
                    balance[itemId] = Balance(itemId) + ore;
                    continue;
                }
                int pinned = pref.itemConfigs.TryGetValue(itemId, out ItemConfig cfg) ? cfg.recipeID : 0;
                List<NormalizedRecipe> candidates = CalcDB.itemDict[itemId].recipes;
                foreach (NormalizedRecipe r in candidates) {
                    if (pinned > 0 && r.ID != pinned || recipeVars.ContainsKey(r.ID)) continue;
                    Variable x = recipeVars[r.ID] = solver.MakeNumVar(0, double.PositiveInfinity, "r" + r.ID);
                    recipes[r.ID] = r;
                    GetEffectiveRates(r, out Dictionary<int, double> outputRates);
                    foreach (var kv in outputRates) balance[kv.Key] = Balance(kv.Key) + kv.Value * x;
                    for (int i = 0; i < r.resources.Length; i++) {
                        balance[r.resources[i]] = Balance(r.resources[i]) - r.resourceCounts[i] / r.time * x;
                        if (seen.Add(r.resources[i])) queue.Enqueue(r.resources[i]);
                    }
                }
            }
        }

        // Items per second each product gives at count 1.
        void GetEffectiveRates(NormalizedRecipe recipe, out Dictionary<int, double> outputRates) {
            outputRates = new Dictionary<int, double>();
            for (int i = 0; i < recipe.products.Length; i++) outputRates[recipe.products[i]] = recipe.productCounts[i] / recipe.time;
        }

        public bool Solve() {
            solver = Solver.CreateSolver("GLOP");
            BuildModel();
            var targetSpeed = new Dictionary<int, double>();
            foreach (ItemTarget t in tree.targets) targetSpeed[t.itemId] = (targetSpeed.TryGetValue(t.itemId, out double s) ? s : 0) + t.speed;
            foreach (var kv in balance) solver.Add(kv.Value >= (targetSpeed.TryGetValue(kv.Key, out double s) ? s : 0));
            LinearExpr cost = new LinearExpr();
            foreach (Variable ore in oreVars.Values) cost += ore;
            foreach (Variable x in recipeVars.Values) cost += 1e-6 * x;
            solver.Minimize(cost);
            if (solver.Solve() != Solver.ResultStatus.OPTIMAL) return false;
            // The recipes in use become the tree's recipes, each the main recipe of its first
            // product and a by-product recipe of the others.
            recipeInfoCache = new Dictionary<int, RecipeInfo>();
            foreach (var kv in recipeVars) {
                double count = kv.Value.SolutionValue();
                if (count <= 1e-9) continue;
                RecipeInfo ri = tree.GetRecipeInfo(recipes[kv.Key]);
                ri.count = count;
                recipeInfoCache[kv.Key] = ri;
                foreach (int product in ri.productIndices.Keys) {
                    ItemNode n = tree.GetNode(product);
                    n.satisfiedSpeed += ri.GetOutputSpeedByChangedCount(product, count);
                    if (product == ri.recipeNorm.products[0] && n.mainRecipe == null) n.mainRecipe = ri;
                    else if (!n.byProductRecipes.Contains(ri)) n.byProductRecipes.Add(ri);
                }
                foreach (int input in ri.resourceIndices.Keys) tree.GetNode(input).needSpeed += ri.GetInputSpeedByChangedCount(input, count);
            }
            foreach (var kv in targetSpeed) tree.GetNode(kv.Key).needSpeed += kv.Value;
            foreach (var kv in oreVars) {
                ItemNode n = tree.GetNode(kv.Key);
                n.speedFromOre = kv.Value.SolutionValue();
                n.satisfiedSpeed += n.speedFromOre;
            }
            return true;
        }
    }
}
