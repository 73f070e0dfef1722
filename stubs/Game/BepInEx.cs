// Stand-in for the BepInEx mod loader: the plug-in base class, its config file and its log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    public BepInPlugin(string GUID, string Name, string Version)
    {
      this.GUID = GUID;
      this.Name = Name;
      this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      var info = (BepInPlugin) Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
      Logger = new ManualLogSource(info.Name);
      Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
  }
}

namespace BepInEx.Configuration
{
  /// <summary>Reads "[Section]" and "Key = Value" lines from the file when it exists.</summary>
  public class ConfigFile
  {
    private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public ConfigFile(string configPath)
    {
      if (!File.Exists(configPath))
        return;
      string section = "";
      foreach (string rawLine in File.ReadAllLines(configPath))
      {
        string line = rawLine.Trim();
        int equals = line.IndexOf('=');
        if (line.StartsWith("[") && line.EndsWith("]"))
          section = line.Substring(1, line.Length - 2).Trim();
        else if (equals > 0 && !line.StartsWith("#"))
          values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
      }
    }

    /// <summary>
    /// This stub only reads the file: a missing key gives the default, and nothing is written or
    /// described. BepInEx instead saves each bound entry to the file with its description.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
      var entry = new ConfigEntry<T> { Value = defaultValue };
      if (values.TryGetValue(section + "." + key, out string text))
        entry.Value = typeof(T).IsEnum ? (T) Enum.Parse(typeof(T), text, true) : (T) Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
      return entry;
    }
  }

  public class ConfigEntry<T>
  {
    public T Value { get; set; }
  }
}

namespace BepInEx.Logging
{
  /// <summary>Writes each message, of every level, to the console.</summary>
  public class ManualLogSource
  {
    private readonly string sourceName;

    public ManualLogSource(string sourceName) => this.sourceName = sourceName;

    public void LogDebug(object data) => Log("Debug", data);
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    /// <summary>
    /// Every level, Debug included, is written straight to the console. BepInEx sends messages to
    /// its log listeners, which filter them by level.
    /// </summary>
    private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
  }
}
