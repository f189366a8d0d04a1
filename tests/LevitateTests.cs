/*
 * Exercises the levitation spell through World's scripted input. Each test starts a world,
 * sometimes with config lines, then drives keys and waits with World.Run. It then checks player
 * 0's height, the StrangeLevitate object, the local emote controller and the static
 * allowMovingWhileEmoting flag. That flag and the emote controller are static and outlive a single
 * test, so every test calls World.Start before touching them.
 */
using TooManyEmotes;
using TooManyEmotes.Patches;
using UnityEngine;
using Xunit;

namespace StrangeModel.Tests
{
    public class LevitateTests
    {
        /// <summary>
        /// Read from player 0's transform on every access, so it reflects the last frame simulated
        /// by the preceding Run.
        /// </summary>
        static float Height { get { return World.Player(0).transform.position.y; } }
        static EmoteControllerPlayer Emote { get { return EmoteControllerPlayer.emoteControllerLocal; } }

        [Fact]
        public void TheCloakLiftsHoversRisesSinksAndLandsWithTheEmote()
        {
            World.Start();
            // A 0.1 s tap of V starts the flight, and the two-second wait lets the lift settle
            // into the 1.1 to 1.3 hover band checked next.
            World.Run("suit Strange", "key V down", "wait 0.1", "key V up", "wait 2");
            Assert.InRange(Height, 1.1f, 1.3f);
            Assert.NotNull(World.Find("StrangeLevitate"));
            Assert.Equal("dream_stance", Emote.performingEmote.emoteId);
            Assert.True(ThirdPersonEmoteController.allowMovingWhileEmoting);
            // Holding Space for half a second raises the hover by roughly two units, from about
            // 1.2 to between 3.2 and 3.6.
            World.Run("key Space down", "wait 0.5", "key Space up");
            Assert.InRange(Height, 3.2f, 3.6f);
            // A short LeftCtrl press sinks the player by under a unit, and the second of waiting
            // lets the new height settle.
            World.Run("key LeftCtrl down", "wait 0.2", "key LeftCtrl up", "wait 1");
            Assert.InRange(Height, 2.3f, 2.8f);
            // While flying, fallValueUncapped is held at exactly -6 and takingFallDamage stays
            // false, so the later landing leaves health at 100.
            Assert.Equal(-6f, World.Player(0).fallValueUncapped);
            Assert.False(World.Player(0).takingFallDamage);

            // A second tap lands the player within two seconds, and every side effect of the
            // flight must be undone, including the emote and the moving flag.
            World.Run("key V down", "wait 0.1", "key V up", "wait 2");
            Assert.Equal(0f, Height, 3);
            Assert.Null(World.Find("StrangeLevitate"));
            Assert.False(Emote.isPerformingEmote);
            Assert.False(ThirdPersonEmoteController.allowMovingWhileEmoting);
            Assert.Equal(100, World.Player(0).health);
        }

        [Fact]
        public void FlightEndsWhenTimeRunsOutAndNeedsMoreThanASecondToStartAgain()
        {
            // Time = 2 makes the flight run out during the first two-second wait, and Recharge = 2
            // governs the restart.
            World.Start("[Levitation]", "Time = 2", "Recharge = 2");
            World.Run("suit Strange", "key V down", "wait 0.1", "key V up", "wait 2");
            Assert.Null(World.Find("StrangeLevitate"));
            // The refused press half a second after the flight ends must put the fizzle sound in
            // the returned status text and open no flight.
            string fizzle = World.Run("wait 0.5", "key V down", "wait 0.1", "key V up", "status");
            Assert.Contains("sound strange_fizzle", fizzle);
            Assert.Null(World.Find("StrangeLevitate"));
            // About 0.7 s later than the refused press, the same tap succeeds.
            World.Run("wait 0.6", "key V down", "wait 0.1", "key V up");
            Assert.NotNull(World.Find("StrangeLevitate"));
        }

        [Fact]
        public void AStoppedEmoteIsRestartedOnlyWhileThePlayerStandsStill()
        {
            World.Start();
            // W is already held when the emote is stopped, so the emote must stay off for the
            // whole second of walking and return only after W is released.
            World.Run("suit Strange", "key V down", "wait 0.1", "key V up", "wait 1", "key W down");
            Emote.StopPerformingEmote();
            World.Run("wait 1");
            Assert.False(Emote.isPerformingEmote);
            World.Run("key W up", "wait 1");
            Assert.True(Emote.isPerformingEmote);
        }

        [Theory]
        [InlineData(true, false, true)]
        [InlineData(true, true, true)]
        [InlineData(false, false, false)]
        public void MovingWhileEmotingIsSwitchedOnForTheFlightAndThePlayersOwnValueComesBack(bool keep, bool own, bool flying)
        {
            // With KeepEmoteWhileMoving on, the flag is forced on during flight whatever the
            // player had set; with it off, the flag stays false. On landing, the player's own
            // value comes back in every case.
            World.Start("[Levitation]", "KeepEmoteWhileMoving = " + keep);
            ThirdPersonEmoteController.allowMovingWhileEmoting = own;
            World.Run("suit Strange", "key V down", "wait 0.1", "key V up", "wait 0.5");
            Assert.Equal(flying, ThirdPersonEmoteController.allowMovingWhileEmoting);
            World.Run("key V down", "wait 0.1", "key V up");
            Assert.Equal(own, ThirdPersonEmoteController.allowMovingWhileEmoting);
        }

        [Fact]
        public void AnUnknownEmoteIsLoggedOnceAndTheFlightGoesOn()
        {
            // An emote id that TooManyEmotes does not know is logged once over the whole
            // two-second flight rather than per frame, and the hover still reaches its usual
            // height.
            World.Start("[Levitation]", "Emote = nope");
            World.Run("suit Strange", "key V down", "wait 0.1", "key V up", "wait 2");
            Assert.Equal(1, World.Count(World.Log, "TooManyEmotes has no emote 'nope'."));
            Assert.InRange(Height, 1.1f, 1.3f);
        }
    }
}
