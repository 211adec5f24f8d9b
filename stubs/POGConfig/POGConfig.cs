// Stand-in for POG Config, the in-game settings menu of the POGMods: each mod registers a page of
// entries, the menu shows their values and sets them through the entries' setters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace POGMods.Config;

public static class POGConfig
{
    /// <summary>The registered pages by mod name; a second Register replaces the page.</summary>
    public static readonly Dictionary<string, ConfigPage> Pages = new();

    public static void Register(string modName, List<ConfigEntry> entries, ModInfo info)
    {
        foreach (var entry in entries)
            entry.Default = entry.Text;
        Pages[modName] = new ConfigPage(modName, entries, info);
    }
}

public sealed class ConfigPage
{
    internal ConfigPage(string name, List<ConfigEntry> entries, ModInfo info)
    {
        Name = name;
        Entries = entries;
        Info = info;
    }

    public string Name { get; }
    public IReadOnlyList<ConfigEntry> Entries { get; }
    public ModInfo Info { get; }

    /// <summary>Sets an entry from the menu, as a player would.</summary>
    public void Set(string label, string value) =>
        (Entries.FirstOrDefault(e => e.Label == label) ?? throw new ArgumentException($"no entry \"{label}\" on the page {Name}")).Set(value);

    public override string ToString() =>
        $"{Name} {Info.Version} by {Info.Author}: {Info.Description}" + string.Concat(Entries.Select(e =>
            e is HeaderEntry ? $"\n  [{e.Label}]" : $"\n  {e.Label}: {e.Text} (default {e.Default})"));
}

public abstract class ConfigEntry
{
    protected ConfigEntry(string label) => Label = label;

    public string Label { get; }

    /// <summary>The value the entry's getter gave at Register.</summary>
    public string? Default { get; internal set; }

    /// <summary>The current value as the menu shows it.</summary>
    public virtual string Text => "";

    internal virtual void Set(string value) => throw new ArgumentException($"{Label} is a header, not a setting");
}

public sealed class HeaderEntry : ConfigEntry
{
    public HeaderEntry(string title) : base(title) { }
}

public sealed class ToggleEntry : ConfigEntry
{
    private readonly Func<bool> _get;
    private readonly Action<bool> _set;

    public ToggleEntry(string label, Func<bool> get, Action<bool> set) : base(label)
    {
        _get = get;
        _set = set;
    }

    public override string Text => _get() ? "true" : "false";

    internal override void Set(string value) => _set(bool.Parse(value));
}

public sealed class SliderEntry : ConfigEntry
{
    private readonly Func<float> _get;
    private readonly Action<float> _set;
    private readonly float _min, _max;
    private readonly Func<float, string>? _format;
    private readonly Action<float>? _onChange;
    private readonly bool _wholeNumbers;

    /// <summary>The page takes its default from the getter at Register; defaultValue and liveEdit are
    /// for the menu's reset button and slider drag, which are not rebuilt here.</summary>
    public SliderEntry(string label, Func<float> get, Action<float> set, float min, float max,
        Func<float, string>? format = null, Action<float>? onChange = null, float defaultValue = 0f,
        bool wholeNumbers = false, bool liveEdit = false) : base(label)
    {
        _get = get;
        _set = set;
        _min = min;
        _max = max;
        _format = format;
        _onChange = onChange;
        _wholeNumbers = wholeNumbers;
    }

    public override string Text => _format?.Invoke(_get()) ?? _get().ToString(CultureInfo.InvariantCulture);

    internal override void Set(string value)
    {
        var v = Math.Clamp(float.Parse(value, CultureInfo.InvariantCulture), _min, _max);
        if (_wholeNumbers)
            v = MathF.Round(v);
        _set(v);
        _onChange?.Invoke(v);
    }
}

public sealed class ModInfo
{
    public ModInfo(string version, string description, string author)
    {
        Version = version;
        Description = description;
        Author = author;
    }

    public string Version { get; }
    public string Description { get; }
    public string Author { get; }
}
