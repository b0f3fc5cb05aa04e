// Stand-in for Lethal Company's RoundManager and the DunGen dungeon generator it drives.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Loading a level only prints its name, and the generator's flow is whatever a caller last
/// assigned.
/// </summary>
public class RoundManager : UnityEngine.MonoBehaviour {
    public static RoundManager Instance;
    public DunGen.RuntimeDungeon dungeonGenerator = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(string levelName) {
        Console.WriteLine("Loading level " + levelName);
    }
}

namespace DunGen {
public class RuntimeDungeon : UnityEngine.MonoBehaviour {
    public DungeonGenerator Generator = new();
}

public class DungeonGenerator {
    public Graph.DungeonFlow DungeonFlow;
}

public class DungeonArchetype : UnityEngine.Object {
    public readonly List<string> TileSets = new();
}
} // namespace DunGen

namespace DunGen.Graph {
public class DungeonFlow : UnityEngine.Object {
    private readonly DungeonArchetype[] archetypes;

    public DungeonFlow(string name, params DungeonArchetype[] archetypes) {
        this.name = name;
        this.archetypes = archetypes;
    }

    public List<DungeonArchetype> GetUsedArchetypes() => new(archetypes);
}
} // namespace DunGen.Graph
