/*
 * Checks the catalog that CalcDB builds from the sample data: proliferator levels, which recipes
 * it keeps, the recipe order per item under each mod setting, and the recipe CSV written beside
 * the assembly. Each test calls Start.Init first, and that call reloads the sample file before the
 * catalog is built. ValidRecipe is probed by changing one field at a time of a recipe that is
 * otherwise accepted.
 */
using System;
using System.IO;
using System.Linq;
using CalculatorPatch;
using DSPCalculator.Logic;
using Xunit;

public class CatalogTests {
    /// <summary>
    /// Returns the recipe IDs of an item in the order the catalog keeps them, so tests can check
    /// which one comes first.
    /// </summary>
    static int[] Order(int item) => CalcDB.itemDict[item].recipes.Select(r => r.ID).ToArray();

    [Fact]
    public void InitCompletesTheCatalog() {
        Start.Init();
        Assert.Equal(new[] { 1141, 1142, 1143, 1145 }, CalcDB.proliferatorItemIds);
        // Level 6 maps to 1145 and back: from item to level in one map, from level to item in the
        // other.
        Assert.Equal(6, CalcDB.proliferatorAbilitiesMap[1145]);
        Assert.Equal(1145, CalcDB.proliferatorAbilityToId[6]);
        Assert.True(CalcDB.recipeDict.ContainsKey(115));
        // Recipe 999 is left out of recipeDict but is still written to the CSV checked below.
        Assert.False(CalcDB.recipeDict.ContainsKey(999));
        Assert.Equal(new[] { 2303, 2304 }, CalcDB.assemblerListByType[4].Select(a => a.ID));
        Assert.Equal(120, CalcDB.assemblerListByType[8].Single().speed);
        // The CSV is read from the folder of the assembly that holds CalcDB, not from the working
        // folder. Rows quote the name and join list fields with semicolons, as in the circuit
        // board row: inputs 1101;1104 with counts 2;1.
        string[] csv = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(CalcDB).Assembly.Location), "DSPCalculator-recipes.csv"));
        Assert.StartsWith("id,name,type,seconds", csv[0]);
        Assert.Contains("999,\"Broken recipe\",1,1,1001,,1101,1,False,0,False,False", csv);
        Assert.Contains("50,\"Circuit board\",4,1,1101;1104,2;1,1301,2,False,3,True,False", csv);
    }

    /// <summary>
    /// Builds a recipe that always has ID 1 and 60 ticks unless told otherwise; only the type and
    /// the item lists vary per case.
    /// </summary>
    static RecipeProto Recipe(ERecipeType type, int[] items, int[] counts, int[] results, int[] resultCounts, int ticks = 60) =>
        new RecipeProto { ID = 1, Type = type, Items = items, ItemCounts = counts, Results = results, ResultCounts = resultCounts, TimeSpend = ticks };

    [Fact]
    public void ValidRecipeRefusals() {
        Start.Init();
        // Accepted cases: a one-step smelt, a smelt with no inputs at all, and a fractionation of
        // 100 of 1120 into one 1121.
        Assert.True(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 })));
        Assert.True(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new int[0], new int[0], new[] { 1101 }, new[] { 1 })));
        Assert.True(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Fractionate, new[] { 1120 }, new[] { 100 }, new[] { 1121 }, new[] { 1 })));
        Assert.False(RecipeUpdates.ValidRecipe(null));
        // Each refusal from here changes one thing: a null recipe, null or shorter counts, no
        // results, zero ticks, a zero input count, input item 4242, or a negative result count.
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new[] { 1001 }, null, new[] { 1101 }, new[] { 1 })));
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new[] { 1001 }, new int[0], new[] { 1101 }, new[] { 1 })));
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new[] { 1001 }, new[] { 1 }, new int[0], new int[0])));
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 }, 0)));
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new[] { 1001 }, new[] { 0 }, new[] { 1101 }, new[] { 1 })));
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new[] { 4242 }, new[] { 1 }, new[] { 1101 }, new[] { 1 })));
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Smelt, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { -1 })));
        // Fractionation is refused when the input count is 1 with an output of 2, when the result
        // is the input item again, and when there are two inputs.
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Fractionate, new[] { 1120 }, new[] { 1 }, new[] { 1121 }, new[] { 2 })));
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Fractionate, new[] { 1120 }, new[] { 100 }, new[] { 1120 }, new[] { 1 })));
        Assert.False(RecipeUpdates.ValidRecipe(Recipe(ERecipeType.Fractionate, new[] { 1120, 1000 }, new[] { 100, 1 }, new[] { 1121 }, new[] { 1 })));
    }

    [Fact]
    public void ExtraSprayLevelNeedsAFreeLevelAndTableEntries() {
        // Level 6 has no entry in tables cut to six levels; level 4 is a native one and 11 is past
        // the limit, so only the level 5 item joins.
        Start.Init(beforeInit: () => {
            // These edits run after the sample data loads and before CalcDB.TryInit, so the
            // catalog is built from the extended item and model sets.
            LDB.items = new ProtoSet<ItemProto>(LDB.items.dataArray.Concat(new[] {
                new ItemProto { ID = 1147, Ability = 4 }, new ItemProto { ID = 1148, Ability = 11 },
                new ItemProto { ID = 1149, Ability = 5 }, new ItemProto { ID = 1150, Ability = 5 } }).ToArray());
            // Model 99 lists spray items in this order. 1150 repeats level 5 after 1149, and 4242
            // is not among the added items; neither is expected to join.
            LDB.models = new ProtoSet<ModelProto>(LDB.models.dataArray.Append(new ModelProto {
                ID = 99, prefabDesc = new PrefabDesc { incItemId = new[] { 1147, 1148, 4242, 1149, 1150 } } }).ToArray());
            // Keeps only the first six entries of the table, indices 0 to 5.
            Cargo.incTableMilli = Cargo.incTableMilli[..6];
        });
        // 1145 drops out with level 6, and 1149 takes the fourth place.
        Assert.Equal(new[] { 1141, 1142, 1143, 1149 }, CalcDB.proliferatorItemIds);
        Assert.Equal(5, CalcDB.proliferatorAbilitiesMap[1149]);
    }

    [Fact]
    public void OwnRecipesArrangedForEachMod() {
        Start.Init();
        // With default settings, 7002 is listed before recipe 1 for 1101 and 9801 before 3 for
        // 1104, and 7001 is in the catalog.
        Assert.Equal(new[] { 7002, 1 }, Order(1101));
        Assert.Equal(new[] { 9801, 3 }, Order(1104));
        Assert.True(CalcDB.recipeDict.ContainsKey(7001));

        Start.Init(enrichment: true);
        // With the enrichment override, 1101 gets recipe 1 first and 7001 is gone, while 1104
        // keeps its order.
        Assert.Equal(new[] { 1, 7002 }, Order(1101));
        Assert.Equal(new[] { 9801, 3 }, Order(1104));
        Assert.False(CalcDB.recipeDict.ContainsKey(7001));

        Start.Init(trash: true);
        // With the trash override, only 1104's order flips. 5201 becomes raw by default, and 1104
        // does not.
        Assert.Equal(new[] { 7002, 1 }, Order(1101));
        Assert.Equal(new[] { 3, 9801 }, Order(1104));
        Assert.True(CalcDB.itemDict[5201].defaultAsOre);
        Assert.False(CalcDB.itemDict[1104].defaultAsOre);
    }

    [Fact]
    public void GenesisBookPrefersMainOutputAndAddsFilterMachines() {
        Start.Init();
        // Without GenesisBook, recipe 58 leads for 1109 and machine 2320 is absent.
        Assert.Equal(new[] { 58, 17 }, Order(1109));
        Assert.DoesNotContain(CalcDB.assemblerListByType[2], a => a.ID == 2320);

        Start.Init(gb: true);
        // With GenesisBook, 17 leads for 1109 while 58 leads for 1120. Machine 2320 joins types 2
        // and 3 but not 4, and recipe 429 is kept.
        Assert.Equal(new[] { 17, 58 }, Order(1109));
        Assert.Equal(new[] { 58, 16 }, Order(1120));
        Assert.Contains(CalcDB.assemblerListByType[2], a => a.ID == 2320);
        Assert.Contains(CalcDB.assemblerListByType[3], a => a.ID == 2320);
        Assert.DoesNotContain(CalcDB.assemblerListByType[4], a => a.ID == 2320);
        Assert.True(CalcDB.recipeDict.ContainsKey(429));
    }
}
