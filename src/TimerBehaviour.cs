using System;
using System.Collections.Generic;
using Il2CppGame.Gameplay;
using Unity.Netcode;
using UnityEngine;

namespace POGMods.Timer;

/// <summary>
/// Always running: created by <see cref="TimerMod.OnInitializeMelon"/>,
/// alive for the whole game.
///
/// <para>Host: read <c>GameMode_Round</c> and broadcast, others: listen for the host's packets.
/// The role is re-evaluated every <see cref="PollInterval"/>, because the manager gets its
/// role asynchronously, after the bootstrap has already run.
/// Each packet carries the time received, the client counts down in between,
/// packets missed are overwritten by the next.</para>
/// </summary>
public class TimerBehaviour : MonoBehaviour
{
    /// <summary>
    /// Text is rebuilt at most four times a second. Because the timer shows whole seconds, the
    /// shown value lags by under 0.25 s.
    /// </summary>
    private const float PollInterval = 0.25f;

    private const string TextHurry = "HURRY!";
    private const string TextWarning = "WARNING";
    private const string TextTimesUp = "TIME'S UP";

    private TimerNet? _net;
    private NetRole _role;
    private bool _roundLogged;
    private float _pollAccum;

    /// <summary>
    /// Each distinct exception message is logged in full once. Repeats go only to the debug log, so
    /// an error thrown on every poll does not flood the log.
    /// </summary>
    private readonly HashSet<string> _reportedErrors = new();

    private GUIStyle? _style;
    private GUIStyle? _shadowStyle;
    private GUIStyle? _smallStyle;
    private GUIStyle? _smallShadowStyle;

    private string _timerText = "";
    private string _phaseText = "";

    public TimerBehaviour(IntPtr ptr) : base(ptr) { }

    /// <summary>Polls at PollInterval, the countdown in between is extrapolated from the packets.</summary>
    private void Update()
    {
        // Unscaled time keeps polling going when the game's time scale is zero.
        _pollAccum += Time.unscaledDeltaTime;
        if (_pollAccum < PollInterval)
            return;
        _pollAccum = 0f;

        try
        {
            Tick();
        }
        catch (Exception e)
        {
            // one faulty round must not take down the overlay
            if (_reportedErrors.Add(e.Message))
                TimerMod.Log.Error($"{e.Message}\n{e.StackTrace}");
            else
                MelonLoader.MelonDebug.Msg($"[POGTimer] again: {e.Message}");
            // Clearing the text hides the overlay while Tick keeps failing, instead of leaving a
            // frozen value on screen.
            Show(TimerState.None);
        }
    }

    private void Tick()
    {
        _net ??= new TimerNet(TimerMod.Log);

        var nm = NetworkManager.Singleton;
        var role = TimerNet.RoleOf(nm);
        // _role starts as None, so the first Host or Client reading triggers RoleChanged.
        if (role != _role)
        {
            _net.RoleChanged(_role, role);
            _role = role;
        }

        switch (role)
        {
            case NetRole.Host:
            {
                var now = ReadRound();
                _net.HostTick(nm, now, TimerMod.Settings!.SendToClients);
                Show(now);                 // host does not listen to his own broadcast
                break;
            }
            case NetRole.Client:
                _net.ClientTick(nm);
                Show(_net.ClientState());
                break;
            default:
                Show(ReadRound());      // solo: the round runs locally
                break;
        }
    }

    /// <summary>The local countdown - identical path for the host and solo.</summary>
    private TimerState ReadRound()
    {
        var rc = GameMode_Round.Instance;
        if (rc == null || !rc.m_gameStarted)
        {
            // between rounds: the "round started" line should show again for the next one
            _roundLogged = false;
            return TimerState.None;
        }

        var total = rc.RoundTime;
        if (!_roundLogged)
        {
            TimerMod.Log.Msg($"Round started: {total:0} s.");
            _roundLogged = true;
        }
        // Remaining is RoundTime minus ElapsedGameTime, floored at 0. For example, 300 total and
        // 290.4 elapsed gives 9.6.
        return new TimerState
        {
            Active = true,
            Remaining = Mathf.Max(0f, total - rc.ElapsedGameTime),
            Warning = rc.m_playedWarning,
        };
    }

    private void Show(TimerState s)
    {
        if (!s.Active)
        {
            _timerText = _phaseText = "";
            return;
        }

        var settings = TimerMod.Settings!;
        var remaining = s.Remaining;

        // This branch runs first because 0 is below every hurry threshold and would otherwise show
        // HURRY!.
        if (remaining <= 0f)
        {
            _timerText = settings.SecondsFormat ? "0s" : "00:00";
            _phaseText = settings.ShowPhaseText ? TextTimesUp : "";
            return;
        }

        // Truncates, so 127.9 s shows as 127s or 02:07 (127 / 60 = 2, 127 % 60 = 7).
        _timerText = settings.SecondsFormat
            ? $"{(int)remaining}s"
            : $"{(int)remaining / 60:D2}:{(int)remaining % 60:D2}";

        // Order matters: below the threshold, HURRY! replaces WARNING even after the round's
        // warning has played.
        if (!settings.ShowPhaseText)
        {
            _phaseText = "";
        }
        else if (remaining < settings.HurryThreshold)
        {
            _phaseText = TextHurry;
        }
        else if (s.Warning)
        {
            _phaseText = TextWarning;
        }
        else
        {
            _phaseText = "";
        }
    }

    private void OnGUI()
    {
        if (string.IsNullOrEmpty(_timerText))
            return;

        // Styles are built lazily here because GUI.skin is only usable inside OnGUI. Colours are
        // reassigned every frame.
        _style ??= new GUIStyle(GUI.skin.label)
        {
            fontSize = 30,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.UpperRight,
        };
        _style.normal.textColor = Color.white;

        // The copy takes the font and alignment of _style; only its colour is overridden.
        _shadowStyle ??= new GUIStyle(_style);
        _shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);

        _smallStyle ??= new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.UpperRight,
        };
        _smallStyle.normal.textColor = new Color(1f, 0.8f, 0.3f);

        _smallShadowStyle ??= new GUIStyle(_smallStyle);
        _smallShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);

        // Only _style turns red, for HURRY! and TIME'S UP. The shadow was copied earlier and keeps
        // its own colour.
        var critical = _phaseText == TextHurry || _phaseText == TextTimesUp;
        _style.normal.textColor = critical ? Color.red : Color.white;

        const float boxWidth = 200f;
        const float rightMargin = 20f;
        // The box ends 20 px from the right edge: on a 1920-wide screen, rectX = 1920 - 200 - 20 =
        // 1700.
        var rectX = Screen.width - boxWidth - rightMargin;

        // shadow first, normal on top
        GUI.Label(new Rect(rectX + 2, 17, boxWidth, 40), _timerText, _shadowStyle);
        GUI.Label(new Rect(rectX, 15, boxWidth, 40), _timerText, _style);

        if (!string.IsNullOrEmpty(_phaseText))
        {
            // The phase line sits under the timer with the same 2 px shadow offset.
            GUI.Label(new Rect(rectX + 2, 51, boxWidth, 25), _phaseText, _smallShadowStyle);
            GUI.Label(new Rect(rectX, 49, boxWidth, 25), _phaseText, _smallStyle);
        }
    }
}
