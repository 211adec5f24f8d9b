// Stand-in for MelonLoader, the mod loader: the mod base class, its logger and MelonPreferences.
using System;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

public abstract class MelonMod
{
    /// <summary>Set by the loader before OnInitializeMelon.</summary>
    public MelonLogger.Instance LoggerInstance { get; set; } = null!;

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    /// <summary>
    /// Version and author are dropped here, while MelonLoader's attribute keeps them as properties
    /// of their own.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
    }

    /// <summary>The mod's class, which the loader creates.</summary>
    public Type SystemType { get; }
    public string Name { get; }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string _name;

        public Instance(string name) => _name = name;

        public void Msg(string text) => Write(_name, text);
        public void Warning(string text) => Write(_name, "WARNING: " + text);
        public void Error(string text) => Write(_name, "ERROR: " + text);
    }

    internal static void Write(string source, string text) =>
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{source}] {text}");
}

public static class MelonDebug
{
    /// <summary>The loader's debug mode.</summary>
    public static bool Enabled { get; set; }

    public static void Msg(string text)
    {
        if (Enabled)
            MelonLogger.Write("DEBUG", text);
    }
}

public static class MelonPreferences
{
    public static string FilePath => Path.Combine("UserData", "MelonPreferences.cfg");

    /// <summary>
    /// The display name is ignored here, while MelonLoader's category keeps it.
    /// </summary>
    public static MelonPreferences_Category CreateCategory(string identifier, string displayName) =>
        new(identifier, displayName);

    internal static TomlDocument Load() =>
        File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
}

public sealed class MelonPreferences_Category
{
    private readonly string _identifier;
    /// <summary>This category's table as the file held it when the category was created.</summary>
    private readonly TomlTable? _stored;
    private readonly List<(string Id, Func<object> Value)> _entries = new();

    internal MelonPreferences_Category(string identifier, string displayName)
    {
        _identifier = identifier;
        var doc = MelonPreferences.Load();
        _stored = doc.ContainsKey(identifier) ? doc.GetSubTable(identifier) : null;
    }

    /// <summary>
    /// The display name and description are dropped here, while MelonLoader keeps both on the
    /// entry.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName,
        string description)
    {
        var entry = new MelonPreferences_Entry<T>(defaultValue);
        if (_stored != null && _stored.ContainsKey(identifier))
            entry.Value = TomletMain.To<T>(_stored.GetValue(identifier));
        _entries.Add((identifier, () => entry.Value!));
        return entry;
    }

    /// <summary>Writes this category's current values into the file, keeping its other tables.</summary>
    public void SaveToFile(bool printmsg)
    {
        var doc = MelonPreferences.Load();
        var table = new TomlTable { ForceNoInline = true };
        foreach (var (id, value) in _entries)
            table.PutValue(id, TomletMain.ValueFrom(value()));
        doc.PutValue(_identifier, table);
        Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath)!);
        File.WriteAllText(MelonPreferences.FilePath, doc.SerializedValue);
    }
}

public sealed class MelonPreferences_Entry<T>
{
    internal MelonPreferences_Entry(T defaultValue) => Value = DefaultValue = defaultValue;

    public T Value { get; set; }
    public T DefaultValue { get; }
}
