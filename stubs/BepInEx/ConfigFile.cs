// Stand-in for BepInEx's configuration: a config file of [Section] and "Key = Value" lines whose
// entries take the value stored in the file, else their default, and write the file back on bind
// and on change.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<(string, string), string> _storedValues = new();
    private readonly List<ConfigEntryBase> _entries = new();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path))
            return;

        var section = string.Empty;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1];
            else if (!line.StartsWith('#') && line.IndexOf('=') is var split and > 0)
                _storedValues[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
        }
    }

    /// <summary>
    /// Returns the entry already bound under section and key, if any, so every caller shares it.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
    {
        if (_entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound)
            return bound;

        var value = _storedValues.TryGetValue((section, key), out var stored)
            ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(stored)!
            : defaultValue;
        var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
        _entries.Add(entry);
        Save();
        return entry;
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var lines = new List<string>();
        // Only bound entries are written, so stored keys not yet bound drop out of the file.
        // BepInEx instead keeps them as orphaned entries and also writes descriptions as comments.
        foreach (var section in _entries.GroupBy(e => e.Section))
        {
            lines.Add($"[{section.Key}]");
            lines.AddRange(section.Select(e => $"{e.Key} = {e.SerializedValue}"));
            lines.Add(string.Empty);
        }

        File.WriteAllLines(_path, lines);
    }
}

public abstract class ConfigEntryBase(string section, string key, ConfigDescription? description)
{
    public string Section { get; } = section;
    public string Key { get; } = key;
    public ConfigDescription? Description { get; } = description;
    internal abstract string SerializedValue { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile _file;
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription? description)
        : base(section, key, description)
    {
        _file = file;
        _value = value;
    }

    public event EventHandler? SettingChanged;

    public T Value
    {
        get => _value;
        // BepInEx clamps a value set here to the description's AcceptableValues range. This stub
        // stores the value unclamped.
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value))
                return;

            _value = value;
            _file.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal override string SerializedValue => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;
}

public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
{
    public string Description { get; } = description;
    public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    public object[] Tags { get; } = tags;
}

public abstract class AcceptableValueBase;

public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;
}
