/*
 * Installs two sets of Harmony patches at plugin start-up. One throttles repeated Unity warnings,
 * errors and exceptions: it builds a key from the log type, the context object's identity hash and
 * the message, then asks a shared RepeatedLogGate whether to let the entry through. The other
 * wraps DawnLib's dungeon bundle loader. Before the wrapped coroutine runs, it checks that the
 * current dungeon flow carries Dawn metadata, restores that metadata from Dawn's registry when it
 * can, and otherwise hands generation to LethalLevelLoader for flows that loader owns. Flows
 * handed back are recorded so tile-set injection can skip them, and both that set and the gate are
 * cleared when a new level loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DawnLandingCompatibility {
/// <summary>
/// Both prefixes read the config entries and the logger that Install sets, so Install must run
/// before either prefix can fire.
/// </summary>
internal static class LogFloodProtection {
    /// <summary>
    /// The gate holds at most 256 distinct keys. A key first seen after it is full is never
    /// tracked, so that key always passes.
    /// </summary>
    private static readonly RepeatedLogGate gate = new(256);
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<int> interval;
    private static BepInEx.Logging.ManualLogSource log;

    /// <summary>
    /// Set while this class writes its own suppression notice, so the prefixes let that warning
    /// through instead of gating it. Being ThreadStatic, a notice on one thread does not open the
    /// gate for diagnostics on another.
    /// </summary>
    [ThreadStatic] private static bool reporting;

    internal static void Install(
        ConfigFile config,
        BepInEx.Logging.ManualLogSource logger) {
        log = logger;
        enabled = config.Bind(
            "Performance",
            "ThrottleRepeatedUnityDiagnostics",
            true,
            "Keep the first identical Unity warning/error/exception per object, then at most one per interval. Does not fix the underlying errors. Disable for complete diagnostic logs.");
        interval = config.Bind(
            "Performance",
            "DiagnosticIntervalSeconds",
            10,
            "Seconds between identical Unity diagnostics (clamped to 1-60). Different exception stacks and object contexts remain separate.");

        // This is a separate Harmony instance, so a failure here removes only the logging hooks
        // and leaves Plugin free to install the dungeon patches on its own.
        var harmony = new Harmony("garvalio.dawnlandingcompatibility.logging");
        try {
            // GetType is called with throwOnError set to true, so a missing handler type lands in
            // the catch below.
            var handler = typeof(UnityEngine.Debug).Assembly.GetType("UnityEngine.DebugLogHandler", true);
            _ = harmony.Patch(
                AccessTools.Method(
                    handler,
                    "LogException",
                    new[] { typeof(Exception), typeof(UnityEngine.Object) }),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(LogFloodProtection),
                    nameof(ExceptionPrefix))));
            _ = harmony.Patch(
                AccessTools.Method(
                    handler,
                    "LogFormat",
                    new[] { typeof(LogType), typeof(UnityEngine.Object), typeof(string),
                        typeof(object[]) }),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(LogFloodProtection),
                    nameof(FormatPrefix))));
            log.LogInfo("Optional log-flood protection installed; first diagnostics and periodic repeats are preserved.");
        } catch (Exception ex) {
            // Removes any hook that was already applied, so either both hooks are active or
            // neither is.
            harmony.UnpatchSelf();
            log.LogWarning("Log-flood protection unavailable; Dawn compatibility remains active: " +
                           ex.Message);
        }
    }

    internal static void Reset() {
        gate.Clear();
    }

    /// <summary>
    /// The time is taken from Stopwatch in seconds as a double, and the configured interval is
    /// clamped to 1–60: a setting of 0 becomes 1 and 120 becomes 60. When the gate lets a key
    /// through after suppressing repeats, one warning reporting the count is written before Unity
    /// logs the diagnostic itself.
    /// </summary>
    private static bool Allow(string key) {
        bool result = gate.Allow(
            key,
            Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency,
            Math.Max(1, Math.Min(60, interval.Value)),
            out int suppressed);
        if (result && suppressed > 0) {
            reporting = true;
            try {
                log.LogWarning("Log-flood protection suppressed " + suppressed +
                               " identical Unity diagnostics; allowing the next occurrence below. Underlying error still needs repair.");
            } finally {
                reporting = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Harmony passes the patched method's arguments by position: __0 is the exception and __1 the
    /// context object. Returning true lets Unity log the entry; returning false drops it.
    /// </summary>
    private static bool ExceptionPrefix(Exception __0, UnityEngine.Object __1) {
        if (reporting || !enabled.Value || __0 == null) {
            return true;
        }
        // The key uses the identity hash, or 0 when there is no object, so the same exception
        // raised from two objects gets two keys. ReferenceEquals bypasses Unity's overloaded null
        // check, so a destroyed object still contributes its hash.
        int context = ReferenceEquals(__1, null) ? 0 : RuntimeHelpers.GetHashCode(__1);
        // Including the stack trace keeps different throw sites apart even when the exception type
        // and message match.
        return Allow("exception|" + context + "|" + __0.GetType().FullName + "|" +
                     __0.Message + "|" + __0.StackTrace);
    }

    private static bool FormatPrefix(
        LogType __0,
        UnityEngine.Object __1,
        string __2,
        object[] __3) {
        // Only warnings and errors are gated. Other log types, and calls with a null format
        // string, go straight through.
        if (reporting || !enabled.Value || (__0 != LogType.Warning && __0 != LogType.Error) ||
            __2 == null) {
            return true;
        }
        string message = __2;
        if (__3 != null && __3.Length != 0) {
            // Any argument that is not null, a string, a primitive or an enum bypasses throttling,
            // so this prefix never formats arbitrary objects.
            foreach (object argument in __3) {
                if (argument != null && !(argument is string) &&
                    !argument.GetType().IsPrimitive && !argument.GetType().IsEnum) {
                    return true;
                }
            }
            try {
                // The message is formatted with the invariant culture only to build the key; Unity
                // still formats it from the untouched arguments. A malformed format string is
                // passed through unthrottled.
                message = string.Format(CultureInfo.InvariantCulture, __2, __3);
            } catch (FormatException) { return true; }
        }
        int context = ReferenceEquals(__1, null) ? 0 : RuntimeHelpers.GetHashCode(__1);
        // For example, a warning "Missing texture" with no context object produces the key
        // Warning|0|Missing texture.
        return Allow(__0 + "|" + context + "|" + message);
    }
}

/// <summary>
/// Awake still checks DawnLib's exact version at run time, and on a mismatch only the log
/// protection is installed.
/// </summary>
[BepInEx.BepInDependency("imabatby.lethallevelloader", "1.7.13")]
[BepInEx.BepInDependency("com.github.teamxiaolan.dawnlib", "0.9.27")]
[BepInEx.BepInPlugin("garvalio.dawnlandingcompatibility", "spacefixland", "2.1.4")]
public sealed class Plugin : BepInEx.BaseUnityPlugin {
    /// <summary>
    /// Holds the flows handed back to LethalLevelLoader during the current level. CheckTileMetadata
    /// reads this set, and ResetVisit empties it.
    /// </summary>
    private static readonly HashSet<DunGen.Graph.DungeonFlow> fallbackFlows =
        new HashSet<DunGen.Graph.DungeonFlow>();

    private static BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// These are resolved once in Awake by reflection, and each one is checked for null there
    /// before any patch is applied.
    /// </summary>
    private static MethodInfo getInfo, setInfo, handoff, getArchetypeInfo;
    private static FieldInfo dungeonRegistry;
    /// <summary>
    /// Cached lazily from the first registry and entry objects seen, so later lookups assume every
    /// value shares that entry type.
    /// </summary>
    private static PropertyInfo registryValues;
    private static PropertyInfo infoFlow;
    private Harmony harmony;

    private void Awake() {
        log = Logger;
        LogFloodProtection.Install(Config, log);
        var dawnLib = BepInEx.Bootstrap.Chainloader.PluginInfos[
            "com.github.teamxiaolan.dawnlib"];
        // The match is exact: any other version, higher or lower, stops here.
        if (dawnLib.Metadata.Version != new Version(0, 9, 27)) {
            log.LogError("Unsupported DawnLib version " + dawnLib.Metadata.Version +
                         "; no patches installed. Built for 0.9.27.");
            return;
        }

        try {
            var assembly = dawnLib.Instance.GetType().Assembly;
            var extensions = assembly.GetType("Dawn.DungeonFlowExtensions", true);
            getInfo = AccessTools.Method(extensions, "GetDawnInfo");
            setInfo = AccessTools.Method(extensions, "SetDawnInfo");
            dungeonRegistry = AccessTools.Field(
                assembly.GetType("Dawn.LethalContent", true), "Dungeons");
            handoff = AccessTools.Method(
                assembly.GetType("Dawn.Internal.LethalLevelLoaderCompat", true),
                "LetLLLHandleGeneration");
            getArchetypeInfo = AccessTools.Method(
                assembly.GetType("Dawn.DungeonArchetypeExtensions", true), "GetDawnInfo");
            var registration = assembly.GetType("Dawn.DungeonRegistrationHandler", true);
            MethodInfo load = AccessTools.Method(registration, "LoadDungeonBundle",
                Type.EmptyTypes);
            MethodInfo injectTileSets = AccessTools.Method(
                registration, "TryInjectTileSets");
            // Every reflected member is checked before patching. The loader must return
            // IEnumerator because WrapLoad replaces that return value.
            if (getInfo == null || setInfo == null || dungeonRegistry == null ||
                handoff == null || getArchetypeInfo == null || load == null ||
                load.ReturnType != typeof(IEnumerator) || injectTileSets == null) {
                throw new MissingMethodException(
                    "Expected DawnLib 0.9.27 dungeon API is unavailable.");
            }

            harmony = new Harmony("garvalio.dawnlandingcompatibility");
            _ = harmony.Patch(load,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(Plugin),
                    nameof(WrapLoad))));
            _ = harmony.Patch(injectTileSets,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(Plugin),
                    nameof(CheckTileMetadata))));
            _ = harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.LoadNewLevel)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(ResetVisit))));
            log.LogInfo("DawnLib 0.9.27 dungeon compatibility installed. Valid Dawn loaders are preserved.");
        } catch (Exception exception) {
            // harmony is still null if the failure came before it was created; otherwise any
            // patches already applied are removed.
            harmony?.UnpatchSelf();
            log.LogError("Could not install compatibility adapter: " + exception);
        }
    }

    /// <summary>
    /// Runs as a prefix on RoundManager.LoadNewLevel, so per-level state starts empty before the
    /// next dungeon loads.
    /// </summary>
    private static void ResetVisit() {
        fallbackFlows.Clear();
        LogFloodProtection.Reset();
    }

    /// <summary>
    /// This postfix swaps the returned coroutine for a wrapper, so the metadata check in
    /// LoadOrRepair runs when the caller first advances it.
    /// </summary>
    private static void WrapLoad(ref IEnumerator __result) {
        __result = LoadOrRepair(__result);
    }

    /// <summary>
    /// Compares by reference against each flow LethalLevelLoader has registered, skipping null
    /// entries.
    /// </summary>
    internal static bool OwnedByLLL(DunGen.Graph.DungeonFlow flow) {
        foreach (LethalLevelLoader.ExtendedDungeonFlow extended in LethalLevelLoader.PatchedContent.ExtendedDungeonFlows) {
            if (extended != null && extended.DungeonFlow == flow) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the registry entry whose DungeonFlow is this exact flow, attaches it with SetDawnInfo,
    /// then reads it back with GetDawnInfo. Returns true only if metadata is present afterwards; a
    /// non-enumerable registry or no matching entry gives false.
    /// </summary>
    private static bool RestoreMetadata(DunGen.Graph.DungeonFlow flow) {
        object registry = dungeonRegistry.GetValue(null);
        registryValues ??= AccessTools.Property(registry.GetType(), "Values");
        if (!(registryValues.GetValue(registry, null) is IEnumerable values)) {
            return false;
        }
        object match = null;
        foreach (object candidate in values) {
            if (candidate == null) {
                continue;
            }
            infoFlow ??= AccessTools.Property(candidate.GetType(), "DungeonFlow");
            DunGen.Graph.DungeonFlow candidateFlow = infoFlow.GetValue(candidate, null)
                as DunGen.Graph.DungeonFlow;
            if (candidateFlow != null && candidateFlow == flow) {
                match = candidate;
                break;
            }
        }
        if (match == null) {
            return false;
        }
        _ = setInfo.Invoke(null, new[] { flow, match });
        return getInfo.Invoke(null, new object[] { flow }) != null;
    }

    /// <summary>
    /// Three outcomes continue into the wrapped loader: metadata is present or restored, the flow
    /// is unrecognized, or the inspection throws. Only a flow owned by LethalLevelLoader whose
    /// metadata cannot be restored takes the handoff branch.
    /// </summary>
    private static IEnumerator LoadOrRepair(IEnumerator original) {
        RoundManager manager = RoundManager.Instance;
        // If any link in this chain is null, there is no flow to inspect and loading proceeds
        // unchanged.
        DunGen.Graph.DungeonFlow flow = manager == null ||
                                        manager.dungeonGenerator == null ||
                                        manager.dungeonGenerator.Generator == null
            ? null
            : manager.dungeonGenerator.Generator.DungeonFlow;
        var missing = false;

        if (flow != null) {
            try {
                if (getInfo.Invoke(null, new object[] { flow }) == null) {
                    if (RestoreMetadata(flow)) {
                        log.LogInfo("Restored Dawn metadata for dungeon " + flow.name + ".");
                    } else if (OwnedByLLL(flow)) {
                        missing = true;
                    } else {
                        log.LogError("Missing Dawn metadata for unrecognized dungeon " + flow.name +
                                     "; preserving Dawn's loader. Check host/client mod parity.");
                    }
                }
            } catch (Exception exception) {
                log.LogError("Dungeon metadata inspection failed; preserving Dawn's loader: " +
                             exception);
            }
        }
        if (missing) {
            _ = fallbackFlows.Add(flow);
            log.LogWarning("Missing Dawn metadata on LLL-owned dungeon '" + flow.name +
                           "'; handing generation back to LethalLevelLoader. Install this adapter on host and every client.");
            (original as IDisposable)?.Dispose();
            // The handoff happens only if, after the 0.1 s wait, the same RoundManager is still
            // generating the same flow, so a level change during the wait cancels it.
            yield return new WaitForSeconds(0.1f);
            if (RoundManager.Instance == manager &&
                manager.dungeonGenerator != null &&
                manager.dungeonGenerator.Generator.DungeonFlow == flow) {
                _ = handoff.Invoke(null, null);
            }
            yield break;
        }

        // Re-yields each step of the wrapped loader, and disposes of it even if this wrapper is
        // stopped early.
        if (original != null) {
            try {
                while (original.MoveNext()) {
                    yield return original.Current;
                }
            } finally {
                (original as IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Prefix on TryInjectTileSets. It returns false, skipping Dawn's injection, only for recorded
    /// fallback flows in which some used archetype lacks Dawn metadata; all other flows proceed.
    /// </summary>
    private static bool CheckTileMetadata(DunGen.Graph.DungeonFlow __0) {
        if (__0 == null || !fallbackFlows.Contains(__0)) {
            return true;
        }
        foreach (DunGen.DungeonArchetype archetype in __0.GetUsedArchetypes()) {
            if (archetype != null &&
                getArchetypeInfo.Invoke(null, new object[] { archetype }) == null) {
                log.LogWarning("Skipping Dawn tile-set additions for fallback dungeon '" +
                               __0.name + "' because archetype metadata is missing. Authored LLL tiles remain in use.");
                return false;
            }
        }
        return true;
    }
}
} // namespace DawnLandingCompatibility
