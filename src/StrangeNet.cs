/*
 * Turns spell events into small byte messages and exchanges them over a Netcode named-message
 * channel. Send serialises an event, replays it locally through Dispatch, then either posts it to
 * the host or, on the host, relays it to the clients. OnMessage does the same relay-then-dispatch
 * for incoming bytes. Update keeps the static registeredOn in step with the live messaging manager
 * and Online reads it, so nothing goes out until Update has registered the handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;

namespace StrangeModel
{
    // Shares spell events between players. The owner of each effect sends a
    // small named event, and everybody else replays it.
    //
    // Wire format: { byte kind, byte player, payload... }. A host relays each
    // message to every client but the author. Clients talk only to the host.
    internal class StrangeNet : MonoBehaviour
    {
        internal const string Channel = "syrelor.strangemodel.fx";

        /// <summary>
        /// Kind byte values that every peer must agree on, since Dispatch hands the raw byte to
        /// Magic.OnEvent.
        /// </summary>
        internal const byte Daggers    = 1;
        internal const byte Shield     = 2;
        internal const byte PortalPlace = 3;
        internal const byte PortalClose = 4;
        internal const byte Levitate   = 5;
        internal const byte Teleported = 6;
        /// <summary>
        /// Aliases of the same values under other names, so Kind.Portal and PortalPlace are both 3.
        /// </summary>
        internal static class Kind { internal const byte Daggers = StrangeNet.Daggers, Shield = StrangeNet.Shield, Portal = PortalPlace, ClosePortals = PortalClose, Levitate = StrangeNet.Levitate, Teleport = Teleported; }

        /// <summary>
        /// The messaging manager the handler was last registered on, or null when offline; Update
        /// writes it and Online reads it.
        /// </summary>
        private static CustomMessagingManager registeredOn;

        private void Update()
        {
            NetworkManager network = NetworkManager.Singleton;
            CustomMessagingManager wanted =
                network != null && network.IsListening ? network.CustomMessagingManager : null;

            // Runs every frame but acts only when the manager changes, such as when a session
            // starts, ends or is replaced.
            if (wanted == registeredOn) return;
            registeredOn = wanted;

            if (wanted != null)
            {
                wanted.RegisterNamedMessageHandler(Channel, OnMessage);
                Plugin.Log.LogInfo("Spell messages registered (" + (network.IsServer ? "host" : "client") + ").");
            }

            // Runs on every change, including going offline with wanted null, so spell state is
            // cleared both on joining and on leaving.
            Magic.ResetAll();
        }

        internal static bool Online
        {
            get
            {
                NetworkManager network = NetworkManager.Singleton;
                return network != null && network.IsListening && registeredOn != null;
            }
        }

        // ------------------------------------------------------------------
        // Sending. Serialised once; the sender applies the bytes locally
        // and hands them to the host, or relays them when it is the host.

        internal static void Send(byte kind, int player, Action<BinaryWriter> payload)
        {
            byte[] message;
            using (MemoryStream buffer = new MemoryStream())
            {
                BinaryWriter w = new BinaryWriter(buffer);
                w.Write(kind);
                // The player is cut to one byte, so 256 arrives as 0; callers must keep it within
                // 0..255.
                w.Write((byte)player);
                if (payload != null) payload(w);
                w.Flush();
                message = buffer.ToArray();
            }

            // Applied locally before the online check, so the caster sees the effect even offline
            // or when the send fails.
            Dispatch(message);

            if (!Online) return;

            NetworkManager network = NetworkManager.Singleton;
            if (network.IsServer)
                Relay(message, network.LocalClientId);
            else
                Post(message, NetworkManager.ServerClientId);
        }

        private static void Post(byte[] body, ulong client)
        {
            // Eight spare bytes beyond the body give the writer headroom; a failed send is logged
            // and dropped, never retried.
            FastBufferWriter msg = new FastBufferWriter(body.Length + 8, Unity.Collections.Allocator.Temp);
            try
            {
                msg.WriteBytesSafe(body, body.Length);
                // ReliableSequenced keeps events from one peer in order, for example a portal
                // placed before it is closed.
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                    Channel, client, msg, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not send a spell message: " + e.Message);
            }
            finally
            {
                msg.Dispose();
            }
        }

        private static void Relay(byte[] body, ulong except)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Iterates a copy of the id list, so clients connecting or leaving during the sends do
            // not disturb the loop.
            foreach (ulong c in new List<ulong>(network.ConnectedClientsIds))
                if (c != except && c != network.LocalClientId)
                    Post(body, c);
        }

        // ------------------------------------------------------------------
        // Receiving. The host passes everything on to the other clients,
        // never back to the sender.

        private static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                int n = reader.Length - reader.Position;
                // Two bytes is the smallest valid message (kind and player); anything shorter or
                // larger than 4096 bytes is dropped silently.
                if (n < 2 || n > 4096) return;

                byte[] body = new byte[n];
                reader.ReadBytesSafe(ref body, n);

                NetworkManager network = NetworkManager.Singleton;
                // Relaying comes before Dispatch, so other clients still get the event even if
                // applying it here throws.
                if (network != null && network.IsServer && sender != network.LocalClientId)
                    Relay(body, sender);

                Dispatch(body);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bad spell message: " + e.Message);
            }
        }

        private static void Dispatch(byte[] body)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(body)))
            {
                // These reads sit outside the inner try; both callers guarantee at least two
                // bytes, so they do not run short.
                byte kind = r.ReadByte();
                int player = r.ReadByte();
                try
                {
                    // The reader is already past the two header bytes, so Magic.OnEvent reads only
                    // the payload.
                    Magic.OnEvent(kind, player, r);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Spell event " + kind + " failed: " + e);
                }
            }
        }

        // ------------------------------------------------------------------
        // Helpers shared by the event writers and readers.

        internal static void WriteVector(BinaryWriter w, Vector3 v)
        {
            // Writes 12 bytes in x, y, z order, which ReadVector must read back in the same order.
            w.Write(v.x); w.Write(v.y); w.Write(v.z);
        }

        internal static Vector3 ReadVector(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
    }
}
