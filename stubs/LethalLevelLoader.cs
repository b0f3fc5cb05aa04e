// Stand-in for LethalLevelLoader 1.7.13, the mod that owns the dungeons it registers.
using System.Collections.Generic;

namespace LethalLevelLoader {
public static class PatchedContent {
    public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new();
}

public class ExtendedDungeonFlow {
    public DunGen.Graph.DungeonFlow DungeonFlow;
}
} // namespace LethalLevelLoader
