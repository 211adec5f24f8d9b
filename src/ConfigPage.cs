/*
 * Builds the timer's settings page for the POG Config library. Two headers group three toggles and
 * one slider, each bound to a TimerSettings property through a getter and setter lambda, and a
 * ModInfo supplies the version, description and author.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using POGMods.Config;

namespace POGMods.Timer;

internal static class ConfigPage
{
    /// <summary>
    /// Kept out of line so the POG Config types are only resolved when this method is compiled,
    /// letting the caller catch a missing library.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Register(TimerSettings s)
    {
        POGConfig.Register("POG Timer", new List<ConfigEntry>
        {
            new HeaderEntry("Display"),
            new ToggleEntry("Show phase text (HURRY! / WARNING)",
                () => s.ShowPhaseText, v => s.ShowPhaseText = v),
            new ToggleEntry("Seconds format (e.g. 127s)",
                () => s.SecondsFormat, v => s.SecondsFormat = v),
            new SliderEntry("HURRY! threshold",
                () => s.HurryThreshold, v => s.HurryThreshold = v,
                TimerSettings.HurryMin, TimerSettings.HurryMax,
                v => $"{(int)v}s", onChange: null, defaultValue: TimerSettings.HurryDefault,
                wholeNumbers: true, liveEdit: true),

            new HeaderEntry("Multiplayer"),
            new ToggleEntry("Send the timer to other players (host only)",
                () => s.SendToClients, v => s.SendToClients = v),
        },
        new ModInfo(TimerMod.VERSION,
            "Round countdown in the top-right corner. As host you send it to the other players; "
            + "in someone else's game you see the host's time (both need POG Timer).",
            "modmaker"));
    }
}
