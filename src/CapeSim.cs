/*
 * Builds up to five rows of cape bones, found by name under the model, plus collision capsules
 * around the legs and trunk taken from a humanoid Animator. Each frame, Update resets every cape
 * bone to the local rotation stored in Start, and the animation then poses the bones.
 * OnBeginRendering then runs Step once. Step moves each point toward its animated bone with
 * momentum, gravity and levitation forces, solves length, row-gap, capsule and fold constraints in
 * three passes, and rotates the bones to match. Start must have built at least one chain before
 * Step runs, and the ready flag enforces this.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace StrangeModel
{
    // Simulates the cape bones as verlet cloth. Every cloth point follows the bone the
    // model's animation puts it at, with its own momentum and gravity added on top, and
    // the solved points are then written back into the bone rotations.
    internal class CapeSim : MonoBehaviour
    {
        /// <summary>
        /// May be null, and then Step never treats the cape as levitating.
        /// </summary>
        public PlayerControllerB player;

        /// <summary>
        /// Parallel arrays indexed by position in the row, where index 0 is the topmost bone found.
        /// length[i] is the rest distance from bone i to bone i-1, and length[0] is 0. pos and prev
        /// hold the current and previous simulated points for verlet integration, and target holds
        /// this frame's animated positions.
        /// </summary>
        private class Chain
        {
            public Transform[] bones;
            public Quaternion[] rest;
            public float[] length;
            public Vector3[] pos;
            public Vector3[] prev;
            public Vector3[] target;
        }

        /// <summary>
        /// A segment between two live bone transforms. Its radius is multiplied by the model's x
        /// scale each time it is used.
        /// </summary>
        private struct Capsule
        {
            public Transform a;
            public Transform b;
            public float radius;
        }

        /// <summary>
        /// Rows that were found, kept in name order, so neighbouring list entries are neighbouring
        /// rows in across.
        /// </summary>
        private readonly List<Chain> chains = new List<Chain>();
        private readonly List<Capsule> capsules = new List<Capsule>();
        // Distances between neighbouring rows at the same level, measured from the
        // model's own bones.
        private float[,] across;
        /// <summary>
        /// Set in Start only when at least one chain exists, and cleared for good if Step throws.
        /// </summary>
        private bool ready;
        /// <summary>
        /// False until the first Step after enabling, which then snaps every point onto its bone.
        /// </summary>
        private bool primed;
        /// <summary>
        /// Phase of the levitation sway, advanced by dt in Step.
        /// </summary>
        private float flutter;
        /// <summary>
        /// Stops a second rendering context in the same frame from stepping the simulation twice.
        /// </summary>
        private int lastFrame = -1;

        private void Start()
        {
            for (int row = 1; row <= 5; row++)
            {
                List<Transform> found = new List<Transform>();
                for (int level = 1; level <= 10; level++)
                {
                    // For example, row 2 and level 3 give "Cape02_3". Missing levels are skipped,
                    // so a chain can join levels that are not consecutive.
                    Transform t = FindDeep(transform, "Cape" + row.ToString("00") + "_" + level);
                    if (t != null)
                    {
                        found.Add(t);
                    }
                }
                if (found.Count < 3)
                {
                    // A row too short to fold up is left to play its clip.
                    continue;
                }
                Chain chain = new Chain();
                chain.bones = found.ToArray();
                chain.rest = new Quaternion[chain.bones.Length];
                chain.length = new float[chain.bones.Length];
                chain.pos = new Vector3[chain.bones.Length];
                chain.prev = new Vector3[chain.bones.Length];
                chain.target = new Vector3[chain.bones.Length];
                for (int i = 0; i < chain.bones.Length; i++)
                {
                    chain.rest[i] = chain.bones[i].localRotation;
                    // Measured in world space at start, so the rest lengths include the scale the
                    // model had then.
                    chain.length[i] = i == 0 ? 0f : Vector3.Distance(chain.bones[i].position, chain.bones[i - 1].position);
                }
                chains.Add(chain);
            }

            Animator animator = GetComponent<Animator>();
            if (animator != null && animator.isHuman)
            {
                // Thighs, shins and the trunk from the hips up to the upper chest,
                // so the cape does not drape through the legs or the body.
                AddCapsule(animator, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, 0.12f);
                AddCapsule(animator, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, 0.12f);
                AddCapsule(animator, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, 0.09f);
                AddCapsule(animator, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, 0.09f);
                AddCapsule(animator, HumanBodyBones.Hips, HumanBodyBones.UpperChest, 0.17f);
            }

            // Measured at rest, so the gap between rows is the one the model was built with.
            if (chains.Count > 1)
            {
                // Indexed by position in the chain, like the arrays in Chain. Slots for the last
                // row, and levels past the shorter of two rows, stay 0, which Step reads as no
                // limit.
                int levels = 10;
                across = new float[chains.Count, levels];
                for (int row = 0; row + 1 < chains.Count; row++)
                {
                    for (int level = 0; level < levels && level < chains[row].bones.Length && level < chains[row + 1].bones.Length; level++)
                    {
                        across[row, level] = Vector3.Distance(chains[row].bones[level].position, chains[row + 1].bones[level].position);
                    }
                }
            }

            ready = chains.Count > 0;
        }

        /// <summary>
        /// Unmapped humanoid bones come back as null from GetBoneTransform, and that pair then gets
        /// no capsule.
        /// </summary>
        private void AddCapsule(Animator animator, HumanBodyBones a, HumanBodyBones b, float radius)
        {
            Transform ta = animator.GetBoneTransform(a);
            Transform tb = animator.GetBoneTransform(b);
            if (ta == null || tb == null)
            {
                return;
            }
            Capsule c = new Capsule();
            c.a = ta;
            c.b = tb;
            c.radius = radius;
            capsules.Add(c);
        }

        /// <summary>
        /// Depth-first search that checks the root before its children and returns the first match
        /// in child order, or null when nothing matches.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = FindDeep(root.GetChild(i), name);
                if (child != null)
                {
                    return child;
                }
            }
            return null;
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginContextRendering += OnBeginRendering;
            // Forces a reseed, so points left over from before the disable are not simulated from
            // stale places.
            primed = false;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginContextRendering -= OnBeginRendering;
        }

        // Runs before the animation, so a bone the clip poses keeps that pose and every other
        // cape bone is at rest when rendering begins.
        private void Update()
        {
            if (!ready)
            {
                return;
            }
            foreach (Chain chain in chains)
            {
                for (int i = 0; i < chain.bones.Length; i++)
                {
                    chain.bones[i].localRotation = chain.rest[i];
                }
            }
        }

        // Runs once per frame before rendering, after the animation has posed the bones.
        private void OnBeginRendering(ScriptableRenderContext context, List<Camera> cameras)
        {
            // The this == null check uses Unity's destroyed-object equality, because the static
            // event can still fire into a destroyed component.
            if (!ready || Time.frameCount == lastFrame || this == null)
            {
                return;
            }
            lastFrame = Time.frameCount;
            try
            {
                // Clamping keeps a hitch stable: a 0.1 s frame is stepped as 1/30 s.
                Step(Mathf.Clamp(Time.deltaTime, 0.001f, 1f / 30f));
            }
            catch (Exception ex)
            {
                // Only Update's reset and the animation pose the cape after this.
                ready = false;
                Plugin.Log.LogWarning("Cape physics stopped: " + ex.Message);
            }
        }

        private void Step(float dt)
        {
            // Only the x axis is used, and it is floored at 0.01, so a zero scale cannot cancel
            // the forces.
            float scale = Mathf.Max(transform.lossyScale.x, 0.01f);

            bool levitating = player != null && Magic.IsLevitating(player);

            flutter += dt * (levitating ? 9f : 4f);
            Vector3 drag = -transform.forward;
            Vector3 gravity = Vector3.down * (levitating ? 2.5f : 9.8f);
            // While levitating, the cape is pushed backward from the model and upward.
            Vector3 lift = levitating ? drag * 7f + Vector3.up * 3.5f : Vector3.zero;

            // The first level of a chain stays on the model, and a point that has
            // never been set starts there rather than at the origin. Reseeded after a
            // large jump of the model, such as a teleport.
            bool reseed = !primed;
            // Only the first row's top point is checked. The threshold is compared squared, so the
            // limit is a 2 * scale distance: at scale 1 a 3 m jump gives 9 > 4 and triggers a
            // reseed.
            if (!reseed && chains[0].pos[0] != Vector3.zero && (chains[0].bones[0].position - chains[0].pos[0]).sqrMagnitude > 4f * scale * scale)
            {
                reseed = true;
            }
            for (int row = 0; row < chains.Count; row++)
            {
                Chain chain = chains[row];
                int levels = chain.bones.Length;
                for (int i = 0; i < levels; i++)
                {
                    Vector3 follow = chain.bones[i].position;
                    chain.target[i] = follow;
                    if (reseed || i == 0)
                    {
                        chain.pos[i] = follow;
                        chain.prev[i] = follow;
                        continue;
                    }
                    // Runs from 0 at the top to 1 at the tip. With 5 levels, level 2 gets 0.5.
                    float amount = (float)i / (levels - 1);
                    // Keeps 90% of last frame's motion as damped verlet velocity.
                    Vector3 momentum = (chain.pos[i] - chain.prev[i]) * 0.9f;
                    chain.prev[i] = chain.pos[i];
                    Vector3 effect = gravity;
                    if (levitating)
                    {
                        float sway = Mathf.Sin(flutter + i * 0.7f + row * 1.3f);
                        effect += lift * amount + transform.right * (sway * 2.5f * amount) + Vector3.up * (sway * 2f * amount);
                    }
                    // Forces are multiplied by dt squared and by model scale, so a smaller model
                    // moves proportionally less.
                    chain.pos[i] += momentum + effect * dt * dt * scale;
                    // The pull toward the animated bone eases from 12 near the top to 3 at the tip
                    // (5 to 0.8 while levitating). At the tip at dt 1/60, 3/60 closes 5% of the
                    // gap each frame.
                    float stiffness = Mathf.Lerp(levitating ? 5f : 12f, levitating ? 0.8f : 3f, amount);
                    chain.pos[i] = Vector3.Lerp(chain.pos[i], follow, Mathf.Clamp01(stiffness * dt));
                }
            }
            primed = true;

            // A reseeded frame leaves the bones as posed, with no solving and no write-back.
            if (reseed)
            {
                return;
            }

            // Each pass runs all the constraints in order. Later constraints can undo earlier
            // ones, and repeating the passes lets them settle.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (Chain chain in chains)
                {
                    for (int i = 1; i < chain.bones.Length; i++)
                    {
                        Vector3 pull = chain.pos[i] - chain.pos[i - 1];
                        float stretch = pull.magnitude;
                        if (stretch < 0.00001f)
                        {
                            continue;
                        }
                        float want = chain.length[i];
                        // Level 0 is pinned to its bone, so only its child moves, to exactly the
                        // rest length. Further down, the error is split evenly between both
                        // points.
                        if (i == 1)
                        {
                            chain.pos[i] = chain.pos[0] + pull * (want / stretch);
                        }
                        else
                        {
                            Vector3 half = pull * (0.5f * (stretch - want) / stretch);
                            chain.pos[i - 1] += half;
                            chain.pos[i] -= half;
                        }
                    }
                }
                // Neighbouring rows are kept between 55% and 140% of their rest gap.
                if (across != null)
                {
                    for (int row = 0; row + 1 < chains.Count; row++)
                    {
                        Chain a = chains[row];
                        Chain b = chains[row + 1];
                        // Level 0 is skipped because it is pinned to the bone.
                        for (int i = 1; i < a.bones.Length && i < b.bones.Length && i < 10; i++)
                        {
                            Vector3 gap = b.pos[i] - a.pos[i];
                            float now = gap.magnitude;
                            float model = across[row, i];
                            if (now < 0.00001f || model <= 0f)
                            {
                                continue;
                            }
                            // For example, a rest gap of 0.1 and a current gap of 0.2 give want =
                            // 0.14, and each point then moves 0.03 toward the other.
                            float want = Mathf.Clamp(now, model * 0.55f, model * 1.4f);
                            if (Mathf.Abs(want - now) < 0.00001f)
                            {
                                continue;
                            }
                            Vector3 half = gap * (0.5f * (now - want) / now);
                            a.pos[i] += half;
                            b.pos[i] -= half;
                        }
                    }
                }
                foreach (Chain chain in chains)
                {
                    // Levels 0 and 1 are never pushed out, so the top of the cape stays where it
                    // is attached.
                    for (int i = 2; i < chain.bones.Length; i++)
                    {
                        foreach (Capsule capsule in capsules)
                        {
                            chain.pos[i] = PushOut(chain.pos[i], capsule.a.position, capsule.b.position, capsule.radius * scale);
                        }
                    }
                }
                // The largest angle a solved segment may turn away from its animated segment.
                float fold = levitating ? 110f : 55f;
                foreach (Chain chain in chains)
                {
                    for (int i = 1; i < chain.bones.Length; i++)
                    {
                        Vector3 target = chain.target[i] - chain.target[i - 1];
                        Vector3 actual = chain.pos[i] - chain.pos[i - 1];
                        if (target.sqrMagnitude < 0.00000001f || actual.sqrMagnitude < 0.00000001f)
                        {
                            continue;
                        }
                        float bend = Vector3.Angle(target, actual);
                        if (bend <= fold)
                        {
                            continue;
                        }
                        // Turns only by the excess. A bend of 80° against a fold of 55° is turned
                        // 25°, back to 55°. The length is then restored exactly.
                        actual = Vector3.RotateTowards(actual, target, (bend - fold) * Mathf.Deg2Rad, 0f);
                        chain.pos[i] = chain.pos[i - 1] + actual.normalized * chain.length[i];
                    }
                }
            }

            // Each bone is turned by whatever swings its child onto the solved child,
            // from the first level down.
            foreach (Chain chain in chains)
            {
                // Rotating a bone moves its children, so bones[i + 1].position already reflects
                // the parent's new rotation. The last bone has no child and keeps its animated
                // rotation.
                for (int i = 0; i + 1 < chain.bones.Length; i++)
                {
                    Vector3 from = chain.bones[i + 1].position - chain.bones[i].position;
                    Vector3 to = chain.pos[i + 1] - chain.bones[i].position;
                    if (from.sqrMagnitude < 0.00000001f || to.sqrMagnitude < 0.00000001f)
                    {
                        continue;
                    }
                    chain.bones[i].rotation = Quaternion.FromToRotation(from, to) * chain.bones[i].rotation;
                }
            }
        }

        /// <summary>
        /// Projects p onto the segment, with t clamped so the capsule ends are rounded. A point
        /// inside the radius is moved straight out to the surface: radius 0.12 at distance 0.06
        /// doubles the offset. A point exactly on the axis stays where it is.
        /// </summary>
        private static Vector3 PushOut(Vector3 p, Vector3 a, Vector3 b, float radius)
        {
            Vector3 seg = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, seg) / Mathf.Max(seg.sqrMagnitude, 0.00000001f));
            Vector3 onAxis = a + seg * t;
            Vector3 away = p - onAxis;
            float dist = away.magnitude;
            if (dist >= radius || dist < 0.000001f)
            {
                return p;
            }
            return onAxis + away * (radius / dist);
        }
    }
}
