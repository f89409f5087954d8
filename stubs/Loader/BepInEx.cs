// Stand-in for the BepInEx loader, a small working replacement: plug-in attributes, BaseUnityPlugin with
// its Logger (to the console) and Config, a file BepInEx/config/<GUID>.cfg under the working folder
// that Bind reads from, keeps inside an acceptable range, and writes back with each setting's
// description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute {
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }

    public BepInPlugin(string GUID, string Name, string Version) {
      this.GUID = GUID;
      this.Name = Name;
      this.Version = Version;
    }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class BepInDependency : Attribute {
    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    /// <summary>
    /// The dependency GUID and flags are dropped, where BepInEx keeps them as properties of the
    /// attribute.
    /// </summary>
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
  }

  public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    protected BaseUnityPlugin() {
      BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
      Logger = new ManualLogSource(info.Name);
      Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
  }
}

namespace BepInEx.Logging {
  public class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    void Log(string level, object data) => UnityEngine.Debug.Write($"[{level}:{SourceName}] {data}");
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
  }
}

namespace BepInEx.Configuration {
  public abstract class AcceptableValueBase {
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
  }

  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    public T MinValue { get; }
    public T MaxValue { get; }

    /// <summary>
    /// Nothing here checks that MinValue is below MaxValue, where BepInEx throws an
    /// ArgumentException.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) {
      MinValue = minValue;
      MaxValue = maxValue;
    }

    public override object Clamp(object value) =>
      MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
  }

  public class ConfigDescription {
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
      Description = description;
      AcceptableValues = acceptableValues;
    }
  }

  public abstract class ConfigEntryBase {
    public string Section { get; protected set; }
    public string Key { get; protected set; }
    public ConfigDescription Description { get; protected set; }
    public abstract object BoxedDefault { get; }
    public abstract object BoxedValue { get; }
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase {
    T value;

    internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) {
      Section = section;
      Key = key;
      DefaultValue = defaultValue;
      Description = description;
    }

    public T DefaultValue { get; }
    public override object BoxedDefault => DefaultValue;
    public override object BoxedValue => Value;

    // Held inside the acceptable values, if the setting has any.
    public T Value {
      get => value;
      set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
  }

  public class ConfigFile {
    readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath) {
      ConfigFilePath = Path.GetFullPath(configPath);
      if (!File.Exists(ConfigFilePath)) return;
      string section = "";
      foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
        string line = raw.Trim();
        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
        else if (!line.StartsWith("#") && line.Contains("=")) {
          int split = line.IndexOf('=');
          stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
        }
      }
    }

    internal static string Write(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Each call makes and saves a new entry, even for a section and key bound before, where
    /// BepInEx hands back the entry already bound.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
      var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription) { Value = defaultValue };
      if (stored.TryGetValue((section, key), out string text)) {
        try {
          entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        } catch (FormatException) {
          UnityEngine.Debug.LogWarning($"Config value '{text}' for {key} is not a {typeof(T).Name}; using the default.");
        }
      }
      entries.Add(entry);
      Save();
      return entry;
    }

    /// <summary>
    /// Unlike BepInEx, the file gets no opening lines naming the plug-in, its version and GUID.
    /// </summary>
    public void Save() {
      var text = new StringBuilder();
      foreach (var section in entries.GroupBy(e => e.Section)) {
        text.AppendLine($"[{section.Key}]").AppendLine();
        foreach (ConfigEntryBase entry in section) {
          if (entry.Description != null) text.AppendLine("## " + entry.Description.Description);
          text.AppendLine($"# Setting type: {entry.BoxedDefault.GetType().Name}");
          text.AppendLine($"# Default value: {Write(entry.BoxedDefault)}");
          if (entry.Description?.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
          text.AppendLine($"{entry.Key} = {Write(entry.BoxedValue)}").AppendLine();
        }
      }
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
      File.WriteAllText(ConfigFilePath, text.ToString());
    }
  }
}
