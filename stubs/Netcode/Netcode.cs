// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator:
// byte buffers, named messages on an in-process wire the host reads and feeds, and the
// NetworkManager's connection state, started and stopped by the host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    // Copies share one buffer.
    public struct FastBufferWriter : IDisposable
    {
        sealed class Buffer { public byte[] data; public int length, max; }
        readonly Buffer b;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed array; Unity allocates native
        /// memory with the allocator it is given.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            b = new Buffer { data = new byte[size], max = Math.Max(size, maxSize) };
        }
        public int Length { get { return b == null || b.data == null ? 0 : b.length; } }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (b == null || b.data == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (size < 0) size = value.Length - offset;
            if (b.length + size > b.data.Length)
            {
                if (b.length + size > b.max) throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref b.data, Math.Min(b.max, Math.Max(b.length + size, b.data.Length * 2)));
            }
            System.Buffer.BlockCopy(value, offset, b.data, b.length, size);
            b.length += size;
        }
        public byte[] ToArray()
        {
            byte[] copy = new byte[Length];
            if (copy.Length > 0) System.Buffer.BlockCopy(b.data, 0, copy, 0, copy.Length);
            return copy;
        }
        public void Dispose() { if (b != null) { b.data = null; b.length = 0; } }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Buffer { public byte[] data; public int position; }
        readonly Buffer b;

        public FastBufferReader(byte[] buffer, Allocator allocator) { b = new Buffer { data = (byte[])buffer.Clone() }; }

        public int Length { get { return b == null || b.data == null ? 0 : b.data.Length; } }
        public int Position { get { return b == null ? 0 : b.position; } }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (b == null || b.data == null) throw new ObjectDisposedException(nameof(FastBufferReader));
            if (size < 0 || b.position + size > b.data.Length) throw new OverflowException("Reading past the end of the buffer");
            System.Buffer.BlockCopy(b.data, b.position, value, offset, size);
            b.position += size;
        }
        public void Dispose() { if (b != null) { b.data = null; b.position = 0; } }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        // Host side: an event per message sent.
        public event Action<string, ulong, byte[]> Sent;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        /// <summary>
        /// Nothing is delivered here and the delivery mode is ignored: the bytes go only to the
        /// Sent event, where Unity would pass them to the transport.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            if (Sent != null) Sent(messageName, clientId, bytes);
        }

        // Host side: a message arrives from a client; false when no handler takes it.
        public bool Receive(string name, ulong fromClient, byte[] bytes)
        {
            HandleNamedMessageDelegate handler;
            if (!handlers.TryGetValue(name, out handler) || handler == null) return false;
            using (FastBufferReader reader = new FastBufferReader(bytes, Allocator.Temp)) handler(fromClient, reader);
            return true;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        readonly List<ulong> clients = new List<ulong>();

        public static NetworkManager Singleton { get; set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get { return clients; } }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake() { if (Singleton == null) Singleton = this; }
        private void OnDestroy() { if (ReferenceEquals(Singleton, this)) Singleton = null; }

        // Host side: StartHost listens as server and client 0 with clients 0..clientCount; StartClient as client localId.
        public bool StartHost(int clientCount)
        {
            if (!Listen(true, ServerClientId)) return false;
            for (ulong c = 1; c <= (ulong)Math.Max(0, clientCount); c++) clients.Add(c);
            return true;
        }
        public bool StartClient(ulong localId) { return Listen(false, localId); }

        bool Listen(bool server, ulong localId)
        {
            if (IsListening) return false;
            IsListening = true;
            IsServer = server;
            LocalClientId = localId;
            clients.Clear();
            clients.Add(ServerClientId);
            if (localId != ServerClientId) clients.Add(localId);
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }
        public void Shutdown()
        {
            IsListening = IsServer = false;
            LocalClientId = 0;
            clients.Clear();
            CustomMessagingManager = null;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Here IsOwner is settable and true by default; in Unity it is read-only and follows the
        /// NetworkObject's owner.
        /// </summary>
        public bool IsOwner { get; set; } = true;
    }
}
