/*
 * Drives the mod's networking through World's net, receive and "sent to" output. A message is a
 * hex string of a kind byte, a player index byte and a payload, built here with the same
 * StrangeNet vector writers the mod uses. The tests cover the host sending to every client and
 * relaying, the client talking only to the server, and the wire layout of local casts. They also
 * cover length limits, broken payloads and the clearing of spells when the network mode changes.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StrangeModel.Tests
{
    public class NetTests
    {
        // A message as the wire carries it: kind, player, then the payload.
        static string Message(byte kind, byte player, Action<BinaryWriter> payload)
        {
            // The stream is never seeked, so ToArray returns exactly the bytes written in order. A
            // null payload yields just the two header bytes.
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write(kind);
            w.Write(player);
            payload?.Invoke(w);
            return Convert.ToHexString(m.ToArray());
        }

        [Fact]
        public void TheHostSendsItsSpellsToEveryClientAndRelaysAClientsToTheOthers()
        {
            World.Start();
            // As host with two clients, holding C raises the shield and sends 020001 to both: kind
            // 2, player 0, payload byte 01.
            string sent = World.Run("net host 2", "suit Strange", "key C down", "wait 0.1");
            Assert.Contains("sent to 1: 020001", sent);
            Assert.Contains("sent to 2: 020001", sent);
            Assert.NotNull(World.Find("StrangeShield"));

            World.Run("player 0 0 5");
            // Client 1's message 050101 (kind 5, player 1, true) is relayed to client 2, never
            // echoed to its sender, and starts levitation for player 1 on the host.
            sent = World.Run("receive 1 " + Message(5, 1, w => w.Write(true)), "wait 0.1");
            Assert.Contains("sent to 2: 050101", sent);
            Assert.DoesNotContain("sent to 1", sent);
            Assert.True(Magic.IsLevitating(World.Player(1)));

            // Kind 6 carries a position followed by a yaw in degrees, and a yaw of 90 turns player
            // 1 to face world right.
            World.Run("receive 1 " + Message(6, 1, w => { StrangeNet.WriteVector(w, new Vector3(7f, 0f, 2f)); w.Write(90f); }));
            Assert.Equal(new Vector3(7f, 0f, 2f), World.Player(1).transform.position);
            Assert.True((World.Player(1).transform.forward - Vector3.right).magnitude < 0.001f);

            // Kind 3 carries a slot byte, a position and a facing, and opens portal slot 0 at that
            // position.
            World.Run("receive 1 " + Message(3, 1, w => { w.Write((byte)0); StrangeNet.WriteVector(w, new Vector3(3f, 1.25f, 3f)); StrangeNet.WriteVector(w, new Vector3(1f, 0f, 0f)); }));
            Assert.Equal(new Vector3(3f, 1.25f, 3f), World.Find("StrangePortal0").transform.position);
            // A kind 1 payload is two vectors, a byte and an int. Here the byte 2 yields two
            // DaggerBolt objects.
            World.Run("receive 1 " + Message(1, 1, w => { StrangeNet.WriteVector(w, new Vector3(0f, 1f, 5f)); StrangeNet.WriteVector(w, new Vector3(0f, 0f, 1f)); w.Write((byte)2); w.Write(5); }));
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<DaggerBolt>().Length);
        }

        [Fact]
        public void AClientSendsToTheServerAloneAndOfflineNothingIsSent()
        {
            World.Start();
            // As a client, a V tap goes to server 0 only, so there is exactly one "sent to" line,
            // carrying kind 5, player 0, true.
            string sent = World.Run("net client", "suit Strange", "key V down", "wait 0.1");
            Assert.Contains("sent to 0: 050001", sent);
            Assert.Equal(1, World.Count(sent, "sent to"));

            // Restarting without a net command leaves the game offline: the shield still appears
            // locally but nothing is sent.
            World.Start();
            sent = World.Run("suit Strange", "key C down", "wait 0.1");
            Assert.NotNull(World.Find("StrangeShield"));
            Assert.DoesNotContain("sent to", sent);
        }

        [Fact]
        public void TheLocalPlayersOwnCastsGoOutInTheWireFormat()
        {
            World.Start();
            // F casts daggers and X opens a portal, and both messages to client 1 are picked out
            // and parsed.
            string sent = World.Run("net host 1", "suit Strange", "key F down", "wait 0.05", "key F up", "key X down", "wait 0.05", "key X up");
            // 31 bytes is the two header bytes, two 12-byte vectors, the count byte and the
            // four-byte int that kind 1 payloads carry.
            BinaryReader daggers = Sent(sent, "01", 31);
            // The first vector must match exactly, the second is only read past, and the count
            // byte must be 3.
            Assert.Equal(new Vector3(0.28f, 1.38f, 0.55f), StrangeNet.ReadVector(daggers));
            StrangeNet.ReadVector(daggers);
            Assert.Equal(3, daggers.ReadByte());
            // 27 bytes is the two header bytes, one slot byte and two 12-byte vectors. The window
            // lands on the wall ahead, facing -Z back toward the caster.
            BinaryReader portal = Sent(sent, "03", 27);
            Assert.Equal(0, portal.ReadByte());
            Assert.Equal(new Vector3(0f, 1.25f, 11.4f), StrangeNet.ReadVector(portal));
            Assert.Equal(new Vector3(0f, 0f, -1f), StrangeNet.ReadVector(portal));
        }

        // The message of this kind sent to client 1, checked for its length and the local player's index.
        static BinaryReader Sent(string output, string kind, int length)
        {
            // Takes the first line addressed to client 1 whose hex starts with the kind and player
            // byte 00. Substring(11) drops the 11 characters of "sent to 1: " before decoding.
            byte[] bytes = Convert.FromHexString(output.Split('\n').First(l => l.StartsWith("sent to 1: " + kind + "00")).Substring(11).Trim());
            Assert.Equal(length, bytes.Length);
            // The reader starts past the two header bytes, so callers read the payload directly.
            return new BinaryReader(new MemoryStream(bytes, 2, length - 2));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        [InlineData(4097, false)]
        public void MessagesOutsideTwoTo4096BytesAreDropped(int length, bool relayed)
        {
            World.Start();
            World.Run("net host 2");
            // "07" plus length*2-2 zero digits makes a message of exactly length bytes. Only the
            // 2-byte case lies within 2 to 4096 and is relayed; the 1-byte and 4097-byte ones are
            // dropped.
            string sent = World.Run("receive 1 07" + new string('0', length * 2 - 2));
            Assert.Equal(relayed, sent.Contains("sent to 2"));
        }

        [Fact]
        public void ABrokenMessageIsLoggedAsAWarning()
        {
            World.Start();
            // 0101 is kind 1 from player 1 with no payload, too short for the dagger fields. The
            // failure is logged as a warning that names the event kind.
            World.Run("net host 1", "receive 1 0101");
            Assert.Contains("[Warning: Doctor Strange] Spell event 1 failed", World.Log);
        }

        [Fact]
        public void GoingOnlineOrOfflineClearsEverySpellInProgress()
        {
            World.Start();
            // Going host mid-flight ends the local flight, and going offline then clears the
            // portal that a client opened.
            World.Run("suit Strange", "key V down", "wait 0.1", "key V up", "net host 1");
            Assert.Null(World.Find("StrangeLevitate"));
            Assert.False(Magic.LocalLevitating);
            World.Run("receive 1 " + Message(3, 1, w => { w.Write((byte)0); StrangeNet.WriteVector(w, new Vector3(3f, 1.25f, 3f)); StrangeNet.WriteVector(w, new Vector3(1f, 0f, 0f)); }), "net off");
            Assert.Null(World.Find("StrangePortal0"));
        }
    }
}
