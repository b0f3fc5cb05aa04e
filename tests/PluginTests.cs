/*
 * Drives the plugin's wrappers of DawnLib's bundle loader and tile-set method through the stub
 * game. Load picks a level and flow, runs the loader to its end and returns the console output.
 * OwnedByLLL registers a flow with LethalLevelLoader. The cases are a flow with metadata, one
 * restored from Dawn's registry, an LLL-owned one handed back, an unknown one that still fails,
 * and state a new level clears.
 */
using System;
using System.Collections;
using Dawn;
using DunGen;
using DunGen.Graph;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace DawnLandingCompatibility.Tests {
public class PluginTests {
    public PluginTests() {
        Host.Take();
    }

    private static string Load(DungeonFlow flow) {
        // Loading a level first, as the game does, clears the plugin's memory of repeats and
        // fallback dungeons.
        RoundManager.Instance.LoadNewLevel("Test");
        RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow = flow;
        IEnumerator routine = DungeonRegistrationHandler.LoadDungeonBundle();
        // Nothing is caught, so an exception from the loader reaches the test.
        while (routine.MoveNext()) { }
        return Host.Take();
    }

    private static DungeonFlow OwnedByLLL(string name, params DungeonArchetype[] archetypes) {
        var flow = new DungeonFlow(name, archetypes);
        // The list is static and never cleared, so every flow added here stays LLL-owned for later
        // tests.
        PatchedContent.ExtendedDungeonFlows.Add(new ExtendedDungeonFlow { DungeonFlow = flow });
        return flow;
    }

    [Fact]
    public void InstallsAgainstDawnLib0927AndWrapsItsLoader() {
        Assert.Contains("Optional log-flood protection installed;", Host.RealStart);
        Assert.Contains("DawnLib 0.9.27 dungeon compatibility installed.", Host.RealStart);
        // The loader now returns an enumerator nested in Plugin, so calls reach the plugin's
        // wrapper, not DawnLib's iterator.
        Assert.Equal(typeof(Plugin), DungeonRegistrationHandler.LoadDungeonBundle().GetType().DeclaringType);
    }

    [Fact]
    public void OtherDawnLibVersionPatchesNoDungeonMethod() {
        Assert.Contains("Unsupported DawnLib version 0.9.28;", Host.OtherVersionStart);
        Assert.False(Host.OtherVersionPatchedDungeons);
    }

    [Fact]
    public void DungeonWithMetadataKeepsDawnsLoader() {
        var flow = new DungeonFlow("Facility");
        flow.SetDawnInfo(new DawnDungeonInfo(flow));
        Assert.Equal("Loading level Test\nDawnLib loads the bundle of dungeon Facility.\n", Load(flow));
    }

    [Fact]
    public void RegisteredDungeonGetsItsMetadataRestored() {
        var flow = new DungeonFlow("Mansion");
        LethalContent.Dungeons.Add("Mansion", new DawnDungeonInfo(flow));
        // The flow has no metadata of its own, and the restore must be printed before DawnLib
        // loads.
        Assert.Contains("Restored Dawn metadata for dungeon Mansion.\nDawnLib loads the bundle", Load(flow));
    }

    [Fact]
    public void LLLOwnedDungeonIsHandedBackAndSkipsTileSetsOnlyWhereArchetypeMetadataIsMissing() {
        var described = new DungeonArchetype();
        described.SetDawnInfo(new DawnArchetypeInfo("Room"));
        DungeonFlow sewers = OwnedByLLL("Sewers", described, new DungeonArchetype());
        string output = Load(sewers);
        Assert.Contains("LLL-owned dungeon 'Sewers'; handing generation back", output);
        Assert.DoesNotContain("DawnLib loads", output);
        Assert.Contains("LethalLevelLoader generates dungeon Sewers.", output);
        DungeonRegistrationHandler.TryInjectTileSets(sewers);
        // Tile sets are skipped for the whole flow, so even the described archetype stays empty
        // and the undescribed one raises nothing.
        Assert.Contains("Skipping Dawn tile-set additions for fallback dungeon 'Sewers'", Host.Take());
        Assert.Empty(described.TileSets);

        // Every archetype here has metadata, so this LLL-owned flow does get its tile sets.
        DungeonFlow tunnels = OwnedByLLL("Tunnels", described);
        Load(tunnels);
        DungeonRegistrationHandler.TryInjectTileSets(tunnels);
        Assert.Equal(new[] { "Room" }, described.TileSets);
    }

    [Fact]
    public void UnrecognizedDungeonIsReportedAndKeepsDawnsFailingLoader() {
        Assert.Throws<NullReferenceException>(() => Load(new DungeonFlow("Ruins")));
        Assert.Contains("Missing Dawn metadata for unrecognized dungeon Ruins;", Host.Take());
    }

    [Fact]
    public void NewLevelForgetsFallbackDungeonsAndRepeatedDiagnostics() {
        DungeonFlow drains = OwnedByLLL("Drains", new DungeonArchetype());
        Load(drains);
        DungeonRegistrationHandler.TryInjectTileSets(drains);
        Debug.LogError("Repeated");
        RoundManager.Instance.LoadNewLevel("Next");
        Debug.LogError("Repeated");
        Assert.Equal(2, Host.Count(Host.Take(), "[Unity Error] Repeated"));
        // After the new level drains is no longer a fallback, so DawnLib's method runs and fails
        // on the archetype without metadata.
        Assert.Throws<NullReferenceException>(() => DungeonRegistrationHandler.TryInjectTileSets(drains));
    }

    [Fact]
    public void NoHandBackWhenTheDungeonChangesDuringTheWait() {
        RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow = OwnedByLLL("Caves");
        IEnumerator routine = DungeonRegistrationHandler.LoadDungeonBundle();
        Assert.True(routine.MoveNext());
        // The flow changes while the loader waits, so when resumed it ends without handing
        // generation to LethalLevelLoader.
        RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow = new DungeonFlow("Other");
        Assert.False(routine.MoveNext());
        Assert.DoesNotContain("LethalLevelLoader generates", Host.Take());
    }
}
} // namespace DawnLandingCompatibility.Tests
