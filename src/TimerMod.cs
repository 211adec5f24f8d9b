using System;
using System.IO;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(POGMods.Timer.TimerMod), "POG Timer", POGMods.Timer.TimerMod.VERSION, "modmaker")]

namespace POGMods.Timer;

/// <summary>
/// Round countdown in the top-right corner. The host broadcasts, the others listen.
/// </summary>
public class TimerMod : MelonMod
{
    public const string VERSION = "1.1.1";

    internal static MelonLogger.Instance Log { get; private set; } = null!;
    internal static TimerSettings? Settings { get; private set; }

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Settings = new TimerSettings();

        // while Register runs, the getters return the defaults
        Settings.CapturingDefaults = true;
        try
        {
            ConfigPage.Register(Settings);
        }
        catch (Exception e) when (e is FileNotFoundException or TypeLoadException or MissingMethodException)
        {
            // POG Config missing or too old: the settings are only edited via the cfg file.
            Log.Msg($"POG Config not installed: settings are in UserData/MelonPreferences.cfg [{TimerSettings.Category}]");
        }
        finally
        {
            // The finally block restores real values even if Register throws an exception not
            // caught above.
            Settings.CapturingDefaults = false;
        }

        // The type must be registered before AddComponent<TimerBehaviour> below can create it.
        ClassInjector.RegisterTypeInIl2Cpp<TimerBehaviour>();

        // ONE runner, alive for the whole game
        var go = new GameObject("POGTimerRunner");
        UnityEngine.Object.DontDestroyOnLoad(go);
        // DontDestroyOnLoad keeps the runner across scene loads. HideAndDontSave also keeps it out
        // of the hierarchy and out of saves.
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<TimerBehaviour>();

        Log.Msg($"POG Timer {VERSION} loaded.");
    }

    public override void OnUpdate()
    {
        // This is checked every frame, but the file is written only once SaveDelay has passed
        // since the last change.
        Settings?.SaveWhenSettled();
    }
}
