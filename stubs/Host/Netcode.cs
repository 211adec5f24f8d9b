// Stand-in for Unity Netcode and Unity.Collections: the network manager, unnamed messages and the
// buffers that carry them. The transport is UDP on 127.0.0.1: a client announces itself to the
// host's port, the host sends each unnamed message to every client that announced itself.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { ReliableSequenced }

    public sealed class NetworkManager
    {
        public const ulong ServerClientId = 0;
        /// <summary>A client repeats its announcement this often, in case the host was not up yet.</summary>
        private const float AnnounceInterval = 1f;

        private UdpClient? _socket;
        private IPEndPoint? _host;
        private float _announceAt;
        private readonly HashSet<IPEndPoint> _clients = new();

        /// <summary>The one started last.</summary>
        public static NetworkManager? Singleton { get; private set; }

        /// <summary>Started managers, read by the engine at the start of each frame.</summary>
        internal static readonly List<NetworkManager> Running = new();

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public CustomMessagingManager? CustomMessagingManager { get; private set; }

        /// <summary>
        /// Netcode's StartHost takes no port and reports success as a bool, while here the port is
        /// passed in and a failed bind throws from UdpClient.
        /// </summary>
        public void StartHost(int port) => Start(new IPEndPoint(IPAddress.Loopback, port), true);

        public void StartClient(int port)
        {
            _host = new IPEndPoint(IPAddress.Loopback, port);
            Start(new IPEndPoint(IPAddress.Loopback, 0), false);
            Announce();
        }

        private void Start(IPEndPoint local, bool server)
        {
            _socket = new UdpClient(local);
            IsServer = server;
            IsClient = IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            Running.Add(this);
            Singleton = this;
        }

        public void Shutdown()
        {
            _socket?.Dispose();
            _socket = null;
            _clients.Clear();
            IsListening = IsServer = IsClient = false;
            CustomMessagingManager = null;
            Running.Remove(this);
            if (Singleton == this)
                Singleton = null;
        }

        private void Announce()
        {
            _socket!.Send(new byte[1], 1, _host);
            _announceAt = Time.unscaledTime + AnnounceInterval;
        }

        /// <summary>The host learns its clients; a client hands what the host sent to the handlers.</summary>
        internal void Poll()
        {
            if (!IsServer && Time.unscaledTime >= _announceAt)
                Announce();
            while (_socket!.Available > 0)
            {
                IPEndPoint? from = null;
                var data = _socket.Receive(ref from);
                // A host here only records who sent data and never hands it to OnUnnamedMessage,
                // unlike Netcode, where a server also receives the messages clients send.
                if (IsServer)
                    _clients.Add(from);
                else if (from.Equals(_host))
                    CustomMessagingManager!.InvokeUnnamedMessage(ServerClientId, new FastBufferReader(data, Allocator.Temp));
            }
        }

        internal void SendToClients(byte[] data)
        {
            foreach (var client in _clients)
                _socket!.Send(data, data.Length, client);
        }
    }

    public sealed class CustomMessagingManager : Il2CppObjectBase
    {
        private readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager) : base(NewPointer()) => _manager = manager;

        public UnnamedMessageDelegate? OnUnnamedMessage { get; set; }

        /// <summary>
        /// The delivery argument is ignored: each message leaves as one UDP datagram, without the
        /// ordering and resending that ReliableSequenced gives in Netcode.
        /// </summary>
        public void SendUnnamedMessageToAll(FastBufferWriter messageBuffer, NetworkDelivery networkDelivery) =>
            _manager.SendToClients(messageBuffer.ToArray());

        /// <summary>Hands a received message to every handler.</summary>
        public void InvokeUnnamedMessage(ulong clientId, FastBufferReader reader) =>
            OnUnnamedMessage?.Invoke(clientId, reader);

        /// <summary>An interop delegate: made from an Action, combined with + and -.</summary>
        public sealed class UnnamedMessageDelegate
        {
            private readonly Action<ulong, FastBufferReader> _action;

            private UnnamedMessageDelegate(Action<ulong, FastBufferReader> action) => _action = action;

            public static implicit operator UnnamedMessageDelegate(Action<ulong, FastBufferReader> action) => new(action);

            public static UnnamedMessageDelegate? operator +(UnnamedMessageDelegate? a, UnnamedMessageDelegate? b) =>
                Wrap(Delegate.Combine(a?._action, b?._action));

            public static UnnamedMessageDelegate? operator -(UnnamedMessageDelegate? a, UnnamedMessageDelegate? b) =>
                Wrap(Delegate.Remove(a?._action, b?._action));

            private static UnnamedMessageDelegate? Wrap(Delegate? action) =>
                action == null ? null : new((Action<ulong, FastBufferReader>)action);

            public void Invoke(ulong clientId, FastBufferReader reader) => _action(clientId, reader);
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private int _position;

        public FastBufferWriter(int size, Allocator allocator) => _buffer = new byte[size];

        public void WriteByteSafe(byte value)
        {
            if (_position == _buffer.Length)
                throw new OverflowException("Writing past the end of the buffer");
            _buffer[_position++] = value;
        }

        public byte[] ToArray() => _buffer[.._position];

        /// <summary>
        /// Nothing is freed here, while Netcode's writer releases its native buffer on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator) => _buffer = buffer;

        public int Position { get; private set; }
        public int Length => _buffer.Length;

        public void Seek(int position) => Position = position;

        public void ReadByteSafe(out byte value)
        {
            if (Position >= _buffer.Length)
                throw new OverflowException("Reading past the end of the buffer");
            value = _buffer[Position++];
        }
    }
}
