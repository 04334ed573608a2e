// Stand-in for the BepInEx mod loader's plug-in base, logger and config file, which can't be had
// here. A host creates the plug-in as the loader would; its config file is read from Paths.ConfigPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace BepInEx {

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute {
    public string GUID, Name, Version;
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }
}

public static class Paths {
    public static string ConfigPath = Path.Combine("BepInEx", "config");
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    protected Logging.ManualLogSource Logger { get; }
    public Configuration.ConfigFile Config { get; }

    protected BaseUnityPlugin() {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new Logging.ManualLogSource(info.Name);
        Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
    }
}

}

namespace BepInEx.Logging {

public class ManualLogSource {
    public string SourceName;
    /// every line logged, for whoever listens
    public event Action<string> Logged;
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public void LogInfo(object data) => Log("Info", data);
    public void LogError(object data) => Log("Error", data);
    void Log(string level, object data) {
        var line = $"[{level,-7}:{SourceName}] {data}";
        Console.Error.WriteLine(line);
        Logged?.Invoke(line);
    }
}

}

namespace BepInEx.Configuration {

public class ConfigEntry<T> {
    public T Value { get; set; }
}

/// [Section] lines, then Key = value lines; # starts a comment
public class ConfigFile {
    readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();

    public ConfigFile(string path) {
        if (!File.Exists(path)) return;
        string section = "";
        foreach (var raw in File.ReadAllLines(path)) {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
            else if (line.Length > 0 && line[0] != '#' && line.IndexOf('=') is var eq and > 0)
                _values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    /// <summary>
    /// Bind only reads here: nothing is written back, and the description is ignored. BepInEx's
    /// ConfigFile instead saves each bound entry, with its default and description, to the file and
    /// creates the file if it is missing.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        new ConfigEntry<T> {
            Value = _values.TryGetValue((section, key), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
                : defaultValue
        };
}

}
