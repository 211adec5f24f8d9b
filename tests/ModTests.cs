/*
 * Runs the timer mod the way the loader does and checks three things: its settings page, the
 * overlay it draws for a round, and how it saves changed settings. Each test first calls Load,
 * which picks a fresh working folder, optionally writes a cfg there, resets the engine and the
 * static round, then creates the mod from its assembly's MelonInfo attribute and initialises it.
 * Draw advances one frame and returns only the labels shown above their shadows.
 */
using System.Reflection;
using Il2CppGame.Gameplay;
using MelonLoader;
using POGMods.Config;
using POGMods.Timer;
using UnityEngine;
using Xunit;

// The mod, the engine and the preferences are process-wide, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace POGTimer.Tests;

public class ModTests
{
    /// <summary>Starts the mod as the loader does, in a new working folder whose cfg holds <paramref name="cfg"/>.</summary>
    internal static MelonMod Load(string? cfg = null)
    {
        // A new temporary folder on every call gives the relative UserData path an empty home, so
        // a cfg written or saved by one test is never read by another.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        if (cfg != null)
        {
            Directory.CreateDirectory("UserData");
            File.WriteAllText(MelonPreferences.FilePath, cfg);
        }
        // Resetting before the mod is created leaves Engine.Components holding only what this load
        // adds, which the Assert.Single check in the first test depends on.
        Engine.Reset();
        // The round is static, so it is cleared here to keep one test's round off the next test's
        // overlay.
        GameMode_Round.Instance = null;
        var info = typeof(TimerMod).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>One poll's worth of frame; the labels drawn on top of their shadows.</summary>
    private static (string Text, Color Color)[] Draw()
    {
        Engine.RunFrame(0.25f);
        // Each label is drawn twice with its shadow first, so only odd indices are kept: of four
        // draws, indices 1 and 3 survive.
        return Engine.Drawn.Where((_, i) => i % 2 == 1).Select(d => (d.Text, d.Color)).ToArray();
    }

    [Fact]
    public void LoadingRegistersThePageWithTheDefaultsAndCreatesTheRunner()
    {
        Load("[POG_Timer]\nSecondsFormat = true\nHurryThreshold = 30\n");

        var page = POGConfig.Pages["POG Timer"];
        var settings = page.Entries.Where(e => e is not HeaderEntry).ToArray();
        // The texts reflect the two cfg values, with the threshold of 30 shown as 30s, while
        // settings the cfg leaves out show their defaults.
        Assert.Equal(new[] { "true", "false", "60s", "true" }, settings.Select(e => e.Default));
        Assert.Equal(new[] { "true", "true", "30s", "true" }, settings.Select(e => e.Text));
        Assert.IsType<TimerBehaviour>(Assert.Single(Engine.Components));
    }

    [Fact]
    public void SoloOverlayShowsTheRoundInBothFormatsWithItsPhases()
    {
        Load();
        var round = new GameMode_Round { RoundTime = 130f };
        GameMode_Round.Instance = round;
        Assert.Empty(Draw());

        round.m_gameStarted = true;
        round.ElapsedGameTime = 0.5f;
        // RoundTime 130 minus 0.5 elapsed leaves 129.5, shown as 02:09, so seconds are rounded
        // down.
        Assert.Equal(new[] { ("02:09", Color.white) }, Draw());

        round.ElapsedGameTime = 60f;
        round.m_playedWarning = true;
        Assert.Equal(new[] { ("01:10", Color.white), ("WARNING", new Color(1f, 0.8f, 0.3f)) }, Draw());

        // below the threshold HURRY! replaces WARNING, and at 0 TIME'S UP replaces HURRY!
        round.ElapsedGameTime = 75.5f;
        // 130 minus 75.5 leaves 54.5, which is under the default 60s threshold, so the time turns
        // red.
        Assert.Equal(new[] { ("00:54", Color.red), ("HURRY!", new Color(1f, 0.8f, 0.3f)) }, Draw());
        round.ElapsedGameTime = 131f;
        // 131 elapsed overshoots by one second, and the time is held at 00:00 rather than going
        // negative.
        Assert.Equal(new[] { ("00:00", Color.red), ("TIME'S UP", new Color(1f, 0.8f, 0.3f)) }, Draw());

        POGConfig.Pages["POG Timer"].Set("Seconds format (e.g. 127s)", "true");
        POGConfig.Pages["POG Timer"].Set("Show phase text (HURRY! / WARNING)", "false");
        round.ElapsedGameTime = 2.1f;
        // 127.9 left shows as 127s and is white again above the threshold, and with phase text off
        // only the time label remains.
        Assert.Equal(new[] { ("127s", Color.white) }, Draw());

        round.m_gameStarted = false;
        Assert.Empty(Draw());
    }

    [Fact]
    public void HandEditedThresholdIsClampedAndAChangeIsSavedOnceSettled()
    {
        var mod = Load("[POG_Timer]\nHurryThreshold = 5\n");
        // The hand-edited 5 comes back as 10, so values below 10 are raised to 10.
        Assert.Equal(10f, TimerMod.Settings!.HurryThreshold);

        POGConfig.Pages["POG Timer"].Set("HURRY! threshold", "25");
        Assert.Equal(25f, TimerMod.Settings.HurryThreshold);
        // The change is saved only after things settle: at 0.9 s the file still holds the
        // hand-written 5, and at 1.1 s it holds 25.0, written as a float.
        Engine.RunFrame(0.9f);
        mod.OnUpdate();
        Assert.Contains("HurryThreshold = 5", File.ReadAllText(MelonPreferences.FilePath));
        Engine.RunFrame(0.2f);
        mod.OnUpdate();
        Assert.Contains("HurryThreshold = 25.0", File.ReadAllText(MelonPreferences.FilePath));
    }
}
