/*
 * Tests wearing the Strange suit through ModelReplacement. The model's scale and hip offset follow
 * the Model config, and taking the suit off destroys the model. The cape bones, named
 * Cape0<row>_<link>, are driven by a CapeSim that trails motion, flutters in flight and follows an
 * animated pose. It also keeps rows apart and limits how far links fold. Bone finds bones by name,
 * and Tip measures them from the model root.
 */
using System;
using System.Linq;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace StrangeModel.Tests
{
    public class SuitTests
    {
        static StrangeReplacement Worn { get { return World.Player(0).GetComponent<StrangeReplacement>(); } }
        static GameObject Model { get { return Worn.replacementModel; } }

        /// <summary>
        /// Depth-first search by exact name, returning the first match or null.
        /// </summary>
        static Transform Bone(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++) { Transform t = Bone(root.GetChild(i), name); if (t != null) return t; }
            return null;
        }

        /// <summary>
        /// Gives the offset of a row's fourth bone from the model root, so moving the whole player
        /// leaves it unchanged once the cape settles.
        /// </summary>
        static Vector3 Tip(int row) { return Bone(Model.transform, "Cape0" + row + "_4").position - Model.transform.position; }

        [Fact]
        public void WearingTheSuitGivesAFittedModelAndTakingItOffRemovesIt()
        {
            // HipsOffset 0.1 is added to the fitted hip offset checked below.
            World.Start("[Model]", "HipsOffset = 0.1");
            string said = World.Run("suit Strange");
            Assert.NotNull(Worn);
            Assert.True(Model.activeSelf);
            // The default fit yields 0.98777, the same as the Arms case with multiplier 1. The
            // worn model and the template both carry GetScale's value.
            Assert.Equal(StrangeAssets.GetScale(World.Player(0)), Model.transform.localScale.x, 5);
            Assert.Equal(0.98777f, Model.transform.localScale.x, 4);
            Assert.Equal(0.98777f, StrangeAssets.GetTemplate(World.Player(0)).transform.localScale.x, 4);
            // The player's hips sit at 1.1868 x 0.8; the model's, at 1.0 x scale, plus HipsOffset.
            Assert.Equal(0.1f + 0.98777f - 0.94944f, Model.GetComponent<AvatarBodyUpdater.OffsetBuilder>().rootPositionOffset.y, 4);
            Assert.Contains("Tip: Doctor Strange: Daggers: LMB (empty hands) / F   Shield: hold C", said);

            // Kept so the test can check it was destroyed; Unity's overloaded == reports a
            // destroyed object as null.
            GameObject worn = Model;
            World.Run("suit Default", "wait 0.1");
            Assert.Null(Worn);
            Assert.True(worn == null);
            // The wearing tip is printed only the first time the suit is put on.
            Assert.DoesNotContain("Tip:", World.Run("suit Strange"));
            World.Run("suit Wizard");
            // Under the default SuitNames, Wizard gets no body replacement.
            Assert.Null(World.Player(0).GetComponent<BodyReplacementBase>());
        }

        [Theory]
        [InlineData("Arms", "1", 0.98777f)]
        [InlineData("Legs", "1", 0.91954f)]
        [InlineData("Legs", "9", 4.5977f)]
        [InlineData("Arms", "0.01", 0.197554f)]
        public void ScaleFollowsTheFitAndTheClampedMultiplier(string fit, string multiplier, float scale)
        {
            World.Start("[Model]", "FitTo = " + fit, "ScaleMultiplier = " + multiplier);
            World.Run("suit Strange");
            Assert.Equal(scale, Model.transform.localScale.x, 4);
        }

        [Theory]
        [InlineData(1.005f, false, 1.005f)]
        [InlineData(1.02f, false, 1f)]
        [InlineData(0f, true, 1f)]
        public void EnforcedScaleWinsOutsideTheTolerance(float apiTimesWanted, bool deadBodyFixed, float modelTimesWanted)
        {
            World.Start();
            ModelReplacementAPI.ModelScale = apiTimesWanted * 0.98777f;
            World.Run("suit Strange");
            Assert.Equal(modelTimesWanted * 0.98777f, Model.transform.localScale.x, 4);
            World.Run("die", "wait 0.1");
            float dead = Worn.replacementDeadBody.transform.localScale.x;
            Assert.Equal(deadBodyFixed, Math.Abs(dead - 0.98777f) < 0.0001f);
        }

        [Fact]
        public void CapeSwingsBehindAMovingPlayerAndFluttersWhileLevitating()
        {
            World.Start();
            World.Run("suit Strange", "wait 0.5");
            Vector3 rest = Tip(1);
            World.Run("key W down", "wait 0.5");
            Assert.True(Tip(1).z < rest.z - 0.05f, "the tip trails behind");
            World.Run("key W up", "wait 3");
            Assert.Equal(rest.z, Tip(1).z, 2);
            // A 40-unit teleport carries the tip along within a millimetre in 0.02 s, so a jump is
            // not treated as a swing.
            World.Run("goto 0 0 -40", "wait 0.02");
            Assert.True((Tip(1) - rest).magnitude < 0.001f);

            // Travel sums the path of row 2's tip over 60 steps of about 1/60 s, and in flight it
            // must be more than three times the standing figure.
            float still = Travel(), flying;
            World.Run("key V down", "wait 0.1", "key V up", "wait 0.5");
            flying = Travel();
            Assert.True(flying > 3f * still, "flutters: " + flying + " against " + still);
        }

        static float Travel()
        {
            float moved = 0f;
            Vector3 last = Tip(2);
            for (int i = 0; i < 60; i++) { World.Run("wait 0.0167"); moved += (Tip(2) - last).magnitude; last = Tip(2); }
            return moved;
        }

        // Stands in for an animation clip that turns a cape bone every frame after Update.
        class Clip : MonoBehaviour
        {
            public Transform bone;
            public Quaternion pose;
            void LateUpdate() { bone.localRotation = pose; }
        }

        [Fact]
        public void CapeFollowsTheAnimatedPose()
        {
            World.Start();
            World.Run("suit Strange", "wait 0.5");
            Vector3 rest = Tip(1);
            Clip clip = Model.AddComponent<Clip>();
            clip.bone = Bone(Model.transform, "Cape01_1");
            // A 60-degree turn about the local Z of the first row-1 link, written every
            // LateUpdate, must move the tip more than 0.3 within a second.
            clip.pose = clip.bone.localRotation * Quaternion.Euler(0f, 0f, 60f);
            World.Run("wait 1");
            Assert.True((Tip(1) - rest).magnitude > 0.3f, "the tip swings with the clip: " + Tip(1) + " against " + rest);
        }

        [Fact]
        public void WithoutCapePhysicsTheCapeHangsStill()
        {
            World.Start("[Model]", "CapePhysics = false");
            World.Run("suit Strange", "wait 0.1");
            Assert.Null(Model.GetComponent<CapeSim>());
            Vector3 rest = Tip(1);
            World.Run("key W down", "wait 0.5");
            Assert.True((Tip(1) - rest).magnitude < 0.001f);
        }

        [Fact]
        public void CapeRowsKeepAtLeastPartOfTheirRestGap()
        {
            World.Start();
            // Row 2 hangs from a holder that the test can move on its own; row 1 stays put.
            GameObject root = new GameObject("Rig");
            Transform holder = new GameObject("Holder").transform;
            holder.SetParent(root.transform, false);
            // Two rows of four links, each link a child of the one before and 0.3 lower, with the
            // rows 0.2 apart in X. Row 1 is rooted on the rig and row 2 on the holder.
            Transform[,] cape = new Transform[2, 4];
            for (int r = 0; r < 2; r++)
                for (int l = 0; l < 4; l++)
                {
                    cape[r, l] = new GameObject("Cape0" + (r + 1) + "_" + (l + 1)).transform;
                    cape[r, l].SetParent(l > 0 ? cape[r, l - 1] : r == 0 ? root.transform : holder, false);
                    cape[r, l].position = new Vector3(r * 0.2f, 1.5f - l * 0.3f, 0f);
                }
            // CapeSim is added only after the bones exist.
            root.AddComponent<CapeSim>();
            World.Run("wait 0.1");
            // Swung 40 degrees, row 2 would cross row 1; the gap holds at 55% of the rest gap.
            holder.position = new Vector3(0.2f, 1.5f, 0f);
            // A zero local position keeps row 2's first link on the holder's pivot while the
            // holder turns.
            cape[1, 0].localPosition = Vector3.zero;
            holder.rotation = Quaternion.Euler(0f, 0f, -40f);
            World.Run("wait 1");
            float narrowest = 1f;
            // Each gap is taken as a fraction of the 0.2 rest gap over links 1 to 3, and the
            // smallest must stay near the 55% floor.
            for (int l = 1; l < 4; l++) narrowest = Math.Min(narrowest, Vector3.Distance(cape[0, l].position, cape[1, l].position) / 0.2f);
            Assert.InRange(narrowest, 0.53f, 0.6f);
        }

        [Fact]
        public void CapeSegmentsFoldNoFurtherThanTheLimit()
        {
            World.Start();
            World.Run("suit Strange", "wait 0.5");
            Transform[] row = Enumerable.Range(1, 4).Select(l => Bone(Model.transform, "Cape01_" + l)).ToArray();
            float fold = 0f;
            for (int i = 0; i < 30; i++)
            {
                // Jumping x between 0 and 1.5 every frame for 30 frames shakes the cape. The
                // largest angle any link makes with straight down must reach the 55-degree limit
                // but not pass it.
                World.Run("goto " + (i % 2 * 1.5f) + " 0 0", "wait 0.0167");
                for (int l = 1; l < 4; l++) fold = Math.Max(fold, Vector3.Angle(Vector3.down, row[l].position - row[l - 1].position));
            }
            Assert.InRange(fold, 54f, 55.01f);
        }
    }
}
