/*
 * Finds TooManyEmotes types and members by name on the first call and caches them, and sets
 * available only when all six required members resolve. IsPerforming, Start and Stop work on the
 * controller returned by the static emoteControllerLocal property and look emotes up by id in
 * allUnlockableEmotesDict. AllowMoving saves the static allowMovingWhileEmoting value, forces it
 * on, and later puts the saved value back. Each internal entry point catches reflection failures
 * and returns false or does nothing.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace StrangeModel
{
    // Optional bridge to TooManyEmotes, reached through reflection.
    internal static class Emotes
    {
        /// <summary>
        /// Set before the lookup, so a failed search is never retried.
        /// </summary>
        private static bool searched;
        /// <summary>
        /// Also cleared by Start when an id is unknown, which turns the bridge off for every later
        /// call.
        /// </summary>
        private static bool available;

        private static FieldInfo dictField;
        private static FieldInfo performingField;
        private static FieldInfo emoteField;
        private static PropertyInfo localProperty;
        private static MethodInfo tryMethod;
        private static MethodInfo stopMethod;
        private static PropertyInfo allowMovingProperty;
        /// <summary>
        /// Value saved before forcing, restored when the switch is turned off.
        /// </summary>
        private static bool allowMovingWas;
        /// <summary>
        /// Makes repeated on or off calls harmless: only the first on saves, and only an off after
        /// a forced on restores.
        /// </summary>
        private static bool allowMovingForced;

        private static void Find()
        {
            if (searched)
            {
                return;
            }
            searched = true;
            try
            {
                Type manager = AccessTools.TypeByName("TooManyEmotes.EmotesManager");
                Type controllerPlayer = AccessTools.TypeByName("TooManyEmotes.EmoteControllerPlayer");
                Type controller = AccessTools.TypeByName("TooManyEmotes.EmoteController");
                if (manager == null || controllerPlayer == null || controller == null)
                {
                    return;
                }
                dictField = AccessTools.Field(manager, "allUnlockableEmotesDict");
                localProperty = AccessTools.Property(controllerPlayer, "emoteControllerLocal");
                tryMethod = AccessTools.Method(controllerPlayer, "TryPerformingEmoteLocal");
                stopMethod = AccessTools.Method(controllerPlayer, "StopPerformingEmote");
                performingField = AccessTools.Field(controller, "isPerformingEmote");
                emoteField = AccessTools.Field(controller, "performingEmote");
                Type guard = AccessTools.TypeByName("TooManyEmotes.Patches.ThirdPersonEmoteController");
                if (guard != null)
                {
                    allowMovingProperty = AccessTools.Property(guard, "allowMovingWhileEmoting");
                }
                // allowMovingProperty is optional, and without it only AllowMoving becomes a
                // no-op.
                available = dictField != null && localProperty != null && tryMethod != null && stopMethod != null && performingField != null && emoteField != null;
                Plugin.Log.LogInfo(available ? "TooManyEmotes found: levitation can play an emote." : "TooManyEmotes found but its API changed; levitation plays no emote.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not look into TooManyEmotes: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the dictionary is missing or lacks the id.
        /// </summary>
        private static object Emote(string id)
        {
            IDictionary dict = dictField.GetValue(null) as IDictionary;
            if (dict == null || !dict.Contains(id))
            {
                return null;
            }
            return dict[id];
        }

        private static object Local
        {
            get { return localProperty.GetValue(null, null); }
        }

        internal static bool IsPerforming(string id)
        {
            Find();
            if (!available || string.IsNullOrEmpty(id))
            {
                return false;
            }
            try
            {
                object local = Local;
                if (local == null || !((bool)performingField.GetValue(local)))
                {
                    return false;
                }
                object current = emoteField.GetValue(local);
                // Both values are typed object, so this compares references: it is true only for
                // the dictionary's own emote instance.
                return current != null && current == Emote(id);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool Start(string id)
        {
            Find();
            if (!available || string.IsNullOrEmpty(id))
            {
                return false;
            }
            try
            {
                object local = Local;
                object emote = Emote(id);
                if (local == null)
                {
                    return false;
                }
                if (emote == null)
                {
                    Plugin.Log.LogWarning("TooManyEmotes has no emote '" + id + "'.");
                    // After this, calls for any id return false without logging again.
                    available = false;
                    return false;
                }
                // The result is cast to bool. A different return type throws, and the catch below
                // reports it as a refusal.
                return (bool)tryMethod.Invoke(local, new object[] { emote, -1, null });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("TooManyEmotes refused the emote: " + ex.Message);
                return false;
            }
        }

        internal static void AllowMoving(bool on)
        {
            Find();
            // A forced switch is still restored after the bridge has turned itself off.
            if ((!available && !allowMovingForced) || allowMovingProperty == null)
            {
                return;
            }
            try
            {
                if (on && !allowMovingForced)
                {
                    allowMovingWas = (bool)allowMovingProperty.GetValue(null, null);
                    allowMovingProperty.SetValue(null, true, null);
                    allowMovingForced = true;
                }
                else if (!on && allowMovingForced)
                {
                    allowMovingProperty.SetValue(null, allowMovingWas, null);
                    allowMovingForced = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not switch TooManyEmotes' moving emotes: " + ex.Message);
            }
        }

        internal static void Stop(string id)
        {
            // Stops only while this id is the emote playing, so an emote the player chose some
            // other way is left running.
            if (!IsPerforming(id))
            {
                return;
            }
            try
            {
                stopMethod.Invoke(Local, null);
            }
            catch (Exception)
            {
            }
        }
    }
}
