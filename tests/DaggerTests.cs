/*
 * Tests of the dagger spell, run frame by frame through console commands. Holding the key fires
 * volleys of daggers that wear a monster's HP down, and partial hits are kept in a static
 * per-monster dictionary. A volley's layout depends only on its seed. Ammo runs out and then
 * recharges. Firing needs the suit and no conflicting state, and friendly fire decides whether
 * other players are hurt.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StrangeModel.Tests
{
    public class DaggerTests
    {
        // Every dagger that exists during the given seconds, one frame at a time.
        static int Daggers(float seconds)
        {
            HashSet<int> seen = new HashSet<int>();
            // Runs round(seconds × 60) frames, so 0.1 s is 6 frames; counting distinct instance
            // ids makes a dagger that lives across frames count once, and one destroyed mid-window
            // still counts.
            for (int i = Mathf.RoundToInt(seconds * 60f); i > 0; i--)
            {
                Engine.Frame();
                foreach (DaggerBolt d in Object.FindObjectsOfType<DaggerBolt>()) seen.Add(d.GetInstanceID());
            }
            return seen.Count;
        }

        // A monster detector that turns every hit away.
        class Refusing : EnemyAICollisionDetect
        {
            public int refused;
            public override bool Hit(int force, Vector3 hitDirection, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { refused++; return false; }
        }

        /// <summary>
        /// Reads the private static owed map; the indexer throws if the monster has no entry yet.
        /// </summary>
        static float Owed(EnemyAI monster) { return World.Static<Dictionary<EnemyAI, float>>(typeof(DaggerBolt), "owed")[monster]; }

        [Fact]
        public void HoldingTheKeyFiresVolleysThatWearAMonsterDown()
        {
            World.Start();
            World.Run("suit Strange", "enemy 0 0 4 3", "key F down");
            // Windows of 0.1 s, 0.4 s and 0.8 s should see 3, 3 and 6 daggers, taking the 3-HP
            // monster at z 4 down by one HP per window to 0, after which a spark effect is listed.
            Assert.Equal(3, Daggers(0.1f));
            Assert.Contains("Monster0 took 1 hit, HP 2.", World.Log);
            Assert.Equal(3, Daggers(0.4f));
            Assert.Contains("Monster0 took 1 hit, HP 1.", World.Log);
            Assert.Equal(6, Daggers(0.8f));
            Assert.Contains("Monster0 took 1 hit, HP 0.", World.Log);
            Assert.Contains("StrangeSparks at (", World.Run("status"));
        }

        [Fact]
        public void FractionsCarryOverAndARefusedHitCostsNothing()
        {
            World.Start("[Daggers]", "PerCast = 2");
            World.Run("suit Strange");
            EnemyAI monster = Round.Enemy(new Vector3(0f, 0f, 4f), 5);
            World.Run("key F down", "wait 0.3");
            // The fraction of a hit not yet dealt: 0.7 after 0.3 s; after another 0.4 s the 5-HP
            // monster is at 4 and 0.4 is still owed.
            Assert.Equal(0.7f, Owed(monster), 3);
            World.Run("wait 0.4");
            Assert.Equal(4, monster.enemyHP);
            Assert.Equal(0.4f, Owed(monster), 3);

            // The monster's first child carries its detector; the replacement needs mainScript so
            // hits can be traced back to the monster.
            GameObject body = monster.transform.GetChild(0).gameObject;
            Object.DestroyImmediate(body.GetComponent<EnemyAICollisionDetect>());
            Refusing wall = body.AddComponent<Refusing>();
            wall.mainScript = monster;
            World.Run("wait 0.4");
            Assert.Equal(4, monster.enemyHP);
            Assert.True(wall.refused > 0);
            // With every hit refused, HP stays at 4 while owed keeps growing to 0.75, so a refused
            // hit takes nothing off the balance.
            Assert.Equal(0.75f, Owed(monster), 3);
        }

        [Fact]
        public void AVolleyIsLaidOutFromItsSeed()
        {
            World.Start();
            // Clears all daggers, fires 3 from (0,1,0) aimed forward with the given seed, and
            // flattens each dagger into position then forward; even indices are positions, odd
            // ones directions, in search order.
            Vector3[] Volley(int seed)
            {
                foreach (DaggerBolt d in Object.FindObjectsOfType<DaggerBolt>()) Object.DestroyImmediate(d.gameObject);
                DaggerBolt.Volley(null, new Vector3(0f, 1f, 0f), Vector3.forward, 3, seed, false);
                return Object.FindObjectsOfType<DaggerBolt>().SelectMany(d => new[] { d.transform.position, d.transform.forward }).ToArray();
            }
            Vector3[] a = Volley(7), b = Volley(7), c = Volley(8);
            Assert.Equal(a, b);
            Assert.NotEqual(a, c);
            Assert.True(a[0].x < a[2].x && a[2].x < a[4].x, "fanned out across the aim");
            Assert.True(a[1].x < 0f && a[5].x > 0f, "outer daggers turn outwards");
        }

        [Fact]
        public void AfterTheLastVolleyTheSpellRecharges()
        {
            // Two volleys of 3 give 6 daggers within 0.5 s, none in the following 0.6 s, then 6
            // again within 0.2 s once the 1 s recharge is over.
            World.Start("[Daggers]", "Ammo = 2", "Interval = 0.1", "Recharge = 1");
            World.Run("suit Strange", "key F down");
            Assert.Equal(6, Daggers(0.5f));
            Assert.Equal(0, Daggers(0.6f));
            Assert.Equal(6, Daggers(0.2f));
        }

        [Theory]
        [InlineData("", "", 3)]
        [InlineData("no suit", "", 0)]
        [InlineData("", "Enabled = false", 0)]
        [InlineData("item", "", 3)]
        [InlineData("item mouse", "", 0)]
        [InlineData("mouse", "", 3)]
        [InlineData("typing", "", 0)]
        [InlineData("menu", "", 0)]
        public void DaggersNeedTheSuitFreeHandsForTheMouseAndNoOtherBusiness(string state, string magic, int daggers)
        {
            World.Start("[Magic]", magic);
            if (state != "no suit") World.Run("suit Strange");
            // Holding an item still allows the key, but the mouse-button cases expect no daggers
            // while an item is held.
            if (state.Contains("item")) World.Run("item on");
            // Both flags are assigned in every case, so only the matching state sets them true.
            World.Player(0).isTypingChat = state == "typing";
            World.Player(0).quickMenuManager.isMenuOpen = state == "menu";
            World.Run(state.Contains("mouse") ? "mouse left down" : "key F down");
            Assert.Equal(daggers, Daggers(0.1f));
        }

        [Fact]
        public void AnUnknownKeyNameIsWarnedAboutOnce()
        {
            World.Start("[Keys]", "Daggers = Nope");
            World.Run("suit Strange", "key F down");
            // An unparseable key name should fire nothing over 30 frames and warn a single time.
            Assert.Equal(0, Daggers(0.5f));
            Assert.Equal(1, World.Count(World.Log, "[Warning: Doctor Strange] Unknown key name 'Nope' in the config."));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DaggersPassPlayersUnlessFriendlyFireIsOn(bool friendlyFire)
        {
            World.Start("[Daggers]", "FriendlyFire = " + friendlyFire);
            // A second player stands at z 4 in the line of fire; their health drops below 100 only
            // when friendly fire is on.
            World.Run("suit Strange", "player 0 0 4", "key F down");
            Daggers(0.1f);
            Assert.Equal(friendlyFire, World.Player(1).health < 100);
        }
    }
}
