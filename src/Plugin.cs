/*
 * BepInEx entry point. Awake binds every config entry into static fields that the other classes
 * read, records the plugin folder, makes sure the suit texture sits in a moresuits folder, applies
 * the Harmony patches from Patches and subscribes to scene loads. A later scene load, the first
 * with HDRP/Lit available or the fourth without it, creates a hidden persistent host carrying
 * StrangeNet and Magic, builds the assets and registers each configured suit name with
 * ModelReplacementAPI. Failures while patching, building or moving the texture are logged instead
 * of thrown, so the game keeps running with less of the mod working.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModelReplacement;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StrangeModel
{
    /// <summary>
    /// BepInEx refuses to load this plugin without ModelReplacementAPI; More Suits is optional and
    /// only affects load order when it is installed
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "syrelor.strangemodel";
        public const string Name = "Doctor Strange";
        public const string Version = "1.0.2";

        /// <summary>
        /// assigned at the start of Awake; anything logging earlier would find it null
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<string> SuitNames;
        internal static ConfigEntry<string> FitTo;
        internal static ConfigEntry<float> ScaleMultiplier;
        internal static ConfigEntry<float> HipsOffset;
        internal static ConfigEntry<float> MaxSmoothness;
        internal static ConfigEntry<float> GlowStrength;
        internal static ConfigEntry<bool> CompressTextures;
        internal static ConfigEntry<bool> GenerateViewModel;
        internal static ConfigEntry<bool> CapePhysics;
        /// <summary>
        /// these entries are read through .Value at the moment of use, so code reading them must
        /// not run before Awake has bound them
        /// </summary>
        internal static ConfigEntry<bool> MagicEnabled, MouseWhenEmptyHanded;
        internal static ConfigEntry<string> DaggerKey, ShieldKey, PortalKey, LevitateKey;
        internal static ConfigEntry<int> DaggersPerCast, DaggerAmmo;
        internal static ConfigEntry<float> DaggerDamage, DaggerInterval, DaggerReload, DaggerSpeed, DaggerRange,
            ShieldBlock, ShieldEnergy, ShieldRecharge, ShieldSize,
            PortalRange, PortalLifetime, PortalCooldown,
            LevitateTime, LevitateRecharge, LevitateRise;
        internal static ConfigEntry<bool> FriendlyFire, PortalEnemies, PortalLight;
        internal static ConfigEntry<string> LevitateEmote;
        internal static ConfigEntry<bool> LevitateEmoteWhileMoving;
        internal static ConfigEntry<float> EffectVolume;

        /// <summary>
        /// started and attempts gate OnSceneLoaded so setup runs once, after at most four scene
        /// loads
        /// </summary>
        static bool started;
        static int attempts;

        void Awake()
        {
            Log = Logger;
            // split on commas and trimmed in OnSceneLoaded; blank entries are skipped
            SuitNames = Config.Bind("General", "SuitNames", "Strange", "Comma separated suit names that turn the wearer into Doctor Strange.");
            // AcceptableValueList restricts the value to Arms or Legs
            FitTo = Config.Bind("Model", "FitTo", "Arms", new ConfigDescription("What the automatic size is matched to. Arms: the hands land on the player's hands. Legs: the legs are as long as the player's.", new AcceptableValueList<string>("Arms", "Legs")));
            ScaleMultiplier = Config.Bind("Model", "ScaleMultiplier", 1f, "Extra scale on top of the automatic size.");
            HipsOffset = Config.Bind("Model", "HipsOffset", 0f, "Raises (positive) or lowers the model, in game units. The soles are put on the floor automatically.");
            MaxSmoothness = Config.Bind("Model", "MaxSmoothness", 0.75f, "Upper limit of surface smoothness.");
            GlowStrength = Config.Bind("Model", "GlowStrength", 3f, "Brightness of the glowing parts (the Eye of Agamotto).");
            CompressTextures = Config.Bind("Performance", "CompressTextures", true, "Compress textures on load. Uses about a quarter of the video memory; loading takes a little longer.");
            GenerateViewModel = Config.Bind("Model", "GenerateViewModel", false, "Let ModelReplacementAPI build first person arms from the model instead of showing the vanilla arms.");
            CapePhysics = Config.Bind("Model", "CapePhysics", true, "The cloak swings and flutters instead of hanging stiff.");
            MagicEnabled = Config.Bind("Magic", "Enabled", true, "Whoever wears the suit can cast Strange's spells.");
            MouseWhenEmptyHanded = Config.Bind("Magic", "MouseWhenEmptyHanded", true, "With empty hands, left mouse fires the Daggers of Denak; holding the middle mouse button raises the Shield of the Seraphim (right mouse stays the scanner).");
            DaggerKey = Config.Bind("Keys", "Daggers", "F", "Key for the Daggers of Denak (works with an item in hand too). Key names as in Unity's Input System, None to disable.");
            ShieldKey = Config.Bind("Keys", "Shield", "C", "Hold for the Shield of the Seraphim.");
            PortalKey = Config.Bind("Keys", "Portal", "X", "Pentagram of Farallah: first press opens a portal where you look, second press opens its pair; press again to close them.");
            LevitateKey = Config.Bind("Keys", "Levitate", "V", "Cloak of Levitation on/off. Hold jump to rise, crouch to sink.");
            // DaggerBolt keeps the fraction per monster and only calls Hit once whole points have
            // added up; players and other hittables instead get the rounded value, at least 1
            DaggerDamage = Config.Bind("Daggers", "DamagePerDagger", 0.35f, "Damage of one dagger; a shovel hit is 1. Fractions add up on the monster, so 0.35 with 3 daggers a volley is about one shovel hit per volley.");
            DaggersPerCast = Config.Bind("Daggers", "PerCast", 3, "Daggers in one volley.");
            DaggerAmmo = Config.Bind("Daggers", "Ammo", 15, "Volleys before the spell recharges.");
            DaggerInterval = Config.Bind("Daggers", "Interval", 0.4f, "Seconds between volleys while held.");
            DaggerReload = Config.Bind("Daggers", "Recharge", 1.8f, "Seconds to recharge an empty spell.");
            DaggerSpeed = Config.Bind("Daggers", "Speed", 42f, "Flight speed, metres per second.");
            DaggerRange = Config.Bind("Daggers", "Range", 55f, "Flight distance, metres.");
            FriendlyFire = Config.Bind("Daggers", "FriendlyFire", false, "Daggers also hurt other players.");
            // Patches clamps this to 0..1 at use, so a value out of range still acts as 0 or 1
            ShieldBlock = Config.Bind("Shield", "Block", 0.85f, "Share of damage the shield takes away from players behind it (0..1).");
            ShieldEnergy = Config.Bind("Shield", "Energy", 6f, "Seconds the shield can be held.");
            ShieldRecharge = Config.Bind("Shield", "Recharge", 6f, "Seconds to fill an empty shield again.");
            ShieldSize = Config.Bind("Shield", "Size", 2.4f, "Diameter of the shield, metres.");
            PortalRange = Config.Bind("Portal", "Range", 35f, "How far away a portal can be opened, metres.");
            PortalLifetime = Config.Bind("Portal", "Lifetime", 40f, "Seconds a pair of portals stays open.");
            PortalCooldown = Config.Bind("Portal", "Cooldown", 12f, "Seconds after the portals close before new ones can be opened.");
            PortalEnemies = Config.Bind("Portal", "Enemies", true, "Monsters that walk into a portal come out of the other one (only where they can walk).");
            PortalLight = Config.Bind("Portal", "Light", true, "Portals light up their surroundings. Turn off if the view near a portal looks hazy or smeared.");
            LevitateTime = Config.Bind("Levitation", "Time", 6f, "Seconds of flight.");
            LevitateRecharge = Config.Bind("Levitation", "Recharge", 7f, "Seconds to recharge from empty.");
            LevitateRise = Config.Bind("Levitation", "RiseSpeed", 4.5f, "Rising speed while jump is held, metres per second.");
            LevitateEmote = Config.Bind("Levitation", "Emote", "dream_stance", "TooManyEmotes emote performed while levitating (its id, as in the TooManyEmotes log). Empty for none.");
            LevitateEmoteWhileMoving = Config.Bind("Levitation", "KeepEmoteWhileMoving", true, "Switch on TooManyEmotes' move-while-emoting for the flight, so flying about keeps the pose (your own setting comes back on landing).");
            EffectVolume = Config.Bind("Sound", "Volume", 0.8f, "Volume of the spell sounds.");

            // set before EnsureSuitTexture runs and before StrangeAssets.Build is reached on a
            // later scene load
            StrangeAssets.Directory = Path.GetDirectoryName(Info.Location);
            EnsureSuitTexture(StrangeAssets.Directory);
            // PatchAll(typeof(Patches)) patches only that class; if it throws, the rest of setup
            // still runs but levitation and shield damage handling are missing
            try { new Harmony(Guid).PatchAll(typeof(Patches)); }
            catch (Exception e) { Log.LogError("Could not patch the game, the spells will not work.\n" + e); }
            // setup waits for a scene load, and by then HDRP shaders may be loaded
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (started) return;
            //the model waits for HDRP's shaders; they are not always ready on the first scene
            if (Shader.Find("HDRP/Lit") == null && ++attempts < 4) return;
            // started is set and the handler removed before building, so an exception below does
            // not make later scenes retry
            started = true;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // DontDestroyOnLoad keeps the host across scene changes, and HideAndDontSave hides it
            // from the hierarchy and keeps it out of saved scenes
            GameObject magicHost = new GameObject("StrangeMagic");
            UnityEngine.Object.DontDestroyOnLoad(magicHost);
            magicHost.hideFlags = HideFlags.HideAndDontSave;
            // the components are added outside the try, so they exist even when building the model
            // fails
            magicHost.AddComponent<StrangeNet>();
            magicHost.AddComponent<Magic>();
            try
            {
                // realtimeSinceStartup is wall-clock time, unaffected by timeScale, so the logged
                // build time is real seconds
                float start = Time.realtimeSinceStartup;
                StrangeAssets.Build();
                // e.g. "Strange, ,Sorcerer" registers Strange and Sorcerer and skips the blank
                // middle entry
                foreach (string name in SuitNames.Value.Split(','))
                {
                    string trimmed = name.Trim();
                    if (trimmed.Length == 0) continue;
                    // A name listed twice is registered twice.
                    ModelReplacementAPI.RegisterSuitModelReplacement(trimmed, typeof(StrangeReplacement));
                    Log.LogInfo("Suit '" + trimmed + "' now wears the Doctor Strange model.");
                }
                Log.LogInfo("Doctor Strange model ready in " + (Time.realtimeSinceStartup - start).ToString("0.0") + " s.");
            }
            catch (Exception e)
            {
                // if Build throws, no suit is registered; if a registration throws partway
                // through, the names before it stay registered
                Log.LogError("Doctor Strange model could not be built, the suit will look like a normal suit.\n" + e);
            }
        }

        //moves the suit texture into a moresuits folder unless one already holds it
        static void EnsureSuitTexture(string directory)
        {
            try
            {
                // searches the plugin folder and all its subfolders; if no copy already sits in a
                // moresuits folder, the first path GetFiles returns is the one moved
                string[] found = Directory.GetFiles(directory, "Strange.png", SearchOption.AllDirectories);
                foreach (string path in found)
                {
                    // only the immediate parent folder's name counts, compared case-insensitively,
                    // so any .../MoreSuits/Strange.png at any depth stops the move
                    string parent = Path.GetFileName(Path.GetDirectoryName(path));
                    if (string.Equals(parent, "moresuits", StringComparison.OrdinalIgnoreCase)) return;
                }
                if (found.Length == 0) { Log.LogWarning("Strange.png (the suit texture for More Suits) is missing; the suit will not appear on the rack."); return; }
                string folder = Path.Combine(directory, "moresuits");
                Directory.CreateDirectory(folder);
                // copy with overwrite, then delete, acts as a move that tolerates an existing
                // target; if the delete fails, both copies remain and a warning is logged
                File.Copy(found[0], Path.Combine(folder, "Strange.png"), true);
                File.Delete(found[0]);
            }
            catch (Exception e) { Log.LogWarning("Could not place Strange.png into a moresuits folder: " + e.Message); }
        }
    }
}
