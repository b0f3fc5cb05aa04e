// The host's part: BepInEx loads DawnLib and the plugin, then the game loads four levels.
using System;
using System.Collections;
using BepInEx.Bootstrap;
using Dawn;
using DunGen;
using DunGen.Graph;
using LethalLevelLoader;
using UnityEngine;

namespace DawnLandingCompatibility.Example {
internal static class Program {
    private static void Main() {
        // The four dungeons take four paths: Facility carries Dawn metadata, Mansion is only in
        // Dawn's registry, Sewers belongs to LethalLevelLoader and Ruins is known to neither.
        var tunnels = new DungeonArchetype { name = "Tunnels" };
        var pumps = new DungeonArchetype { name = "Pumps" };
        tunnels.SetDawnInfo(new DawnArchetypeInfo("TunnelJunction", "TunnelEnd"));
        var facility = new DungeonFlow("Facility", tunnels);
        facility.SetDawnInfo(new DawnDungeonInfo(facility));
        var mansion = new DungeonFlow("Mansion", tunnels);
        LethalContent.Dungeons.Add("Mansion", new DawnDungeonInfo(mansion));
        // Pumps has no Dawn archetype metadata, so tile sets are skipped for Sewers.
        var sewers = new DungeonFlow("Sewers", tunnels, pumps);
        PatchedContent.ExtendedDungeonFlows.Add(new ExtendedDungeonFlow { DungeonFlow = sewers });
        var ruins = new DungeonFlow("Ruins", tunnels);

        // DawnLib is registered first because the plugin reads its version from the loaded plugins
        // when it starts.
        Chainloader.Start<DawnLibPlugin>();
        Chainloader.Start<Plugin>();
        RoundManager.Instance = new RoundManager();
        (string, DungeonFlow)[] levels = {
            ("Experimentation", facility), ("Assurance", mansion), ("Vow", sewers), ("Offense", ruins)
        };
        foreach ((string level, DungeonFlow flow) in levels) {
            // The level loads first: this clears the dungeons handed back earlier and the counts
            // of repeated diagnostics.
            RoundManager.Instance.LoadNewLevel(level);
            RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow = flow;
            RunCoroutine(DungeonRegistrationHandler.LoadDungeonBundle());
            DungeonRegistrationHandler.TryInjectTileSets(flow);
        }

        // Still on Offense: Dawn's loader fails again and the game repeats an error.
        RunCoroutine(DungeonRegistrationHandler.LoadDungeonBundle());
        var turret = new UnityEngine.Object { name = "Turret" };
        var mine = new UnityEngine.Object { name = "Landmine" };
        const string error = "Failed to create agent because it is not close enough to the NavMesh";
        // With throttling on, only the first of these three prints; the Landmine line has a
        // different context and passes.
        for (int i = 0; i < 3; i++) {
            Debug.LogError(error, turret);
        }
        Debug.LogError(error, mine);

        // Throttling turned off, as an edited config file would: every repeat prints.
        Chainloader.PluginInfos["garvalio.dawnlandingcompatibility"].Instance.Config.Bind(
            "Performance", "ThrottleRepeatedUnityDiagnostics", true, "").Value = false;
        Debug.LogError(error, turret);
        Debug.LogError(error, turret);
    }

    // Unity runs a coroutine to its end and logs what it throws.
    private static void RunCoroutine(IEnumerator routine) {
        try {
            while (routine.MoveNext()) { }
        } catch (Exception exception) {
            Debug.LogException(exception);
        }
    }
}
} // namespace DawnLandingCompatibility.Example
