// Stand-in for Unity.Netcode's named messages (CustomMessagingManager) and its byte buffers
// (FastBufferWriter / FastBufferReader). Sent messages are kept for the host to read; the host
// delivers incoming ones with Deliver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    // One sent named message: its name, the client ids it went to, its bytes.
    public sealed class SentMessage
    {
        public string Name;
        public ulong[] Targets;
        public byte[] Bytes;
    }

    public class CustomMessagingManager
    {
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        // Host side: every message sent, in order.
        public readonly List<SentMessage> SentMessages = new List<SentMessage>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            // Nothing goes over a transport here: the target ids and a copy of the writer's
            // written bytes are only appended to SentMessages, and networkDelivery is ignored.
            // Unity's Netcode sends the message to those clients with the chosen delivery.
            SentMessages.Add(new SentMessage { Name = name, Targets = clientIds.ToArray(), Bytes = messageStream.ToArray() });
        }

        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(name, manager.ConnectedClientsIds, messageStream, networkDelivery);

        // Host side: a message from senderId arrives; returns false when no handler is registered.
        public bool Deliver(string name, ulong senderId, byte[] bytes)
        {
            if (!handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return false;
            using (var reader = new FastBufferReader(bytes, Allocator.Temp))
                handler(senderId, reader);
            return true;
        }
    }

    // Writes values and bytes in order (little-endian, as the machine lays them out).
    public sealed class FastBufferWriter : IDisposable
    {
        byte[] buffer;
        readonly int maxCapacity;

        /// <summary>
        /// The allocator is ignored, and the buffer is a managed array. In Unity's Netcode the
        /// writer's memory comes from that allocator and is freed by Dispose.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size];
            maxCapacity = Math.Max(size, maxSize);
        }

        public int Position { get; private set; }
        public int Length { get; private set; }

        // Makes room for more bytes (growing up to maxSize); false when they don't fit.
        public bool TryBeginWrite(int bytes)
        {
            int need = Position + bytes;
            if (need > maxCapacity) return false;
            if (need > buffer.Length) Array.Resize(ref buffer, Math.Min(maxCapacity, Math.Max(need, buffer.Length * 2)));
            return true;
        }

        void Reserve(int bytes)
        {
            if (!TryBeginWrite(bytes)) throw new OverflowException("Writing past the end of the buffer");
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Reserve(size);
            MemoryMarshal.Write(buffer.AsSpan(Position, size), in value);
            Advance(size);
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            Reserve(size);
            Array.Copy(value, offset, buffer, Position, size);
            Advance(size);
        }

        void Advance(int size)
        {
            Position += size;
            Length = Math.Max(Length, Position);
        }

        public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();

        public void Dispose() => buffer = Array.Empty<byte>();
    }

    // Reads values and bytes back in the order they were written.
    public sealed class FastBufferReader : IDisposable
    {
        readonly byte[] buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            this.buffer = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray();
        }

        public int Position { get; private set; }

        public bool TryBeginRead(int bytes) => Position + bytes <= buffer.Length;

        void Check(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Check(size);
            value = MemoryMarshal.Read<T>(buffer.AsSpan(Position, size));
            Position += size;
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Check(size);
            Array.Copy(buffer, Position, value, offset, size);
            Position += size;
        }

        public void Dispose() { }
    }
}
