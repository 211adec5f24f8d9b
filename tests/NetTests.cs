/*
 * Runs a host and a client NetworkManager in one process over loopback UDP, each paired with its
 * own TimerNet, and checks which timer state the client ends up with. The constructor starts both
 * managers and calls ClientTick once on the client. It then runs one frame so the host's poll
 * records the client before any test sends. Dispose shuts both managers down, which frees the
 * fixed port for the next test.
 */
using MelonLoader;
using POGMods.Timer;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace POGTimer.Tests;

/// <summary>A host's and a client's game in one process, on loopback.</summary>
public sealed class NetTests : IDisposable
{
    private const int Port = 47777;
    /// <summary>
    /// Every test binds the same fixed port, so the tests can only pass because the assembly-level
    /// attribute turns off parallel runs.
    /// </summary>
    private readonly NetworkManager _host = new(), _client = new();
    private readonly TimerNet _hostNet = new(new MelonLogger.Instance("host"));
    private readonly TimerNet _clientNet = new(new MelonLogger.Instance("client"));

    public NetTests()
    {
        Engine.Reset();
        _host.StartHost(Port);
        _client.StartClient(Port);
        _clientNet.ClientTick(_client);
        Engine.RunFrame(0.1f);      // the host hears the client's announcement
    }

    public void Dispose()
    {
        _client.Shutdown();
        _host.Shutdown();
    }

    private static TimerState Active(float remaining) => new() { Active = true, Remaining = remaining, Warning = true };

    [Fact]
    public void ClientShowsTheHostsTimeCountsDownAndDropsItWhenStale()
    {
        _hostNet.HostTick(_host, Active(42f), sendEnabled: true);
        Engine.RunFrame(0.1f);
        Assert.Equal(Active(42f), _clientNet.ClientState());

        Engine.RunFrame(2f);
        // Two seconds later the client has counted 42 down to 40 by itself, with no new packet
        // arriving.
        Assert.Equal(Active(40f), _clientNet.ClientState());
        Engine.RunFrame(3.5f);
        // After 5.5 s in all without a packet, the state is dropped, so the staleness limit lies
        // somewhere between 2 and 5.5 s.
        Assert.Equal(TimerState.None, _clientNet.ClientState());
    }

    [Fact]
    public void HostSwitchingSendingOffClearsTheClient()
    {
        _hostNet.HostTick(_host, Active(42f), sendEnabled: true);
        Engine.RunFrame(0.1f);
        _hostNet.HostTick(_host, Active(41.9f), sendEnabled: false);
        Engine.RunFrame(0.1f);
        Assert.Equal(TimerState.None, _clientNet.ClientState());
    }

    /// <summary>
    /// Builds a 9-byte packet: four bytes of magic, four bytes of remaining time, then a single
    /// byte 1, all in the machine's byte order as BitConverter gives it.
    /// </summary>
    private static byte[] Packet(uint magic, float remaining) =>
        BitConverter.GetBytes(magic).Concat(BitConverter.GetBytes(remaining)).Append((byte)1).ToArray();

    [Fact]
    public void PacketRules()
    {
        var wrongMagic = new FastBufferReader(Packet(0x12345678, 10f), Allocator.Temp);
        Assert.False(TimerPacket.TryRead(wrongMagic, out _));
        // A mismatched magic leaves the reader at position 0, not partway into the packet.
        Assert.Equal(0, wrongMagic.Position);

        // Cutting the packet to its first 8 bytes loses the last byte, and TryRead then returns
        // false instead of throwing.
        Assert.False(TimerPacket.TryRead(new FastBufferReader(Packet(TimerPacket.Magic, 10f)[..8], Allocator.Temp), out _));

        foreach (var broken in new[] { float.NaN, -3f })
        {
            Assert.True(TimerPacket.TryRead(new FastBufferReader(Packet(TimerPacket.Magic, broken), Allocator.Temp), out var s));
            // NaN and negative times are still accepted, but they read as 0.
            Assert.Equal(0f, s.Remaining);
        }

        // only the server's messages count
        _client.CustomMessagingManager!.InvokeUnnamedMessage(5, new FastBufferReader(Packet(TimerPacket.Magic, 10f), Allocator.Temp));
        // Sender 5 differs from ServerClientId 0, so the state stays None even though the packet
        // itself is valid.
        Assert.Equal(TimerState.None, _clientNet.ClientState());
    }
}
