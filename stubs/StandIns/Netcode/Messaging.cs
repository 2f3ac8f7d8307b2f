// Stand-in for Unity.Netcode's named messages and byte buffers (CustomMessagingManager, FastBufferWriter/Reader, NetworkDelivery) and Unity.Collections.Allocator.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp is defined here, while Unity.Collections' Allocator also has None, TempJob,
    /// Persistent and other values.
    /// </summary>
    public enum Allocator
    {
        Temp = 2,
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    /// <summary>
    /// Only two of Netcode's delivery modes exist here; Unreliable, UnreliableSequenced and
    /// Reliable are missing, so code that names them will not compile against this stub.
    /// </summary>
    public enum NetworkDelivery
    {
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    internal static class UnmanagedBytes
    {
        public static int SizeOf<T>() where T : unmanaged
        {
            T probe = default;
            return MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref probe, 1)).Length;
        }
    }

    /// <summary>Growable byte buffer with a hard maximum; values are copied in the machine's byte order.</summary>
    public class FastBufferWriter : IDisposable
    {
        private byte[] _buffer;
        private int _position;
        private readonly int _maxSize;

        /// <summary>
        /// The allocator argument is ignored and the bytes live in a managed array, unlike Netcode,
        /// which takes native memory from that allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            _buffer = new byte[size];
            _maxSize = maxSize < size ? size : maxSize;
        }

        private Span<byte> Reserve(int bytes)
        {
            if (_buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (_position + bytes > _maxSize)
                throw new OverflowException("Writing past the end of the buffer");
            if (_position + bytes > _buffer.Length)
                Array.Resize(ref _buffer, Math.Min(_maxSize, Math.Max(_position + bytes, _buffer.Length * 2)));
            var span = new Span<byte>(_buffer, _position, bytes);
            _position += bytes;
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            MemoryMarshal.Write(Reserve(UnmanagedBytes.SizeOf<T>()), ref copy);
        }

        public byte[] ToArray()
        {
            if (_buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            var result = new byte[_position];
            Array.Copy(_buffer, result, _position);
            return result;
        }

        public void Dispose()
        {
            _buffer = null;
        }
    }

    public class FastBufferReader : IDisposable
    {
        private byte[] _buffer;
        private int _position;
        private readonly int _length;

        /// <summary>
        /// copyAllocator is ignored; the payload is copied into a managed array rather than into
        /// native memory.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator = Allocator.Temp, int length = -1, int offset = 0)
        {
            int count = length < 0 ? buffer.Length - offset : length;
            _buffer = new byte[count];
            Array.Copy(buffer, offset, _buffer, 0, count);
            _length = count;
        }

        public bool TryBeginRead(int bytes) => _buffer != null && _position + bytes <= _length;

        /// <summary>The whole payload, for relaying it unchanged.</summary>
        internal byte[] ToArray() => (byte[])_buffer.Clone();

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (_buffer == null) throw new ObjectDisposedException(nameof(FastBufferReader));
            if (_position + bytes > _length)
                throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(_buffer, _position, bytes);
            _position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(UnmanagedBytes.SizeOf<T>()));
        }

        public void Dispose()
        {
            _buffer = null;
        }
    }

    public class SentMessage
    {
        public string Name;
        public ulong TargetClientId;
        public byte[] Bytes;
    }

    /// <summary>
    /// Named messages. Sends to the local client id run the handler at once; other sends go out on the
    /// socket (server to a client, client to the server) or, in in-process mode, into <see cref="Outbox"/>.
    /// </summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>In-process mode: every message that would have gone over the wire, in send order.</summary>
        public readonly List<SentMessage> Outbox = new List<SentMessage>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            _handlers.Remove(name);
        }

        /// <summary>
        /// networkDelivery is ignored in every overload here; all sends use the same ordered TCP
        /// path or the Outbox, whereas Netcode picks the channel from it.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Send(messageName, clientId, messageStream.ToArray());
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            foreach (ulong id in clientIds)
                Send(messageName, id, bytes);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_manager.IsServer)
                throw new InvalidOperationException("Only the server can send a named message to all clients.");
            byte[] bytes = messageStream.ToArray();
            foreach (ulong id in new List<ulong>(_manager.ConnectedClientsIds))
                Send(messageName, id, bytes);
        }

        private void Send(string name, ulong clientId, byte[] bytes)
        {
            if (!_manager.IsServer && clientId != NetworkManager.ServerClientId && clientId != _manager.LocalClientId)
                throw new InvalidOperationException("A client can only send named messages to the server.");

            if (clientId == _manager.LocalClientId)
            {
                Deliver(name, _manager.LocalClientId, bytes);
                return;
            }

            if (_manager.InProcess)
                Outbox.Add(new SentMessage { Name = name, TargetClientId = clientId, Bytes = bytes });
            else
                _manager.SendNamedOverSocket(name, clientId, bytes);
        }

        /// <summary>Runs the handler registered for <paramref name="name"/>; a message with no handler is dropped.</summary>
        public void Deliver(string name, ulong senderClientId, byte[] bytes)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return;
            using (var reader = new FastBufferReader(bytes, Allocator.Temp))
                handler(senderClientId, reader);
        }
    }
}
