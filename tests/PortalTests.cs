/*
 * Tests the portal spell in a world with a wall ahead of the spawn point and an interior floor
 * near y -100. Two X presses open a linked pair of windows, found by the names StrangePortal0 and
 * StrangePortal1. Walking into one carries the player, or a monster, out of the other with facing
 * and location flags updated. Cooldown, Lifetime and Light settings decide when presses fizzle,
 * how long windows last and whether they glow.
 */
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace StrangeModel.Tests
{
    public class PortalTests
    {
        static PlayerControllerB Me { get { return World.Player(0); } }
        /// <summary>
        /// Returns null when no object for the slot exists, so tests can assert that a window is
        /// closed.
        /// </summary>
        static PortalFx Portal(int slot) { GameObject g = World.Find("StrangePortal" + slot); return g != null ? g.GetComponent<PortalFx>() : null; }
        /// <summary>
        /// A 0.05 s tap that returns World.Run's output, so callers can look for the fizzle.
        /// </summary>
        static string Press() { return World.Run("key X down", "wait 0.05", "key X up"); }
        /// <summary>
        /// A 2 cm tolerance, used for positions and for facing vectors alike.
        /// </summary>
        static bool Near(Vector3 a, Vector3 b) { return (a - b).magnitude < 0.02f; }

        // A window on the wall ahead, then one on the interior floor.
        static void OpenWallAndInterior()
        {
            World.Run("suit Strange");
            Press();
            World.Run("goto 0 -100 0", "look 180 20");
            Press();
            World.Run("wait 0.5");
        }

        [Fact]
        public void TwoPressesOpenALinkedPairThatCarriesThePlayerBetweenOutsideAndInside()
        {
            World.Start();
            // Slot 0 then holds an item, whose isInFactory flag is checked below to follow the
            // player inside.
            World.Run("item on");
            OpenWallAndInterior();
            Assert.True(Near(Portal(0).transform.position, new Vector3(0f, 1.25f, 11.4f)));
            Assert.Same(Portal(1), Portal(0).Partner);
            Assert.NotNull(Portal(0).GetComponentInChildren<Light>());

            // The wall window sits at z 11.4 facing -Z and the floor window at z -4.4 facing +Z.
            // Entering the wall window puts the player 1.2 in front of the floor one, at -4.4 +
            // 1.2 = -3.2, facing +Z, inside the factory with the interior reverb.
            World.Run("goto 0 0 11", "wait 0.1");
            Assert.True(Near(Me.transform.position, new Vector3(0f, -100f, -3.2f)));
            Assert.True(Near(Me.transform.forward, Vector3.forward));
            Assert.True(Me.isInsideFactory);
            Assert.True(Me.ItemSlots[0].isInFactory);
            Assert.Equal("ReverbPreset0", Me.currentAudioTrigger.name);

            // Walking back into the floor window sets the player down 1.2 in front of the wall
            // window at 11.4 - 1.2 = 10.2, outside, with the other reverb preset.
            World.Run("wait 1.2", "goto 0 -100 -4.4", "wait 0.1");
            Assert.True(Near(Me.transform.position, new Vector3(0f, 0f, 10.2f)));
            Assert.False(Me.isInsideFactory);
            Assert.Equal("ReverbPreset1", Me.currentAudioTrigger.name);

            // A third press closes both windows of the pair.
            Press();
            World.Run("wait 0.5");
            Assert.Null(Portal(0));
            Assert.Null(Portal(1));
        }

        [Theory]
        [InlineData("0 0", 0f, 1.25f, 11.4f, -1f)]
        [InlineData("180 20", 0f, 1.25f, -4.4f, 1f)]
        [InlineData("180 0", 0f, 1.25f, -35f, 1f)]
        [InlineData("180 20 ceiling", 0f, 1f, -4.4f, 1f)]
        public void AWindowStandsOffAWallOrSettlesOverTheFloorBelowTheAim(string look, float x, float y, float z, float facing)
        {
            World.Start();
            if (look.EndsWith("ceiling"))
            {
                GameObject ceiling = new GameObject("Ceiling");
                ceiling.layer = LayerMask.NameToLayer("Room");
                ceiling.transform.position = new Vector3(0f, 2.5f, -4.5f);
                ceiling.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 3f);
            }
            World.Run("suit Strange", "look " + look.Replace(" ceiling", ""));
            Press();
            Assert.True(Near(Portal(0).transform.position, new Vector3(x, y, z)), Portal(0).transform.position.ToString());
            Assert.True(Near(Portal(0).Forward, new Vector3(0f, 0f, facing)));
        }

        [Fact]
        public void PressesCycleAndCooldownsMakeTheKeyFizzle()
        {
            // Light = false removes the window's child Light, while Cooldown 2 and Lifetime 3
            // shape the timing traced below.
            World.Start("[Portal]", "Cooldown = 2", "Lifetime = 3", "Light = false");
            World.Run("suit Strange", "look 0 -60");
            // Looking 60 degrees off level gives no spot to open on, so the press only fizzles.
            Assert.Contains("sound strange_fizzle", Press() + World.Run("status"));
            Assert.Null(Portal(0));

            World.Run("look 0 0");
            // The first press opens slot 0 and the second slot 1. The third closes both, a press
            // right after that is refused, and one about a second after closing opens slot 0
            // again.
            Press();
            Assert.Null(Portal(0).GetComponentInChildren<Light>());
            Press();
            Assert.NotNull(Portal(1));
            Press();
            World.Run("wait 0.5");
            Assert.Null(Portal(0));
            Press();
            Assert.Null(Portal(0));
            World.Run("wait 0.5");
            Press();
            Assert.NotNull(Portal(0));

            // A lone window is not held to Lifetime: it outlasts 3 s and is gone by 20.5 s, and
            // the next press a second later is still refused.
            World.Run("wait 20.5");
            Assert.Null(Portal(0));
            World.Run("wait 1");
            Press();
            Assert.Null(Portal(0));
            World.Run("wait 0.5");
            // A linked pair opened after that lives between 2.8 and 3.5 s, matching Lifetime = 3.
            Press();
            Press();
            World.Run("wait 2.8");
            Assert.NotNull(Portal(1));
            World.Run("wait 0.7");
            Assert.Null(Portal(1));
        }

        [Fact]
        public void ArrivingInTheShipRoomSetsTheShipFlags()
        {
            World.Start();
            World.Run("suit Strange");
            Press();
            // The second window is opened at x -25, which this world treats as the ship room.
            // Arriving there sets both ship flags and clears the factory flag.
            World.Run("goto -25 0 0", "look 180 20");
            Press();
            World.Run("wait 0.5", "goto 0 0 11", "wait 0.1");
            Assert.True(Near(Me.transform.position, new Vector3(-25f, 0f, -3.2f)));
            Assert.True(Me.isInHangarShipRoom && Me.isInElevator);
            Assert.False(Me.isInsideFactory);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AMonsterWalkingIntoAWindowIsWarpedAndWaitsBeforeCrossingAgain(bool enemies)
        {
            // Enemies decides whether windows carry monsters, and the player is sent to (20, 0,
            // -20) so only the monster walks in.
            World.Start("[Portal]", "Enemies = " + enemies);
            OpenWallAndInterior();
            World.Run("goto 20 0 -20");
            EnemyAI monster = Round.Enemy(new Vector3(0f, 0f, 11.2f), 3);
            World.Run("wait 0.1");
            Assert.Equal(enemies, Near(monster.transform.position, new Vector3(0f, -100f, -3.2f)));
            Assert.Equal(!enemies, monster.isOutside);
            if (!enemies) return;
            // Set down on the floor window at once, the monster must not cross back within 2.5 s,
            // yet it has crossed to the outside by 3.1 s.
            monster.transform.position = new Vector3(0f, -100f, -4.4f);
            World.Run("wait 2.5");
            Assert.False(monster.isOutside);
            World.Run("wait 0.6");
            Assert.True(monster.isOutside);
        }
    }
}
