// Stand-in for BepInEx 5, the loader that hosts the plugin in the game: plugin
// metadata, the plugin base class, its config file and log source, and the start of a plugin.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BepInEx {
/// <summary>
/// Keeps plugins, their config and their log in memory: Start creates a plugin, files it under its
/// attribute's GUID and invokes its non-public Awake.
/// </summary>
public sealed class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new Version(Version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute {
    /// <summary>
    /// Both arguments are dropped, so no dependency or minimum version is checked, unlike BepInEx.
    /// </summary>
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    protected BaseUnityPlugin() {
        name = GetType().GetCustomAttribute<BepInPlugin>().Name;
        Logger = new Logging.ManualLogSource(name);
    }

    protected Logging.ManualLogSource Logger { get; }
    public Configuration.ConfigFile Config { get; } = new();
}

public sealed class PluginInfo {
    public BepInPlugin Metadata { get; set; }
    public BaseUnityPlugin Instance { get; set; }
}
} // namespace BepInEx

namespace BepInEx.Bootstrap {
public static class Chainloader {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    // Creates the plugin, registers it under its GUID and runs its Awake.
    public static void Start<T>() where T : BaseUnityPlugin, new() {
        var plugin = new T();
        var metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
        PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
        typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(plugin, null);
    }
}
} // namespace BepInEx.Bootstrap

namespace BepInEx.Configuration {
public sealed class ConfigFile {
    private readonly Dictionary<string, object> entries = new();

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
        string name = section + "." + key;
        if (!entries.TryGetValue(name, out object entry)) {
            entry = new ConfigEntry<T> { Value = defaultValue };
            entries.Add(name, entry);
        }
        return (ConfigEntry<T>)entry;
    }
}

public sealed class ConfigEntry<T> {
    public T Value { get; set; }
}
} // namespace BepInEx.Configuration

namespace BepInEx.Logging {
public sealed class ManualLogSource {
    private readonly string source;

    public ManualLogSource(string source) {
        this.source = source;
    }

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    private void Log(string level, object data) {
        Console.WriteLine("[" + level + ":" + source + "] " + data);
    }
}
} // namespace BepInEx.Logging
