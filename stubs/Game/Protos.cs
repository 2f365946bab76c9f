// Stand-in for the game's data tables (LDB and its protos) and cargo tables, filled from a JSON
// data file by LDB.Load; no game content is held in code.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

public class Proto {
    public int ID;
    public string Name;
    /// <summary>
    /// Gives Name unchanged, while the game's name holds the translated Name.
    /// </summary>
    public string name => Name;
}

public class ItemProto : Proto {
    public int Ability;
    public int ModelIndex;
    // Sprays one proliferator item gives.
    public int HpMax;
    Sprite sprite;
    /// <summary>
    /// A new sprite named after the item, where the game loads the icon image from its resources.
    /// </summary>
    public Sprite iconSprite => sprite ?? (sprite = new Sprite(Name + " icon"));
}

public enum ERecipeType { None = 0, Smelt = 1, Chemical = 2, Refine = 3, Assemble = 4, Particle = 5, Fractionate = 8 }

public class RecipeProto : Proto {
    public ERecipeType Type;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public int TimeSpend;
    public int GridIndex;
    public bool productive;
    public int PowerFactor;
    Sprite sprite;
    public Sprite iconSprite => sprite ?? (sprite = new Sprite(Name + " icon"));
}

public class TechProto : Proto { public int[] UnlockRecipes; }

public class PrefabDesc {
    public bool isAssembler, isFractionator, isBelt;
    public ERecipeType assemblerRecipeType;
    public int assemblerSpeed;
    public int beltSpeed;
    public long workEnergyPerTick;
    public int[] incItemId;
}

public class ModelProto : Proto { public PrefabDesc prefabDesc; }

public class ProtoSet<T> where T : Proto {
    public T[] dataArray = new T[0];
    readonly Dictionary<int, T> byId = new Dictionary<int, T>();
    public ProtoSet(T[] data) {
        dataArray = data ?? new T[0];
        foreach (T p in dataArray) if (p != null && !byId.ContainsKey(p.ID)) byId[p.ID] = p;
    }
    public T Select(int id) { return byId.TryGetValue(id, out T p) ? p : null; }
}

public static class LDB {
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>(null);
    public static ProtoSet<ModelProto> models = new ProtoSet<ModelProto>(null);
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>(null);
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>(null);

    class DataFile {
        public ItemProto[] items;
        public ModelProto[] models;
        public RecipeProto[] recipes;
        public TechProto[] techs;
        public int[] accTableMilli, incTableMilli;
        public double[] powerTableRatio;
    }

    // Reads the game data the way the game has it at start: items, models, recipes, techs and the
    // cargo tables.
    public static void Load(string path) {
        var d = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true, ReadCommentHandling = JsonCommentHandling.Skip });
        items = new ProtoSet<ItemProto>(d.items);
        models = new ProtoSet<ModelProto>(d.models);
        recipes = new ProtoSet<RecipeProto>(d.recipes);
        techs = new ProtoSet<TechProto>(d.techs);
        Cargo.accTableMilli = d.accTableMilli ?? new int[0];
        Cargo.incTableMilli = d.incTableMilli ?? new int[0];
        Cargo.powerTableRatio = d.powerTableRatio ?? new double[0];
    }
}

public static class Cargo {
    /// <summary>
    /// Empty until LDB.Load fills them, unlike the game, where Cargo holds these tables as fixed
    /// arrays.
    /// </summary>
    public static int[] accTableMilli = new int[0];
    public static int[] incTableMilli = new int[0];
    public static double[] powerTableRatio = new double[0];
}

public static class GameMain { public static bool isRunning; }
public static class DSPGame { public static bool IsMenuDemo; }
