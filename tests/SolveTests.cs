/*
 * Checks the solver on the sample data: machine rates with proliferator and bonus factors, tree
 * solving with its loop breaker and balancing step, the step limit, refused recipe choices, the
 * linear solver, and Simplex.Minimize on its own. Loops.Closed and Balance.Improved are static
 * counters that carry over between solves, so tests compare them against values read before the
 * solve.
 */
using System.Linq;
using DSPCalculator.Logic;
using Xunit;

public class SolveTests {
    [Fact]
    public void RatesAddBonusesAndPowerAndFractionatorSpray() {
        Start.Init(gb: true);
        Loops.Reset();
        var pref = new UserPreference { solveProliferators = true, incAbility = 4 };
        // Extra output 0.25 at level 4 plus a 0.1 bonus factor: 1.35, not 1.25 * 1.1.
        var board = new RecipeInfo(CalcDB.recipeDict[50], pref) { bonusFactor = 1.1, count = 1 };
        // Recipe 50 makes 2 of 1301 per 1-second cycle, so one machine gives 2 × 1.35 = 2.7 per
        // second; CalcCountByOutputSpeed turns 2.7 back into 1 machine.
        Assert.Equal(2.7, board.GetOutputSpeedByChangedCount(1301, 1), 9);
        Assert.Equal(2.7, board.GetOutputSpeedOriProto(0, 1), 9);
        Assert.Equal(1, board.CalcCountByOutputSpeed(1301, 2.7), 9);
        // 1.33 Assembler Mk.I at 4500 per tick and ratio 2.5, plus power factor 3: 7500 * 3 / 2.
        Assert.Equal(900000 + 2250000, board.GetTotalEnergyConsumption(), 3);
        // Recipe 115 is the fractionation; with count 1 it is expected to report exactly one
        // spray.
        var fractionation = new RecipeInfo(CalcDB.recipeDict[115], pref) { count = 1 };
        fractionation.GetProliferatorUsed(out double sprays);
        Assert.Equal(1, sprays, 9);
    }

    [Fact]
    public void TreeSolveBreaksLoopsAndRebalances() {
        Start.Init();
        // A pinned recipe that needs its own product back: the input is taken as raw.
        SolutionTree forced = Start.Tree(1123, 1, p => p.itemConfigs[1123] = Start.Pin(1123, 34));
        // Recipe 34 for 1123 needs 1124 back, so 1124 is marked raw, and the 1 per second it needs
        // comes from ore.
        Assert.True(forced.Solve());
        Assert.True(forced.userPreference.itemConfigs[1124].consideredAsOre);
        Assert.Equal(1, forced.itemNodes[1124].speedFromOre, 6);
        // A loop that settles is closed on pop.
        int closed = Loops.Closed;
        SolutionTree cracking = Start.Tree(1120, 1, p => p.itemConfigs[1120] = Start.Pin(1120, 58));
        Assert.True(cracking.Solve());
        Assert.True(Loops.Closed > closed);
        // The 1e-6 margin allows for rounding in the settled loop.
        Assert.True(cracking.itemNodes[1120].satisfiedSpeed >= cracking.itemNodes[1120].needSpeed - 1e-6);
    }

    [Fact]
    public void BalanceTakesTheCheaperPlanOnlyWhenClearlyBetter() {
        // Graphite and hydrogen: the tree makes hydrogen by plasma refining first, though X-ray
        // cracking for the graphite gives it back.
        Start.Init(beforeInit: () => {
            LDB.items = new ProtoSet<ItemProto>(LDB.items.dataArray.Append(new ItemProto { ID = 1802, Name = "Test fuel" }).ToArray());
            LDB.recipes = new ProtoSet<RecipeProto>(LDB.recipes.dataArray.Append(new RecipeProto { ID = 60, Name = "Test fuel", Type = ERecipeType.Assemble,
                Items = new[] { 1109, 1120 }, ItemCounts = new[] { 1, 1 }, Results = new[] { 1802 }, ResultCounts = new[] { 1 }, TimeSpend = 60, GridIndex = 1401 }).ToArray());
        });
        // Exactly one improvement is expected for this tree, leaving 1 per second of 1007 from
        // ore. A second Optimize call then finds nothing more.
        int improved = Balance.Improved;
        SolutionTree t = Start.Tree(1802, 1);
        Assert.True(t.Solve());
        Assert.Equal(improved + 1, Balance.Improved);
        Assert.Equal(1, t.itemNodes[1007].speedFromOre, 6);
        Assert.False(Balance.Optimize(t));
    }

    [Fact]
    public void StepLimitFailsADivergingLoop() {
        Start.Init();
        // With 1124 forced not raw the loop breaker cannot act, so the solve is expected to fail
        // and print the step-limit message.
        SolutionTree t = Start.Tree(1123, 1, p => {
            p.itemConfigs[1123] = Start.Pin(1123, 34);
            p.itemConfigs[1124] = new ItemConfig(1124) { forceNotOre = true };
        });
        Assert.Contains("production loop did not settle", Start.Output(() => Assert.False(t.Solve())));
    }

    [Fact]
    public void RefusedSelectionAndFailedProliferatorLine() {
        Start.Init(gb: true);
        // Pinning recipe 429 for 1003 is refused with a popup, which the stub prints and
        // Start.Output captures.
        SolutionTree recovery = Start.Tree(1202, 1, p => p.itemConfigs[1003] = Start.Pin(1003, 429));
        Assert.Contains("[popup] GenesisBook material recovery depends on incoming trash", Start.Output(() => Assert.False(recovery.Solve())));

        Start.Init();
        // At level 6 the solve draws on 1145, the level-6 item; at level 3 it is expected to fail.
        SolutionTree fourth = Start.Tree(1301, 2, p => { p.solveProliferators = true; p.incAbility = 6; });
        Assert.True(fourth.Solve());
        Assert.True(fourth.proliferatorUsed[1145] > 0);
        SolutionTree none = Start.Tree(1301, 2, p => { p.solveProliferators = true; p.incAbility = 3; });
        Assert.False(none.Solve());
    }

    [Fact]
    public void LinearSolverUsesCandidatesAndFullRates() {
        Start.Init(enrichment: true);
        // The enrichment recipe needs less ore but competes with the ordinary one.
        SolutionTree iron = Start.Tree(1101, 1, p => p.useLinearSolver = true);
        Assert.True(iron.Solve());
        Assert.Equal(new[] { 1 }, iron.recipeInfos.Keys);
        Assert.Equal(1, iron.itemNodes[1001].speedFromOre, 6);
        // With level-4 extra output each machine gives 2 × 1.25 = 2.5 per second, so a target of 2
        // per second needs 0.8 machines.
        SolutionTree board = Start.Tree(1301, 2, p => { p.useLinearSolver = true; p.solveProliferators = true; p.incAbility = 4; });
        Assert.True(board.Solve());
        Assert.Equal(0.8, board.recipeInfos[50].count, 6);
    }

    [Fact]
    public void SimplexOptimalAndInfeasible() {
        // Both rows hold with equality at the answer: 1.6 + 2 × 1.2 = 4 and 3 × 1.6 + 1.2 = 6, for
        // a cost of 2.8.
        double[] x = Simplex.Minimize(new double[,] { { 1, 2 }, { 3, 1 } }, new double[] { 4, 6 }, new double[] { 1, 1 });
        Assert.Equal(1.6, x[0], 9);
        Assert.Equal(1.2, x[1], 9);
        // No non-negative x gives -x the value 1, so null is expected.
        Assert.Null(Simplex.Minimize(new double[,] { { -1 } }, new double[] { 1 }, new double[] { 1 }));
    }
}
