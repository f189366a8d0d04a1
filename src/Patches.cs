/*
 * Harmony patches for the local player. A postfix on PlayerControllerB.Update sets vertical speed
 * while Magic reports the local player as levitating. A prefix on DamagePlayer shrinks non-fall
 * damage while Magic.IsProtected is true for that player. The static fields carry state from frame
 * to frame: the input actions, which are looked up once settings exist, and the hover height,
 * which is re-seeded whenever Magic.LevitateStarted changes. Plugin.Awake applies both patches
 * through PatchAll.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StrangeModel
{
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// mirrors Magic.LevitateStarted; a mismatch marks a new flight, and the -1 start lets the
        /// first flight re-seed hoverY unless LevitateStarted is itself -1
        /// </summary>
        static float hoverStart = -1f;
        static float hoverY;
        /// <summary>
        /// looked up lazily because IngamePlayerSettings or its input may not exist yet; while
        /// either stays null its key is simply never read
        /// </summary>
        static InputAction jump, crouch;

        //hold jump rises, crouch sinks, letting go hovers where it is
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "Update")]
        static void AfterUpdate(PlayerControllerB __instance)
        {
            // only the local, living player who is levitating is driven; every other player's
            // Update is left alone
            if (!Magic.LocalLevitating || __instance != Magic.Local || __instance.isPlayerDead) return;
            if (jump == null && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
            {
                jump = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Jump");
                crouch = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Crouch");
            }
            float rise = Plugin.LevitateRise.Value;
            float y = __instance.transform.position.y;
            // a new flight sets the target 1.2 units above the current height, so letting go
            // straight away floats up to it
            if (hoverStart != Magic.LevitateStarted) { hoverStart = Magic.LevitateStarted; hoverY = y + 1.2f; }
            float velocity;
            // while jump or crouch is held the player moves at full rise speed and the target
            // follows, so letting go holds the height reached
            if (jump != null && jump.IsPressed()) { velocity = rise; hoverY = y; }
            else if (crouch != null && crouch.IsPressed()) { velocity = -rise; hoverY = y; }
            else
            {
                // spring toward hoverY with gain 5 per unit of error, clamped to the rise speed,
                // plus a bob of 0.15 at most; e.g. 0.4 below the target with rise 4.5 gives 2.0
                // upward before the bob
                velocity = Mathf.Clamp((hoverY - y) * 5f, -rise, rise) + 0.15f * Mathf.Sin(Time.time * 2.2f);
            }
            // being a postfix, this runs after the game's own Update, so these values are the ones
            // it is left with
            __instance.fallValue = velocity;
            //no fall damage is taken while flying
            __instance.fallValueUncapped = -6f;
            __instance.takingFallDamage = false;
        }

        //the shield takes part of every non-fall hit on its owner
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        static bool BeforeDamage(PlayerControllerB __instance, ref int damageNumber, bool fallDamage)
        {
            // only the owner's copy, positive and not fall damage; returning true runs
            // DamagePlayer with damageNumber as passed
            if (fallDamage || damageNumber <= 0 || !__instance.IsOwner) return true;
            if (!Magic.IsProtected(__instance)) return true;
            int before = damageNumber;
            // the block share is clamped to 0..1 whatever the config says; e.g. 20 damage with
            // 0.85 becomes RoundToInt(3.0) = 3
            damageNumber = Mathf.RoundToInt(damageNumber * (1f - Mathf.Clamp01(Plugin.ShieldBlock.Value)));
            Fx.Play("hit", __instance.transform.position + Vector3.up * 1.4f + __instance.transform.forward, 0.7f, 0.6f, 20f);
            Plugin.Log.LogInfo("Shield took " + (before - damageNumber) + " of " + before + " damage.");
            // false skips DamagePlayer when nothing is left, e.g. 2 damage with 0.85 rounds 0.3
            // down to 0
            return damageNumber > 0;
        }
    }
}
