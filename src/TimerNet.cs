using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace POGMods.Timer;

/// <summary>
/// Network role: the host reads the round and broadcasts, everyone else listens.
/// What to show is decided in TimerBehaviour.
/// </summary>
internal enum NetRole { None, Host, Client }

internal sealed class TimerNet
{
    /// <summary>
    /// This is the heartbeat interval while a round is active. Shape changes are sent sooner.
    /// </summary>
    private const float SendInterval = 1f;
    /// <summary>After this, the countdown was no longer refreshed - do not show an outdated value.</summary>
    private const float StaleAfter = 5f;

    /// <summary>Reliable and in order.</summary>
    private const NetworkDelivery Delivery = NetworkDelivery.ReliableSequenced;

    private readonly MelonLoader.MelonLogger.Instance _log;

    /// <summary>Kept so that the same delegate can be unsubscribed.</summary>
    private CustomMessagingManager.UnnamedMessageDelegate? _handler;
    /// <summary>
    /// This is the instance currently subscribed. It is compared by Pointer, because a new session
    /// has a new instance.
    /// </summary>
    private CustomMessagingManager? _listeningOn;

    /// <summary>CMM pointer whose subscription failed - not retried every 0.25 s.</summary>
    private IntPtr _failedOn;

    private TimerState _received;
    private float _receivedAt;
    private bool _hasReceived;
    private bool _parseWarned;

    private TimerState _lastSent;
    private bool _sentAny;
    private float _nextSend;
    private bool _sendWarned;

    public TimerNet(MelonLoader.MelonLogger.Instance log) => _log = log;

    /// <summary>
    /// IsServer is tested before IsClient because a host is both. A server without a client also
    /// counts as Host.
    /// </summary>
    public static NetRole RoleOf(NetworkManager? nm) => nm == null || !nm.IsListening ? NetRole.None
        : nm.IsServer ? NetRole.Host
        : nm.IsClient ? NetRole.Client
        : NetRole.None;

    /// <summary>Role changed: stop listening and reset both sides.</summary>
    public void RoleChanged(NetRole from, NetRole to)
    {
        MelonLoader.MelonDebug.Msg($"[POGTimer] network role {from} -> {to}");
        StopListening();
        // A subscription that failed in the old role may be retried in the new one.
        _failedOn = IntPtr.Zero;
        _hasReceived = false;
        _sentAny = false;               // the next host send goes out immediately
        _sendWarned = false;            // and the send error is reported again
    }

    /// <summary>Host side: on a round change, but at least once every SendInterval.</summary>
    public void HostTick(NetworkManager nm, TimerState now, bool sendEnabled)
    {
        // At most one empty packet is sent: after it, _lastSent.Active is false and nothing more
        // goes out.
        if (!sendEnabled)
        {
            // switched off mid-round: one empty packet so that clients stop counting
            if (_sentAny && _lastSent.Active)
                Send(nm, TimerState.None);
            return;
        }

        // This sends on the first tick and whenever Active or Warning flips. An inactive state is
        // sent once, with no heartbeat.
        var changed = !_sentAny || !now.SameShape(_lastSent);
        var heartbeat = now.Active && Time.unscaledTime >= _nextSend;
        if (changed || heartbeat)
            Send(nm, now);
    }

    private void Send(NetworkManager nm, TimerState s)
    {
        // State and schedule are updated before the attempt, so a failing send is retried at the
        // next heartbeat or shape change, not on every poll.
        _lastSent = s;
        _sentAny = true;
        _nextSend = Time.unscaledTime + SendInterval;

        var cmm = nm.CustomMessagingManager;
        if (cmm == null)
            return;

        // The writer is sized to exactly one packet (9 bytes) and disposed by using.
        using var writer = new FastBufferWriter(TimerPacket.Size, Allocator.Temp);
        try
        {
            TimerPacket.Write(writer, s);
            cmm.SendUnnamedMessageToAll(writer, Delivery);
        }
        catch (Exception e)
        {
            // report once, then only in the debug log
            if (!_sendWarned)
                _log.Warning("Could not send the timer to other players: " + e.Message);
            else
                MelonLoader.MelonDebug.Msg($"[POGTimer] send failed again: {e.Message}");
            _sendWarned = true;
        }
    }

    public void ClientTick(NetworkManager nm)
    {
        var cmm = nm.CustomMessagingManager;
        if (cmm == null)
        {
            StopListening();
            return;
        }
        Listen(cmm);
    }

    internal void Listen(CustomMessagingManager cmm)
    {
        if (_listeningOn != null && _listeningOn.Pointer == cmm.Pointer)
            return;                                 // already subscribed to THIS session;
                                                    // a new session (new CMM instance) is subscribed fresh
        if (_failedOn == cmm.Pointer)
            return;                                 // already failed on THIS session

        StopListening();
        try
        {
            // The same delegate instance is reused so that the -= in StopListening removes the one
            // added here.
            _handler ??= new Action<ulong, FastBufferReader>(OnMessage);
            cmm.OnUnnamedMessage += _handler;
            _listeningOn = cmm;
            _hasReceived = false;
            _log.Msg("In someone else's game: showing the host's timer.");
        }
        catch (Exception e)
        {
            _failedOn = cmm.Pointer;
            _log.Warning($"Cannot receive the host's timer in this game: {e.Message}");
        }
    }

    /// <summary>For display: last packet, extrapolated with the time passed since (if still fresh enough).</summary>
    public TimerState ClientState()
    {
        if (!_hasReceived || !_received.Active)
            return TimerState.None;

        var elapsed = Time.unscaledTime - _receivedAt;
        if (elapsed > StaleAfter)
            return TimerState.None;             // host disconnected: the countdown disappears

        var s = _received;
        // Example: a packet said 42.0 s and arrived 1.3 s ago, giving 40.7 s, shown as 00:40.
        s.Remaining = Mathf.Max(0f, s.Remaining - elapsed);
        return s;
    }

    private void OnMessage(ulong sender, FastBufferReader reader)
    {
        try
        {
            // Only packets from the server are taken. Unnamed messages from other clients are
            // ignored.
            if (sender != NetworkManager.ServerClientId)
                return;

            // Messages that are too short or have another magic value are dropped without a
            // warning.
            if (!TimerPacket.TryRead(reader, out var s))
                return;

            _received = s;
            _receivedAt = Time.unscaledTime;
            _hasReceived = true;
        }
        catch (Exception e)
        {
            if (!_parseWarned)
                _log.Warning($"Unreadable timer packet from the host: {e.Message}");
            // This warns once for the lifetime of this TimerNet; _parseWarned is never reset.
            _parseWarned = true;
        }
    }

    internal void StopListening()
    {
        if (_listeningOn == null)
            return;

        try
        {
            _listeningOn.OnUnnamedMessage -= _handler;
        }
        catch (Exception e)
        {
            // the session is already gone - the handler went with it
            MelonLoader.MelonDebug.Msg($"[POGTimer] unsubscribe failed (session already gone): {e.Message}");
        }
        // The field is cleared even when unsubscribing throws, so the next Listen subscribes
        // again.
        _listeningOn = null;
        _hasReceived = false;
        MelonLoader.MelonDebug.Msg("[POGTimer] stopped listening for the host's timer");
    }
}

/// <summary>Wire format of the timer packet.</summary>
internal static class TimerPacket
{
    public const uint Magic = 0x54474F50;   // "POGT" on the wire (little-endian)
    /// <summary>
    /// Total is 9 bytes. The float travels as its raw 32 bits.
    /// </summary>
    public const int Size = 4 + 4 + 1;      // magic + remaining seconds + flags

    private const byte FlagActive = 1;
    private const byte FlagWarning = 2;

    public static void Write(FastBufferWriter w, TimerState s)
    {
        WriteU32(w, Magic);
        // Negative times are floored to 0 before sending.
        WriteU32(w, BitConverter.SingleToUInt32Bits(Math.Max(0f, s.Remaining)));
        w.WriteByteSafe((byte)((s.Active ? FlagActive : 0) | (s.Warning ? FlagWarning : 0)));
    }

    public static bool TryRead(FastBufferReader r, out TimerState s)
    {
        s = TimerState.None;
        var start = r.Position;
        // The length is checked first, so the reads below never run past the end.
        if (r.Length - start < Size)
            return false;

        if (ReadU32(r) != Magic)
        {
            // When the magic does not match, the reader is rewound to where this message started.
            r.Seek(start);
            return false;
        }

        var remaining = BitConverter.UInt32BitsToSingle(ReadU32(r));
        r.ReadByteSafe(out var f);
        s = new TimerState
        {
            Active = (f & FlagActive) != 0,
            // NaN/Inf/negative from a broken remote packet would produce "−∞s" on the clients
            Remaining = float.IsFinite(remaining) ? Math.Max(0f, remaining) : 0f,
            Warning = (f & FlagWarning) != 0,
        };
        return true;
    }

    private static void WriteU32(FastBufferWriter w, uint v)
    {
        for (var i = 0; i < 4; i++)
            w.WriteByteSafe((byte)(v >> (8 * i)));    // little-endian, as BitConverter.GetBytes
    }

    private static uint ReadU32(FastBufferReader r)
    {
        var v = 0u;
        for (var i = 0; i < 4; i++)
        {
            r.ReadByteSafe(out var b);
            // Byte i fills bits 8*i to 8*i+7, matching WriteU32.
            v |= (uint)b << (8 * i);
        }
        return v;
    }
}

/// <summary>What to show: time remaining plus colour of the phase (warning then red).</summary>
internal struct TimerState
{
    public bool Active;
    public float Remaining;
    public bool Warning;           // the round's warning has played

    /// <summary>
    /// The default state is inactive, with 0 remaining and no warning.
    /// </summary>
    public static readonly TimerState None = new();

    /// <summary>Shape only - Remaining changes every second.</summary>
    public bool SameShape(TimerState o) => Active == o.Active && Warning == o.Warning;
}
