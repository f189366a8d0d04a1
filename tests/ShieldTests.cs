/*
 * Tests the shield spell. Holding C or the middle mouse button raises a StrangeShield in front of
 * the caster, and most of any hit other than a fall is absorbed. A shield raised by a remote
 * player protects whoever stands behind it, and Energy and Recharge limits drop the shield and
 * raise it again.
 */
using UnityEngine;
using Xunit;

namespace StrangeModel.Tests
{
    public class ShieldTests
    {
        static int Health { get { return World.Player(0).health; } }

        [Fact]
        public void HoldingTheKeyRaisesAShieldThatTakesMostOfEachNonFallHit()
        {
            World.Start();
            // At yaw 90, the shield sits 1.15 along +X at a height of 1.35.
            World.Run("suit Strange", "look 90 0", "key C down", "wait 0.2");
            GameObject shield = World.Find("StrangeShield");
            Assert.True((shield.transform.position - new Vector3(1.15f, 1.35f, 0f)).magnitude < 0.01f);
            Assert.Contains("sound strange_shield_loop", World.Run("status"));
            // Default blocking takes 34 of a 40-point hit, so health goes from 100 to 94. A
            // 10-point fall hit passes whole (94 to 84), as does a 10-point hit after release (84
            // to 74).
            World.Run("hurt 40");
            Assert.Equal(94, Health);
            Assert.Contains("Shield took 34 of 40 damage.", World.Log);
            World.Run("hurt 10 fall");
            Assert.Equal(84, Health);
            World.Run("key C up", "wait 0.3", "hurt 10");
            Assert.Null(World.Find("StrangeShield"));
            Assert.Equal(74, Health);
        }

        [Fact]
        public void AHitBlockedWholeNeverReachesTheGame()
        {
            // With Block = 1, the whole hit is absorbed before the game's damage runs, so nothing
            // "took" damage in the log.
            World.Start("[Shield]", "Block = 1");
            World.Run("suit Strange", "mouse middle down", "wait 0.2", "hurt 40");
            Assert.Equal(100, Health);
            Assert.DoesNotContain("Player 0 took", World.Log);
        }

        [Theory]
        [InlineData("0 0 0", 94)]
        [InlineData("3 0 0", 60)]
        [InlineData("0 0 8", 60)]
        [InlineData("0 0 -12", 60)]
        public void AnotherPlayersShieldCoversThoseStandingBehindIt(string at, int health)
        {
            World.Start();
            // "receive 1 020101" raises player 1's shield (kind 2, player 1, payload 01). Only the
            // player at the origin is covered, losing 6 of 40; at x 3, z 8 or z -12 the full 40
            // lands.
            World.Run("net host 1", "player 0 0 4", "receive 1 020101", "goto " + at, "wait 0.1", "hurt 40");
            Assert.NotNull(World.Find("StrangeShield"));
            Assert.Equal(health, Health);
        }

        [Fact]
        public void EnergyRunsOutDropsTheShieldAndItRisesAgainOnlyPastAThreshold()
        {
            // With Energy = 1, the fizzle is heard by about 1.05 s of holding and the shield is
            // gone by 1.3 s. It is still down at 1.5 s and rises again by 1.8 s with C still held.
            World.Start("[Shield]", "Energy = 1", "Recharge = 2");
            World.Run("suit Strange", "key C down", "wait 0.9");
            Assert.NotNull(World.Find("StrangeShield"));
            Assert.Contains("sound strange_fizzle", World.Run("wait 0.15", "status"));
            World.Run("wait 0.25");
            Assert.Null(World.Find("StrangeShield"));
            World.Run("wait 0.2");
            Assert.Null(World.Find("StrangeShield"));
            World.Run("wait 0.3");
            Assert.NotNull(World.Find("StrangeShield"));
        }
    }
}
