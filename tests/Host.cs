/*
 * Starts the plugin twice in one static constructor while capturing all console output. The first
 * start runs against a registered DawnLib 0.9.28 and records whether any patch carries the
 * plugin's Harmony id; the second runs against the 0.9.27 stub. Take returns and clears the
 * capture, so each test reads only what it caused.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dawn;
using HarmonyLib;
using Xunit;

// Harmony patches are process-wide: the tests share one started plugin and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DawnLandingCompatibility.Tests {
// Starts the plugin against another DawnLib version, then 0.9.27, and keeps what the console shows.
internal static class Host {
    private const string DawnGuid = "com.github.teamxiaolan.dawnlib";
    private static readonly StringWriter output = new();
    internal static readonly string OtherVersionStart, RealStart;
    internal static readonly bool OtherVersionPatchedDungeons;

    static Host() {
        Console.SetOut(output);
        // An entry with metadata but no instance is enough for the plugin to read the version.
        Chainloader.PluginInfos[DawnGuid] = new PluginInfo {
            Metadata = new BepInPlugin(DawnGuid, "DawnLib", "0.9.28")
        };
        Chainloader.Start<Plugin>();
        OtherVersionStart = Take();
        // Owners must equal the plugin id exactly, so patches under the separate logging id are
        // not counted.
        OtherVersionPatchedDungeons = Harmony.GetAllPatchedMethods().Any(method =>
            Harmony.GetPatchInfo(method).Owners.Contains("garvalio.dawnlandingcompatibility"));
        new Harmony("garvalio.dawnlandingcompatibility.logging").UnpatchSelf();
        Chainloader.Start<DawnLibPlugin>();
        Chainloader.Start<Plugin>();
        RealStart = Take();
        RoundManager.Instance = new RoundManager();
    }

    internal static ConfigFile Config =>
        Chainloader.PluginInfos["garvalio.dawnlandingcompatibility"].Instance.Config;

    internal static string Take() {
        string text = output.ToString();
        output.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>
    /// Escaping makes the part literal, and matches do not overlap.
    /// </summary>
    internal static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
}
} // namespace DawnLandingCompatibility.Tests
