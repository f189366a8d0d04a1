/*
 * MonoBehaviours for the spells' visible parts and dagger hits. DaggerBolt.Volley spawns a spread
 * of daggers from a seed; each dagger then sweeps a sphere along its path every frame and ends in
 * Burst at the first collider that stops it or once it has flown its range. ShieldFx and
 * LevitateFx are created for an owner, reposition themselves to it every LateUpdate and destroy
 * themselves once the owner is gone; ShieldFx also fades and destroys itself after Close. All
 * daggers share the static materials and the per-monster damage remainder.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace StrangeModel
{
    //one flying dagger; Volley spawns a spread of them
    internal class DaggerBolt : MonoBehaviour
    {
        /// <summary>
        /// set once in Spawn; the direction never changes, so daggers fly straight
        /// </summary>
        Vector3 velocity;
        float travelled;
        float range;
        bool damage;
        PlayerControllerB caster;
        int mask;
        readonly HashSet<EnemyAI> tried = new HashSet<EnemyAI>();
        //a dagger deals part of a hit now, so what is still owed per monster is kept until it adds up
        static readonly Dictionary<EnemyAI, float> owed = new Dictionary<EnemyAI, float>();
        /// <summary>
        /// created on the first Spawn and shared by every later dagger
        /// </summary>
        static Material material, trailMaterial;

        /// <summary>
        /// the spread depends only on seed and count, so calls with the same arguments spawn
        /// identical daggers; damage decides whether monsters and hittables are actually hit
        /// </summary>
        internal static void Volley(PlayerControllerB caster, Vector3 origin, Vector3 dir, int count, int seed, bool damage)
        {
            System.Random random = new System.Random(seed);
            // horizontal side axis; when dir is close to straight up or down the cross product is
            // near zero and world right is used instead
            Vector3 across = Vector3.Cross(Vector3.up, dir).normalized;
            if (across.sqrMagnitude < 0.01f) across = Vector3.right;
            Vector3 up = Vector3.Cross(dir, across);
            // each dagger draws from random in a fixed order, so changing the number or order of
            // draws changes every volley made from a given seed
            for (int i = 0; i < count; i++)
            {
                // spreads daggers evenly from -1 to 1, e.g. count 3 gives -1, 0, 1; a single
                // dagger gets 0
                float spread = count == 1 ? 0f : (i / (float)(count - 1) - 0.5f) * 2f;
                // yaw in degrees: 3.5 per spread unit plus up to ±0.6 jitter, e.g. the first of
                // three lies near -3.5; pitch jitter is up to ±0.8
                float sideways = spread * 3.5f + (float)(random.NextDouble() - 0.5) * 1.2f;
                float upwards = (float)(random.NextDouble() - 0.5) * 1.6f;
                Vector3 shot = Quaternion.AngleAxis(sideways, up) * Quaternion.AngleAxis(upwards, across) * dir;
                // start points spread ±0.18 sideways and up to 0.08 upward so the daggers do not
                // overlap
                Vector3 from = origin + across * (spread * 0.18f) + up * ((float)random.NextDouble() * 0.08f);
                Spawn(caster, from, shot, damage);
            }
            Fx.Play("cast", origin, 0.75f, 0.95f + (float)random.NextDouble() * 0.1f, 30f);
        }

        static void Spawn(PlayerControllerB caster, Vector3 origin, Vector3 dir, bool damage)
        {
            if (material == null) { material = Fx.Glow(Fx.DaggerTex, Fx.Gold, 6f); trailMaterial = Fx.Glow(Fx.Puff, Fx.Ember, 2.5f); }
            GameObject dagger = Fx.MeshObject("StrangeDagger", Fx.DaggerMesh, material, null);
            dagger.transform.position = origin;
            dagger.transform.rotation = Quaternion.LookRotation(dir);
            TrailRenderer trail = dagger.AddComponent<TrailRenderer>();
            trail.sharedMaterial = trailMaterial;
            trail.time = 0.12f;
            trail.startWidth = 0.09f;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.05f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            DaggerBolt bolt = dagger.AddComponent<DaggerBolt>();
            bolt.velocity = dir * Plugin.DaggerSpeed.Value;
            bolt.range = Plugin.DaggerRange.Value;
            bolt.damage = damage;
            bolt.caster = caster;
            // room and default colliders plus the Enemies layer, and the Player layer only with
            // FriendlyFire; read once, at spawn
            bolt.mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << LayerMask.NameToLayer("Enemies")) | (Plugin.FriendlyFire.Value ? (1 << LayerMask.NameToLayer("Player")) : 0);
        }

        void Update()
        {
            float step = Time.deltaTime;
            Vector3 start = transform.position;
            Vector3 travel = velocity * step;
            float length = travel.magnitude;
            // sweeps a 0.12 sphere over exactly this frame's travel, triggers included so enemy
            // collision triggers register
            RaycastHit[] hits = Physics.SphereCastAll(start, 0.12f, velocity.normalized, length, mask, QueryTriggerInteraction.Collide);
            // SphereCastAll returns hits in no guaranteed order, so they are sorted to resolve the
            // nearest first
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit hit in hits)
            {
                Collider got = hit.collider;
                // the caster's own colliders never stop the dagger
                if (caster != null && got.transform.IsChildOf(caster.transform)) continue;
                EnemyAICollisionDetect detector = got.GetComponent<EnemyAICollisionDetect>();
                if (detector != null && detector.mainScript != null)
                {
                    EnemyAI monster = detector.mainScript;
                    if (monster.isEnemyDead) continue;
                    // a non-damaging dagger stops at the first living monster without calling Hit
                    if (!damage) { Burst(hit.point == Vector3.zero ? start : hit.point); return; }
                    if (tried.Contains(monster)) continue;
                    float paid;
                    owed.TryGetValue(monster, out paid);
                    // e.g. 0.35 per dagger: first hit owes 0.35 (force 0), second 0.70, third 1.05
                    // gives force 1 and leaves 0.05; the 0.001 lets sums like 0.9999 count as 1,
                    // and a negative setting adds nothing
                    float debt = paid + Mathf.Max(0f, Plugin.DaggerDamage.Value);
                    int force = Mathf.FloorToInt(debt + 0.001f);
                    // a hit too small for a whole point still ends the dagger and keeps the new
                    // debt, without calling Hit
                    if (force <= 0) { owed[monster] = debt; tried.Add(monster); Burst(hit.point == Vector3.zero ? start : hit.point); return; }
                    // if Hit reports false, the debt is left as it was and the sweep moves on to
                    // the next collider
                    if (!HitTarget(detector, velocity.normalized, force)) continue;
                    owed[monster] = debt - force;
                    tried.Add(monster);
                    Burst(hit.point == Vector3.zero ? start : hit.point);
                    return;
                }
                // any other solid collider stops the dagger; triggers that are not enemy detectors
                // are flown through
                if (!got.isTrigger)
                {
                    IHittable target = got.GetComponentInParent<IHittable>();
                    if (target != null)
                    {
                        PlayerControllerB player = target as PlayerControllerB;
                        // players are flown through unless FriendlyFire is on, and the caster
                        // always is
                        if (player != null && (!Plugin.FriendlyFire.Value || player == caster)) continue;
                        // whole damage only, with no remainder kept: 0.35 rounds to 0 and is
                        // raised to 1
                        if (damage) HitTarget(target, velocity.normalized, Mathf.Max(1, Mathf.RoundToInt(Plugin.DaggerDamage.Value)));
                    }
                    Burst(hit.point == Vector3.zero ? start : hit.point);
                    return;
                }
            }
            // reached only when nothing stopped the dagger; e.g. range 55 at speed 42 bursts after
            // about 1.3 seconds
            transform.position = start + travel;
            travelled += length;
            if (travelled > range) Burst(transform.position);
        }

        //a target that throws while hit still counts as hit
        bool HitTarget(IHittable target, Vector3 dir, int force)
        {
            // a throwing target counts as hit, so the dagger is spent and the debt is reduced as
            // if the hit landed
            try { return target.Hit(force, dir, caster, true, -1); }
            catch (Exception e) { Plugin.Log.LogWarning("A target threw while hit by a dagger: " + e.Message); return true; }
        }

        void Burst(Vector3 at)
        {
            ParticleSystem burst = Fx.Sparks(null, 0f, 4f, 0.35f, 0.12f);
            burst.transform.position = at;
            ParticleSystem.ShapeModule shape = burst.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            burst.Play();
            burst.Emit(18);
            // the sparks get their own one-second lifetime so they outlive the dagger destroyed
            // below
            UnityEngine.Object.Destroy(burst.gameObject, 1f);
            Fx.Play("hit", at, 0.6f, 0.9f + UnityEngine.Random.value * 0.2f, 25f);
            // every way a dagger stops ends here, so Burst must be the last thing a path does
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    //The shield: two spinning quads in front of wherever the caster looks
    internal class ShieldFx : MonoBehaviour
    {
        PlayerControllerB owner;
        Transform outer, inner;
        Material outerMat, innerMat;
        float born;
        /// <summary>
        /// -1 while open; otherwise the Time.time at which Close was first called
        /// </summary>
        float closing = -1f;
        AudioSource hum;

        /// <summary>
        /// the inner quad sits 0.03 ahead on local z so it does not share the outer quad's plane;
        /// Follow is called once so the shield is placed before its first frame
        /// </summary>
        internal static ShieldFx Create(PlayerControllerB owner)
        {
            GameObject holder = new GameObject("StrangeShield");
            ShieldFx shield = holder.AddComponent<ShieldFx>();
            shield.owner = owner;
            shield.outerMat = Fx.Glow(Fx.Mandala, Fx.Gold, 3f);
            shield.innerMat = Fx.Glow(Fx.Mandala, Fx.Ember, 1.6f);
            shield.outer = Fx.MeshObject("Outer", Fx.Quad, shield.outerMat, holder.transform).transform;
            shield.inner = Fx.MeshObject("Inner", Fx.Quad, shield.innerMat, holder.transform).transform;
            shield.inner.localPosition = new Vector3(0f, 0f, 0.03f);
            shield.born = Time.time;
            shield.hum = Fx.Loop("shield_loop", holder.transform, 25f);
            Fx.Play("shield_up", owner.transform.position + Vector3.up * 1.4f, 0.8f, 1f, 30f);
            shield.Follow();
            return shield;
        }

        /// <summary>
        /// only the first call counts, so repeated Close calls do not restart the fade
        /// </summary>
        internal void Close() { if (closing < 0f) closing = Time.time; }

        /// <summary>
        /// runs after all Update calls each frame, so placement uses the owner's camera for that
        /// frame
        /// </summary>
        void LateUpdate() { if (owner == null) { UnityEngine.Object.Destroy(gameObject); return; } Follow(); }

        void Follow()
        {
            Transform eye = owner.gameplayCamera != null ? owner.gameplayCamera.transform : owner.transform;
            Vector3 toward = eye.forward;
            // 1.15 units along the view, 0.25 below eye height, turned to face where the owner
            // looks
            transform.position = eye.position + toward * 1.15f - Vector3.up * 0.25f;
            transform.rotation = Quaternion.LookRotation(toward);
            // e.g. Size 2.4: opening grows from 0.2 × 0.85... no fade at first, so 2.4 × 0.2 =
            // 0.48, reaching 2.4 after 0.18 s; closing shrinks to 85%, 2.04, over 0.2 s while
            // brightness and hum fade to zero
            float grow = Mathf.Clamp01((Time.time - born) / 0.18f);
            float gone = closing < 0f ? 1f : 1f - Mathf.Clamp01((Time.time - closing) / 0.2f);
            float scale = Plugin.ShieldSize.Value * Mathf.SmoothStep(0.2f, 1f, grow) * (0.85f + 0.15f * gone);
            transform.localScale = new Vector3(scale, scale, scale);
            // the quads spin in opposite directions, 40 and 65 degrees a second
            outer.localRotation = Quaternion.Euler(0f, 0f, Time.time * 40f);
            inner.localRotation = Quaternion.Euler(0f, 0f, -Time.time * 65f);
            inner.localScale = Vector3.one * 0.62f;
            float flicker = 1f + 0.12f * Mathf.Sin(Time.time * 9f);
            Fx.SetBrightness(outerMat, Fx.Gold, 3f * gone * flicker);
            Fx.SetBrightness(innerMat, Fx.Ember, 1.6f * gone);
            if (hum != null) hum.volume = 0.45f * gone * Plugin.EffectVolume.Value;
            // once the fade has reached zero the shield destroys itself
            if (closing >= 0f && gone <= 0f) UnityEngine.Object.Destroy(gameObject);
        }
    }

    //The cloak of levitation: a rune disc under the feet and drifting sparks, repositioned every frame to the owner.
    internal class LevitateFx : MonoBehaviour
    {
        PlayerControllerB owner;
        Transform seal;
        ParticleSystem sparks;

        internal static LevitateFx Create(PlayerControllerB owner)
        {
            GameObject holder = new GameObject("StrangeLevitate");
            LevitateFx fx = holder.AddComponent<LevitateFx>();
            fx.owner = owner;
            fx.seal = Fx.MeshObject("Seal", Fx.Quad, Fx.Glow(Fx.Mandala, Fx.Gold, 1.8f), holder.transform).transform;
            // the seal keeps its 90° x tilt; LateUpdate spins it 50° a second about y on top of
            // that
            fx.seal.localRotation = Quaternion.Euler(90f, 0f, 0f);
            fx.seal.localScale = Vector3.one * 1.3f;
            fx.sparks = Fx.Sparks(holder.transform, 30f, 0.8f, 0.9f, 0.07f);
            ParticleSystem.ShapeModule shape = fx.sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.55f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            fx.sparks.Play();
            Fx.Play("levitate", owner.transform.position + Vector3.up, 0.8f, 1f, 25f);
            return fx;
        }

        void LateUpdate()
        {
            // there is no Close here; the effect lasts until something destroys it or the owner is
            // gone
            if (owner == null) { UnityEngine.Object.Destroy(gameObject); return; }
            // held 0.05 above the owner's position every frame
            transform.position = owner.transform.position + Vector3.up * 0.05f;
            seal.localRotation = Quaternion.Euler(90f, Time.time * 50f, 0f);
        }
    }
}
