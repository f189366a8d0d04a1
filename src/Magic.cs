using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StrangeModel
{
    /// <summary>
    /// The magic and flight itself. Each player has their own spell state - daggers, shield, portals,
    /// levitation - sent to everyone else so all players see it.
    /// </summary>
    class Magic : MonoBehaviour
    {
        // Exposed for the input patches.
        internal static bool LocalLevitating;

        // State per player. Keyed by the player's index in allPlayerScripts.
        readonly static Dictionary<int, Caster> casters = new Dictionary<int, Caster>();
        /// <summary>
        /// This holds the time each creature may cross again. It is emptied only by ResetAll.
        /// </summary>
        readonly static Dictionary<EnemyAI, float> enemyCooldown = new Dictionary<EnemyAI, float>();

        // Dagger ammunition; reloads once it runs out. -1 until read from the config.
        static int ammo = -1;
        // Shield and levitation both run off a pool of magic rather than a timer. -1 until read from the config.
        static float shieldEnergy = -1f, levitateEnergy = -1f;

        internal static float LevitateStarted;   // when the local levitation began
        static float nextVolley, reloadDone, portalReady, portalPending, travelReady;
        static bool shieldHeld, tipShown, wasWearing;
        static int portalNext;                   // which of the two portals the next press places
        static float nextEmoteTry;
        static InputAction moveAction;

        internal static PlayerControllerB Local
        {
            get
            {
                return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            }
        }

        /// <summary>
        /// Null gives -1, which PlayerAt rejects and no key in casters uses.
        /// </summary>
        internal static int IndexOf(PlayerControllerB p)
        {
            return p != null ? (int)p.playerClientId : -1;
        }

        internal static PlayerControllerB PlayerAt(int index)
        {
            if (StartOfRound.Instance == null || index < 0 || index >= StartOfRound.Instance.allPlayerScripts.Length) return null;
            return StartOfRound.Instance.allPlayerScripts[index];
        }

        internal static bool IsStrange(PlayerControllerB p)
        {
            StrangeReplacement sr = p != null ? p.GetComponent<StrangeReplacement>() : null;
            return sr != null && sr.enabled;
        }

        internal static bool IsLevitating(PlayerControllerB p)
        {
            Caster c;
            return p != null && casters.TryGetValue(IndexOf(p), out c) && c.levitate != null;
        }

        // The caster of a shield is always protected by it; anyone else is protected while standing
        // behind the disc.
        internal static bool IsProtected(PlayerControllerB victim)
        {
            foreach (var kv in casters)
            {
                ShieldFx s = kv.Value.shield;
                if (s == null) continue;
                // A caster's own shield covers them wherever they stand. Everyone else is tested
                // against the disc's position.
                if (kv.Key == IndexOf(victim)) return true;
                Vector3 p = victim.transform.position + Vector3.up * 1.2f;
                // InverseTransformPoint also divides by the disc's scale, so the radius below is
                // scaled the same way. ShieldSize 3 on a scale of 3 gives 0.5, accepted up to
                // 0.65. The 6-unit depth is in these scaled units too.
                Vector3 local = s.transform.InverseTransformPoint(p);
                // The disc lies in its own plane and is one metre across before scaling.
                float radius = Plugin.ShieldSize.Value * 0.5f / Mathf.Max(s.transform.lossyScale.x, 0.01f);
                // Slabbed behind the disc, so drifting a little off its plane still protects.
                if (local.z < 0f && local.z > -6f && new Vector2(local.x, local.y).magnitude < radius * 1.3f) return true;
            }
            return false;
        }

        static Caster Get(int index)
        {
            Caster c;
            if (!casters.TryGetValue(index, out c))
            {
                c = new Caster();
                casters[index] = c;
            }
            return c;
        }

        class Caster
        {
            public ShieldFx shield;
            public LevitateFx levitate;
            public PortalFx[] portals = new PortalFx[2];
            public float portalsClose;
        }

        // ------------------------------------------------------------------ lifecycle

        internal static void ResetAll()
        {
            // Effects are destroyed outright rather than closed. Ammo, energy pools and timers are
            // kept across a reset.
            foreach (Caster c in casters.Values)
            {
                if (c.shield != null) Destroy(c.shield.gameObject);
                if (c.levitate != null) Destroy(c.levitate.gameObject);
                for (int i = 0; i < 2; i++) if (c.portals[i] != null) Destroy(c.portals[i].gameObject);
            }
            casters.Clear();
            enemyCooldown.Clear();
            LocalLevitating = false;
            shieldHeld = false;
            portalNext = 0;
        }

        /// <summary>An effect arrived from another player.</summary>
        internal static void OnEvent(byte kind, int player, BinaryReader r)
        {
            // The entry is created before the player is looked up. An event for an index with no
            // player still leaves an empty Caster behind.
            Caster c = Get(player);
            PlayerControllerB who = PlayerAt(player);
            // The local player's own events come through here too. mine is what keeps a teleport
            // from being applied a second time to someone who already moved.
            bool mine = who != null && who == Local;

            switch (kind)
            {
                case StrangeNet.Kind.Daggers:
                {
                    // Read order must match the writer in CastDaggers: origin, direction, count as
                    // a byte, then the seed.
                    Vector3 origin = StrangeNet.ReadVector(r), dir = StrangeNet.ReadVector(r);
                    int n = r.ReadByte(), seed = r.ReadInt32();
                    DaggerBolt.Volley(who, origin, dir, n, seed, mine);
                    break;
                }
                case StrangeNet.Kind.Shield:
                {
                    bool on = r.ReadBoolean();
                    // A second "on" while a shield exists does nothing, and an unknown player gets
                    // no shield.
                    if (on && c.shield == null && who != null) c.shield = ShieldFx.Create(who);
                    else if (!on && c.shield != null) { c.shield.Close(); c.shield = null; }
                    break;
                }
                case StrangeNet.Kind.Levitate:
                {
                    bool on = r.ReadBoolean();
                    if (on && c.levitate == null && who != null) c.levitate = LevitateFx.Create(who);
                    else if (!on && c.levitate != null) { Destroy(c.levitate.gameObject); c.levitate = null; }
                    if (mine)
                    {
                        // The start time is taken only on the off-to-on change, so a repeated "on"
                        // does not restart it.
                        if (on && !LocalLevitating) LevitateStarted = Time.time;
                        LocalLevitating = on;
                    }
                    break;
                }
                case StrangeNet.Kind.Portal:
                {
                    // Masking keeps the slot at 0 or 1 whatever byte arrives, so portals[slot]
                    // can't go out of range.
                    int slot = r.ReadByte() & 1;
                    Vector3 pos = StrangeNet.ReadVector(r), fwd = StrangeNet.ReadVector(r);
                    // Reopening a slot destroys the old window at once rather than closing it.
                    if (c.portals[slot] != null) Destroy(c.portals[slot].gameObject);
                    c.portals[slot] = PortalFx.Create(pos, fwd, slot);
                    // The full lifetime starts only when the second window opens. With
                    // PortalLifetime 30, the pair closes 30 s after the exit appears.
                    if (c.portals[0] != null && c.portals[1] != null)
                    {
                        c.portalsClose = Time.time + Plugin.PortalLifetime.Value;
                        c.portals[0].Link(c.portals[1]);
                        c.portals[1].Link(c.portals[0]);
                    }
                    else
                    {
                        // Held open while the caster lines up the exit.
                        c.portalsClose = Time.time + 20f;
                    }
                    break;
                }
                case StrangeNet.Kind.ClosePortals:
                    ClosePortals(c);
                    break;
                case StrangeNet.Kind.Teleport:
                {
                    Vector3 to = StrangeNet.ReadVector(r);
                    float yaw = r.ReadSingle();
                    // The arrival effect plays for every client, the mover's own included.
                    if (who != null && !mine) who.TeleportPlayer(to, true, yaw, false, true);
                    Fx.Play("portal_travel", to + Vector3.up, 0.8f, 1f, 25f);
                    break;
                }
            }
        }

        static void ClosePortals(Caster c)
        {
            for (int i = 0; i < 2; i++)
            {
                if (c.portals[i] != null) c.portals[i].Close();
                c.portals[i] = null;
            }
        }

        // ------------------------------------------------------------------ local casting

        void Update()
        {
            PlayerControllerB me = Local;
            float now = Time.time;

            // An error here is logged and dropped, so portal timeouts and travel below still run
            // every frame.
            try { if (me != null && Plugin.MagicEnabled.Value) LocalCaster(me, now); }
            catch (Exception e) { Plugin.Log.LogWarning("Spell input failed: " + e); }

            // Portals past their time close, and the caster's cooldown starts.
            foreach (var kv in casters)
            {
                Caster c = kv.Value;
                if (c.portals[0] != null || c.portals[1] != null)
                {
                    if (now > c.portalsClose)
                    {
                        ClosePortals(c);
                        // The portal cooldown starts only for the local caster's own pair. If
                        // there is no local player the index is -1, which never matches.
                        if (kv.Key == IndexOf(me)) portalReady = now + Plugin.PortalCooldown.Value;
                    }
                }

                PlayerControllerB p = PlayerAt(kv.Key);
                // Shield and levitation effects are taken down for players who are gone, dead or
                // not controlled. Portals are left to their timer.
                if (p == null || p.isPlayerDead || !p.isPlayerControlled)
                {
                    if (c.shield != null) { c.shield.Close(); c.shield = null; }
                    if (c.levitate != null) { Destroy(c.levitate.gameObject); c.levitate = null; }
                }
            }

            try
            {
                if (me != null && !me.isPlayerDead) PortalTravel(me, now);
                // Creatures are carried even when there is no local player.
                if (Plugin.PortalEnemies.Value) EnemyTravel(now);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Portal travel failed: " + e.Message); }
        }

        static void LocalCaster(PlayerControllerB me, float now)
        {
            int idx = IndexOf(me);
            bool magician = IsStrange(me) && !me.isPlayerDead && me.isPlayerControlled;

            // Limits are read from the config once. Later config changes do not refill or resize
            // the current pools.
            if (ammo < 0) ammo = Plugin.DaggerAmmo.Value;
            if (shieldEnergy < 0f) shieldEnergy = Plugin.ShieldEnergy.Value;
            if (levitateEnergy < 0f) levitateEnergy = Plugin.LevitateTime.Value;

            // Leaving the costume switches spells off through the network, so other players see
            // them end too.
            if (!magician)
            {
                if (shieldHeld) SetShield(idx, false);
                if (LocalLevitating) SetLevitate(idx, false);
                wasWearing = false;
                return;
            }

            if (!wasWearing)
            {
                wasWearing = true;
                // tipShown is never reset, so the tip appears once per session.
                if (!tipShown && HUDManager.Instance != null)
                {
                    tipShown = true;
                    HUDManager.Instance.DisplayTip("Doctor Strange",
                        "Daggers: LMB (empty hands) / " + Plugin.DaggerKey.Value +
                        "   Shield: hold " + Plugin.ShieldKey.Value + " / wheel\nPortals: " + Plugin.PortalKey.Value +
                        " twice   Levitate: " + Plugin.LevitateKey.Value, false, false, "StrangeTip");
                }
            }

            // The reload finishes on its own time, whatever the hands are doing.
            if (ammo <= 0 && reloadDone > 0f && now >= reloadDone) { ammo = Plugin.DaggerAmmo.Value; reloadDone = 0f; }

            // Each pool recharges while its spell is off and drains while it is held.
            if (!shieldHeld) shieldEnergy = Mathf.Min(Plugin.ShieldEnergy.Value, shieldEnergy + Time.deltaTime * Plugin.ShieldEnergy.Value / Mathf.Max(0.5f, Plugin.ShieldRecharge.Value));
            else shieldEnergy = Mathf.Max(0f, shieldEnergy - Time.deltaTime);
            // Same rule as the shield: the pool refills from empty in max(0.5, recharge) seconds
            // and drains one unit per second held, so energy counts seconds. LevitateTime 8 with
            // LevitateRecharge 16 refills at 0.5 per second. The 0.5 floor keeps a zero recharge
            // setting from dividing by zero.
            if (!LocalLevitating) levitateEnergy = Mathf.Min(Plugin.LevitateTime.Value, levitateEnergy + Time.deltaTime * Plugin.LevitateTime.Value / Mathf.Max(0.5f, Plugin.LevitateRecharge.Value));
            else levitateEnergy = Mathf.Max(0f, levitateEnergy - Time.deltaTime);

            if (shieldHeld && shieldEnergy <= 0f)
            {
                SetShield(idx, false);
                Fx.Play("fizzle", me.transform.position + Vector3.up * 1.5f, 0.7f, 1f, 20f);
            }
            if (LocalLevitating && levitateEnergy <= 0f) SetLevitate(idx, false);
            // Put the act back if the character dropped out of it while still levitating.
            if (LocalLevitating) KeepLevitateEmote(me, now);

            bool able = CanCast(me);
            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;

            // Daggers, shield and levitation can be held at once. The left mouse button only casts
            // daggers with empty hands, so a magician carrying gear casts with the keys instead.
            bool handFree = me.currentlyHeldObjectServer == null && !me.isGrabbingObjectAnimation && !me.activatingItem;

            // The dagger key works with gear in hand. The left button counts only with empty
            // hands.
            bool mouseDaggers = able && (Held(kb, Plugin.DaggerKey.Value) || (Plugin.MouseWhenEmptyHanded.Value && handFree && mouse != null && mouse.leftButton.isPressed));
            if (mouseDaggers && now >= nextVolley && ammo > 0)
            {
                CastDaggers(me, idx);
                nextVolley = now + Plugin.DaggerInterval.Value;
                // The reload clock starts on the last dagger. Until it ends, the ammo > 0 check
                // above blocks every volley.
                if (--ammo <= 0) reloadDone = now + Plugin.DaggerReload.Value;
            }
            // Raising the shield needs more than 0.3 energy, but keeping it up only needs more
            // than 0. This stops it flickering on and off when the pool is nearly empty. The
            // middle button does not check handFree.
            bool wantShield = able && shieldEnergy > (shieldHeld ? 0f : 0.3f) && (Held(kb, Plugin.ShieldKey.Value) || (Plugin.MouseWhenEmptyHanded.Value && mouse != null && mouse.middleButton.isPressed));
            // A message goes out only on a change, so holding the key sends one event rather than
            // one per frame.
            if (wantShield != shieldHeld) SetShield(idx, wantShield);

            if (able && Pressed(kb, Plugin.PortalKey.Value))
            {
                PortalKey(me, idx, now);
            }
            if (able && Pressed(kb, Plugin.LevitateKey.Value))
            {
                // Levitation starts only with more than one second of energy, but it can be
                // stopped at any level.
                if (LocalLevitating) SetLevitate(idx, false);
                else if (levitateEnergy > 1f) SetLevitate(idx, true);
                else Fx.Play("fizzle", me.transform.position + Vector3.up, 0.6f, 1.2f, 15f);
            }
        }

        static bool CanCast(PlayerControllerB me)
        {
            if (me.inTerminalMenu || me.isTypingChat || me.inSpecialInteractAnimation || me.isClimbingLadder) return false;
            if (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen) return false;
            if (ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode) return false;
            return true;
        }

        // The key names come out of the config, and resolving one is a string parse that would
        // otherwise run every frame on every binding, so each name is resolved once.
        static readonly Dictionary<string, Key> keyCache = new Dictionary<string, Key>();

        static bool TryKey(string name, out Key key)
        {
            // Failed names are cached as Key.None as well, so an unknown name is warned about only
            // once.
            if (!keyCache.TryGetValue(name, out key))
            {
                key = default(Key);
                if (!string.IsNullOrEmpty(name))
                {
                    // Key names are trimmed and matched without regard to case.
                    try { key = (Key)Enum.Parse(typeof(Key), name.Trim(), true); }
                    catch (Exception) { Plugin.Log.LogWarning("Unknown key name '" + name + "' in the config."); }
                }
                keyCache[name] = key;
            }
            return key != Key.None;
        }

        static bool Held(Keyboard kb, string name)
        {
            Key k;
            return kb != null && TryKey(name, out k) && kb[k].isPressed;
        }
        static bool Pressed(Keyboard kb, string name)
        {
            Key k;
            return kb != null && TryKey(name, out k) && kb[k].wasPressedThisFrame;
        }

        static Ray Aim(PlayerControllerB me, out Vector3 point, float range)
        {
            Transform cam = me.gameplayCamera.transform;
            Ray ray = new Ray(cam.position, cam.forward);
            // This mask includes the Enemies layer, so daggers aim at creatures. The portal
            // placement mask leaves them out.
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << LayerMask.NameToLayer("Enemies"));
            RaycastHit hit;
            point = Physics.Raycast(ray, out hit, range, mask, QueryTriggerInteraction.Ignore) ? hit.point : ray.GetPoint(range);
            return ray;
        }

        // ------------------------------------------------------------------ daggers

        static void CastDaggers(PlayerControllerB me, int index)
        {
            Transform cam = me.gameplayCamera.transform;
            Vector3 target;
            Aim(me, out target, Plugin.DaggerRange.Value);
            // From the hand, level with the chest, so they appear to come out of your hands.
            Vector3 origin = cam.position + cam.forward * 0.55f + cam.right * 0.28f - cam.up * 0.22f;
            // The daggers start at the hand but head for the crosshair point, so they converge on
            // what the camera is looking at.
            Vector3 dir = (target - origin).normalized;
            // The count is clamped so it fits the single byte it is sent in.
            int count = Mathf.Clamp(Plugin.DaggersPerCast.Value, 1, 12);
            int seed = UnityEngine.Random.Range(1, int.MaxValue);

            StrangeNet.Send(StrangeNet.Kind.Daggers, index, delegate(BinaryWriter w)
            {
                StrangeNet.WriteVector(w, origin);
                StrangeNet.WriteVector(w, dir);
                w.Write((byte)count);
                w.Write(seed);
            });
        }

        // ------------------------------------------------------------------ shield

        static void SetShield(int index, bool on)
        {
            // shieldHeld changes at once for the energy drain, but the disc itself is only created
            // or closed in OnEvent.
            shieldHeld = on;
            StrangeNet.Send(StrangeNet.Kind.Shield, index, delegate(BinaryWriter w) { w.Write(on); });
        }

        // ------------------------------------------------------------------ levitation

        static void SetLevitate(int index, bool on)
        {
            if (on && !LocalLevitating) LevitateStarted = Time.time;
            LocalLevitating = on;
            StrangeNet.Send(StrangeNet.Kind.Levitate, index, delegate(BinaryWriter w) { w.Write(on); });

            // The act is put on while levitation runs and taken back off when it stops.
            bool act = !string.IsNullOrEmpty(Plugin.LevitateEmote.Value);
            if (on && act)
            {
                if (Plugin.LevitateEmoteWhileMoving.Value) Emotes.AllowMoving(true);
                Emotes.Start(Plugin.LevitateEmote.Value);
            }
            else if (!on)
            {
                Emotes.Stop(Plugin.LevitateEmote.Value);
                Emotes.AllowMoving(false);
            }
            // Give the act a moment to start before checking on it.
            nextEmoteTry = Time.time + 0.8f;
        }

        // Restarts the levitation act if it has stopped while the effect still runs.
        static void KeepLevitateEmote(PlayerControllerB me, float now)
        {
            string act = Plugin.LevitateEmote.Value;
            if (string.IsNullOrEmpty(act) || now < nextEmoteTry || Emotes.IsPerforming(act)) return;
            // Re-firing while the player is moving would fight a player who asked to move, so only
            // put it back while the character is otherwise still.
            if (moveAction == null && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
                moveAction = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
            // 0.04 squared is a move input past 0.2, enough to leave the act alone.
            if (moveAction != null && moveAction.ReadValue<Vector2>().sqrMagnitude > 0.04f) return;
            nextEmoteTry = now + 0.6f;
            Emotes.Start(act);
        }

        // ------------------------------------------------------------------ portals

        static void PortalKey(PlayerControllerB me, int index, float now)
        {
            Caster c = Get(index);
            bool existing = c.portals[0] != null || c.portals[1] != null;

            // If there is a half-opened window already, this completes it with the exit.
            if (!existing) portalNext = 0;
            // Portals are only ever created in OnEvent, so this reads the networked state. With
            // portalNext at 0 a complete pair is open, and with slot 0 gone only an orphaned exit
            // is left. Either way the press closes everything instead of placing, at half the
            // usual cooldown.
            if (existing && (portalNext == 0 || c.portals[0] == null))
            {
                // A pair is already open: close it.
                StrangeNet.Send(StrangeNet.Kind.ClosePortals, index, null);
                portalReady = now + Plugin.PortalCooldown.Value * 0.5f;
                portalNext = 0;
                return;
            }
            // The cooldown gates only a fresh entrance. Placing the exit of a half-opened pair is
            // never refused by it.
            if (!existing && now < portalReady)
            {
                Fx.Play("fizzle", me.transform.position + Vector3.up, 0.6f, 1f, 15f);
                return;
            }

            Vector3 pos, fwd;
            if (!PlacePortal(me, out pos, out fwd))
            {
                Fx.Play("fizzle", me.transform.position + Vector3.up, 0.6f, 0.9f, 15f);
                return;
            }
            int slot = portalNext;
            StrangeNet.Send(StrangeNet.Kind.Portal, index, delegate(BinaryWriter w)
            {
                w.Write((byte)slot);
                StrangeNet.WriteVector(w, pos);
                StrangeNet.WriteVector(w, fwd);
            });
            portalPending = now;
            // The next press places the other slot, so two presses give slots 0 then 1, and a
            // third press closes the pair.
            portalNext = slot == 0 ? 1 : 0;
        }

        /// <summary>
        /// Where a portal window goes when you point at something. Can be a wall, the floor of a slope,
        /// or mid air - the window is upright in every case.
        /// </summary>
        static bool PlacePortal(PlayerControllerB me, out Vector3 pos, out Vector3 fwd)
        {
            Transform cam = me.gameplayCamera.transform;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            RaycastHit hit;

            // Back off whatever is hit so the window is in front of it rather than inside it.
            Vector3 aim;
            Vector3 flat;
            float range = Plugin.PortalRange.Value;
            if (Physics.Raycast(cam.position, cam.forward, out hit, range, mask, QueryTriggerInteraction.Ignore))
            {
                // Surfaces steeper than about 53° count as walls. Floors, slopes and ceilings take
                // the second branch.
                if (Mathf.Abs(hit.normal.y) < 0.6f)
                {
                    // A wall or similar: stand off it and face out of it.
                    flat = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                    aim = hit.point + flat * 0.6f;
                }
                else
                {
                    // Ground: stand off it and face the caster.
                    aim = hit.point + hit.normal * 0.3f;
                    flat = Vector3.zero;
                }
            }
            else
            {
                aim = cam.position + cam.forward * range;
                flat = Vector3.zero;
            }

            Vector3 toCaster = cam.position - aim;
            toCaster.y = 0f;
            // A window not on a wall faces the caster horizontally. If the caster stands within
            // 0.1 m of it, it faces back along the player's facing instead.
            fwd = flat != Vector3.zero
                ? flat
                : (toCaster.sqrMagnitude > 0.01f ? toCaster.normalized : -me.transform.forward);

            // Settle it against gravity: find the ground under the window position so the mouth sits
            // at a comfortable height over it rather than floating wherever the ray ended.
            pos = Vector3.zero;
            RaycastHit down;
            // If there is no ground within 30 m below, the portal can't be placed and the caller
            // plays a fizzle.
            if (!Physics.Raycast(aim + Vector3.up * 0.5f, Vector3.down, out down, 30f, mask, QueryTriggerInteraction.Ignore)) return false;

            // Lower under a low ceiling, so the window still fits.
            pos = down.point + Vector3.up * 1.25f;
            RaycastHit up;
            // The ceiling probe starts 0.2 m above the floor. A hit under 2.4 m lowers the mouth
            // to half that gap plus 0.1, never below 0.9. For example, a hit at 2.0 puts the
            // centre 1.1 m over the floor instead of 1.25.
            if (Physics.Raycast(down.point + Vector3.up * 0.2f, Vector3.up, out up, 2.6f, mask, QueryTriggerInteraction.Ignore) && up.distance < 2.4f)
                pos = down.point + Vector3.up * Mathf.Max(0.9f, up.distance * 0.5f + 0.1f);
            return true;
        }

        /// <summary>Which of two linked portals is touching this point, and the one it leads to.</summary>
        static PortalFx Touching(Vector3 centre, out PortalFx other)
        {
            other = null;
            foreach (Caster c in casters.Values)
            {
                // Only complete pairs carry anything. Windows still opening are skipped, and the
                // first match across all casters wins.
                if (c.portals[0] == null || c.portals[1] == null) continue;
                for (int i = 0; i < 2; i++)
                {
                    PortalFx p = c.portals[i];
                    if (p.Opening) continue;
                    // Rotation only, no scale, so these distances are in metres. The 0.85 on y
                    // makes the opening about 1.18 m tall against 1 m across.
                    Vector3 local = Quaternion.Inverse(p.transform.rotation) * (centre - p.transform.position);
                    // Across the disc and close to the window's own plane.
                    if (Mathf.Abs(local.z) < 0.45f && new Vector2(local.x, local.y * 0.85f).magnitude < 1f)
                    {
                        other = c.portals[1 - i];
                        return p;
                    }
                }
            }
            return null;
        }

        static void PortalTravel(PlayerControllerB me, float now)
        {
            if (now < travelReady || me.inSpecialInteractAnimation) return;
            PortalFx into;
            // Contact is tested 1 m above the feet. Enemies use 0.8 m.
            PortalFx portal = Touching(me.transform.position + Vector3.up * 1f, out into);
            if (portal == null) return;

            Vector3 dest = ExitPoint(into);
            float yaw = Quaternion.LookRotation(into.Forward).eulerAngles.y;
            me.TeleportPlayer(dest, true, yaw, false, true);

            // Whether the player now stands in the ship follows from where they arrived.
            me.isInElevator = false;
            me.isInHangarShipRoom = false;
            if (StartOfRound.Instance.shipInnerRoomBounds != null && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(dest + Vector3.up))
            {
                me.isInElevator = true;
                me.isInHangarShipRoom = true;
            }

            // Crossing between outdoors and inside is what the interior flag and the indoor
            // reverb hang off, so they are switched only at a genuine boundary.
            bool inside = into.Inside;
            // The inside flag, carried items and reverb change only when the exit is on the other
            // side of the boundary from the player.
            if (me.isInsideFactory != inside)
            {
                me.isInsideFactory = inside;

                foreach (GrabbableObject item in me.ItemSlots)
                    if (item != null) item.isInFactory = inside;
                SetReverb(me, inside);
            }

            // This delay and the 1.2 m step beyond the exit together keep the player from being
            // sent straight back.
            travelReady = now + 1.2f;

            int index = IndexOf(me);
            // The sender has already moved. Other clients apply the move when this event reaches
            // them.
            StrangeNet.Send(StrangeNet.Kind.Teleport, index, delegate(BinaryWriter w)
            {
                StrangeNet.WriteVector(w, dest);
                w.Write(yaw);
            });
            portal.Flash();
            into.Flash();
        }

        /// <summary>
        /// Where stepping out of a portal puts you - the floor just beyond its plane, so you land on the
        /// ground rather than inside whatever is behind it.
        /// </summary>
        static Vector3 ExitPoint(PortalFx portal)
        {
            // Beyond the glass, far enough not to step straight back into the portal.
            Vector3 beyond = portal.transform.position + portal.Forward * 1.2f;

            RaycastHit below;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // The floor is searched from 0.5 m above to 4 m down, and the landing sits 5 cm over
            // it.
            if (Physics.Raycast(beyond + Vector3.up * 0.5f, Vector3.down, out below, 4f, mask, QueryTriggerInteraction.Ignore))
                return below.point + Vector3.up * 0.05f;
            // With no floor found, this drops to the mouth's default height. A window at 1.25 m
            // over its floor gives a landing 0.05 m above that floor.
            return portal.transform.position - Vector3.up * 1.2f;
        }

        /// <summary>The same reverb the level's own entrances apply for whichever side the player is on.</summary>
        static void SetReverb(PlayerControllerB me, bool inside)
        {
            try
            {
                AudioReverbPresets presets = FindObjectOfType<AudioReverbPresets>();
                if (presets == null) return;
                foreach (EntranceTeleport e in FindObjectsOfType<EntranceTeleport>())
                {
                    // The first entrance on the same side as the destination supplies the preset.
                    // Errors here are dropped.
                    if (e.isEntranceToBuilding == inside && e.audioReverbPreset >= 0 && e.audioReverbPreset < presets.audioPresets.Length)
                    {
                        presets.audioPresets[e.audioReverbPreset].ChangeAudioReverbForPlayer(me);
                        break;
                    }
                }
            }
            catch (Exception) { }
        }

        // A cooldown per creature, so one that has just crossed is not caught again straight away.
        static void EnemyTravel(float now)
        {
            if (RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null || casters.Count == 0) return;
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                // Only creatures this client owns are moved, so each crossing is made by exactly
                // one client. Warp needs an enabled agent that is on the navigation mesh.
                if (enemy == null || enemy.isEnemyDead || !enemy.IsOwner || enemy.agent == null || !enemy.agent.enabled || !enemy.agent.isOnNavMesh) continue;

                float next;
                if (enemyCooldown.TryGetValue(enemy, out next) && now < next) continue;

                PortalFx into;
                PortalFx portal = Touching(enemy.transform.position + Vector3.up * 0.8f, out into);
                if (portal == null) continue;
                // The cooldown is set before the landing is checked. A crossing with no navigation
                // mesh near the exit also waits 3 s before trying again.
                enemyCooldown[enemy] = now + 3f;

                Vector3 dest = ExitPoint(into);
                UnityEngine.AI.NavMeshHit nav;
                // The creature crosses only if the navigation mesh lies within 2.5 m of the exit.
                if (!UnityEngine.AI.NavMesh.SamplePosition(dest, out nav, 2.5f, UnityEngine.AI.NavMesh.AllAreas)) continue;
                // Warp keeps the agent on its navigation mesh.
                enemy.agent.Warp(nav.position);
                enemy.transform.rotation = Quaternion.LookRotation(into.Forward);
                // The outdoors flag is switched only when it disagrees with the exit side.
                if (enemy.isOutside == into.Inside) enemy.SetEnemyOutside(!into.Inside);
                enemy.serverPosition = nav.position;

                portal.Flash();
                into.Flash();
            }
        }
    }
}
