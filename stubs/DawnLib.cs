// Stand-in for DawnLib 0.9.27, the mod that keeps Dawn metadata on dungeons and archetypes,
// loads a dungeon's bundle from it and adds its tile sets. The plugin reaches it only by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using DunGen.Graph;

namespace Dawn {
/// <summary>
/// Keeps Dawn metadata for flows and archetypes in static dictionaries. The loader reads the
/// generator's current flow, and both it and the tile-set method dereference that metadata without
/// a check, so a flow or archetype lacking it throws NullReferenceException.
/// </summary>
[BepInEx.BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.9.27")]
public sealed class DawnLibPlugin : BepInEx.BaseUnityPlugin { }

public sealed class DawnDungeonInfo {
    public DawnDungeonInfo(DungeonFlow flow) {
        DungeonFlow = flow;
    }

    public DungeonFlow DungeonFlow { get; }
}

public sealed class DawnArchetypeInfo {
    public DawnArchetypeInfo(params string[] tileSets) {
        TileSets = tileSets;
    }

    public string[] TileSets { get; }
}

// Dawn's registry of the dungeons it knows, by name.
public static class LethalContent {
    public static readonly Dictionary<string, DawnDungeonInfo> Dungeons = new();
}

public static class DungeonFlowExtensions {
    private static readonly Dictionary<DungeonFlow, DawnDungeonInfo> infos = new();

    public static DawnDungeonInfo GetDawnInfo(this DungeonFlow flow) => infos.GetValueOrDefault(flow);

    public static void SetDawnInfo(this DungeonFlow flow, DawnDungeonInfo info) {
        infos[flow] = info;
    }
}

public static class DungeonArchetypeExtensions {
    private static readonly Dictionary<DungeonArchetype, DawnArchetypeInfo> infos = new();

    public static DawnArchetypeInfo GetDawnInfo(this DungeonArchetype archetype) =>
        infos.GetValueOrDefault(archetype);

    public static void SetDawnInfo(this DungeonArchetype archetype, DawnArchetypeInfo info) {
        infos[archetype] = info;
    }
}

// Both read Dawn metadata and fail where it is missing.
public static class DungeonRegistrationHandler {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerator LoadDungeonBundle() {
        DungeonFlow flow = RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow;
        DawnDungeonInfo info = flow.GetDawnInfo();
        Console.WriteLine("DawnLib loads the bundle of dungeon " + info.DungeonFlow.name + ".");
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryInjectTileSets(DungeonFlow flow) {
        foreach (DungeonArchetype archetype in flow.GetUsedArchetypes()) {
            string[] tileSets = archetype.GetDawnInfo().TileSets;
            archetype.TileSets.AddRange(tileSets);
            Console.WriteLine("DawnLib adds tile sets " + string.Join(", ", tileSets) + " to " +
                              archetype.name + " of dungeon " + flow.name + ".");
        }
    }
}
} // namespace Dawn

namespace Dawn.Internal {
public static class LethalLevelLoaderCompat {
    public static void LetLLLHandleGeneration() {
        Console.WriteLine("LethalLevelLoader generates dungeon " +
                          RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow.name + ".");
    }
}
} // namespace Dawn.Internal
