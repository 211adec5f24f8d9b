/*
 * Exposes four MelonPreferences entries as typed properties. Setters store only real changes, mark
 * the category dirty and move a save deadline one second ahead. SaveWhenSettled, called every
 * frame by the mod, writes the file once that deadline has passed. While CapturingDefaults is set,
 * every getter returns the entry's default instead of its stored value.
 */
using MelonLoader;
using UnityEngine;

namespace POGMods.Timer;

/// <summary>
/// MelonPreferences access (category "POG_Timer"). Change detection + delayed save.
/// </summary>
internal sealed class TimerSettings
{
    public const string Category = "POG_Timer";

    private readonly MelonPreferences_Category _category;
    private readonly MelonPreferences_Entry<bool> _showPhaseText;
    private readonly MelonPreferences_Entry<bool> _secondsFormat;
    private readonly MelonPreferences_Entry<bool> _broadcast;
    private readonly MelonPreferences_Entry<float> _hurryThreshold;

    private bool _dirty;
    private float _saveAt;

    /// <summary>
    /// While ConfigPage.Register reads the entries: return the DEFAULT values, not the
    /// settings.
    /// </summary>
    public bool CapturingDefaults;

    public TimerSettings()
    {
        _category = MelonPreferences.CreateCategory(Category, "POG Timer");
        _showPhaseText = _category.CreateEntry("ShowPhaseText", true,
            "Show phase text", "HURRY! / WARNING / TIME'S UP under the timer");
        _secondsFormat = _category.CreateEntry("SecondsFormat", false,
            "Seconds format", "127s instead of 02:07");
        _hurryThreshold = _category.CreateEntry("HurryThreshold", HurryDefault,
            "HURRY! threshold", $"Seconds left when HURRY! appears ({HurryMin}-{HurryMax})");
        _broadcast = _category.CreateEntry("SendToClients", true,
            "Send the timer to other players", "Host only: players in your game who have POG Timer see your countdown");
    }

    public bool ShowPhaseText { get => Get(_showPhaseText); set => Set(_showPhaseText, value); }
    public bool SecondsFormat { get => Get(_secondsFormat); set => Set(_secondsFormat, value); }
    public bool SendToClients { get => Get(_broadcast); set => Set(_broadcast, value); }

    public float HurryThreshold
    {
        // Clamped on read as well, so a hand-edited file value such as 500 is used as 120.
        get => Mathf.Clamp(Get(_hurryThreshold), HurryMin, HurryMax);
        set => Set(_hurryThreshold, Mathf.Clamp(value, HurryMin, HurryMax));
    }

    private T Get<T>(MelonPreferences_Entry<T> e) => CapturingDefaults ? e.DefaultValue : e.Value;

    private void Set<T>(MelonPreferences_Entry<T> e, T value)
    {
        // Equal values return early, so a control re-reporting the current value neither dirties
        // nor delays the save.
        if (Equals(e.Value, value))
            return;
        e.Value = value;
        _dirty = true;
        // Each change pushes the deadline: changes at 10.0 s and 10.6 s give one save at 11.6 s.
        _saveAt = Time.unscaledTime + SaveDelay;
    }

    public void SaveWhenSettled()
    {
        if (_dirty && Time.unscaledTime >= _saveAt)
        {
            _dirty = false;
            _category.SaveToFile(false);
        }
    }

    public const float HurryMin = 10f;
    public const float HurryMax = 120f;
    public const float HurryDefault = 60f;

    /// <summary>
    /// Quiet time after the last change before the file is written.
    /// </summary>
    private const float SaveDelay = 1f;
}
