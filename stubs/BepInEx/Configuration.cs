// Stand-in for BepInEx's configuration (BepInEx.Configuration): .cfg files of bound, typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BepInEx.Configuration;

/// <summary>
/// Section and key are stored as given; BepInEx throws ArgumentException for names holding
/// characters the .cfg format cannot carry, such as '=', brackets or quotes.
/// </summary>
public sealed record ConfigDefinition(string Section, string Key);

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    { Description = description ?? ""; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;
    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        // Equal bounds pass this check, while BepInEx throws unless minValue is lower than
        // maxValue.
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is lower than minValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Serialize(MinValue)} to {ConfigFile.Serialize(MaxValue)}";
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file; Definition = definition; SettingType = settingType;
        Description = description ?? new ConfigDescription("");
        if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
            throw new ArgumentException("AcceptableValues are for " + Description.AcceptableValues.ValueType.Name + ", not " + settingType.Name);
        DefaultValue = ClampValue(defaultValue);
    }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

    /// <summary>Bad text is logged and ignored, as BepInEx does.</summary>
    public void SetSerializedValue(string value)
    {
        object parsed;
        try { parsed = ConfigFile.Deserialize(value.Trim(), SettingType); }
        catch (Exception e)
        {
            Chainloader.Log.LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            return;
        }
        BoxedValue = parsed;
    }

    protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

    protected void OnSettingChanged()
    {
        if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
    }

    internal void Write(StringBuilder sb)
    {
        foreach (string line in Description.Description.Split('\n'))
            if (line.Trim().Length > 0) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
        sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
        sb.Append("# Default value: ").Append(ConfigFile.Serialize(DefaultValue)).Append('\n');
        if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append("\n\n");
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description) => _value = (T)DefaultValue;

    /// <summary>
    /// Only the entry raises this event here; ConfigFile has no SettingChanged event of its own,
    /// which BepInEx raises for every changed entry of the file.
    /// </summary>
    public event EventHandler SettingChanged;

    /// <summary>Clamped to the acceptable values; a change raises SettingChanged and saves the file.</summary>
    public T Value
    {
        get => _value;
        set
        {
            value = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged();
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public sealed class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    // Values read from the file whose entry is not bound yet; kept and written back.
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();
    private readonly BepInPlugin _owner;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>The value already in the file wins over the default.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        // T is not checked: BepInEx throws ArgumentException at Bind for a type its TOML converter
        // cannot handle, while here such a type only fails when its text is parsed, and that
        // failure is logged and ignored.
        var def = new ConfigDefinition(section, key);
        lock (_entries)
        {
            if (_entries.TryGetValue(def, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (_orphans.Remove(def, out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }

    /// <summary>Reads the file again; values go to bound entries or are kept for later binds.</summary>
    public void Reload()
    {
        lock (_entries)
        {
            // Orphans from an earlier read are kept, not cleared, unlike BepInEx, whose Reload
            // clears them first and raises ConfigReloaded once the file is read.
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line[..eq].Trim());
                string value = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[def] = value;
            }
        }
    }

    public void Save()
    {
        lock (_entries)
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            foreach (string section in _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries.Values.Where(e => e.Definition.Section == section)) e.Write(sb);
                foreach (var o in _orphans.Where(o => o.Key.Section == section)) sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    // Text forms: bool as true/false, numbers in invariant culture, Vector2 as {"x":20.0,"y":72.0}.
    internal static string Serialize(object value) => value switch
    {
        bool b => b ? "true" : "false",
        Vector2 v => $"{{\"x\":{Num(v.x)},\"y\":{Num(v.y)}}}",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };

    private static string Num(float f)
    {
        string s = f.ToString(CultureInfo.InvariantCulture);
        return s.IndexOfAny(['.', 'E', 'I', 'N']) < 0 ? s + ".0" : s;
    }

    internal static object Deserialize(string text, Type type)
    {
        if (type == typeof(Vector2))
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            return new Vector2(doc.RootElement.GetProperty("x").GetSingle(), doc.RootElement.GetProperty("y").GetSingle());
        }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
