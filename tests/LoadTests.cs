/*
 * Loads the plugin through BepInEx's Chainloader after the ModelReplacement API it depends on. It
 * checks the written config, the relocation of the suit texture and the Harmony patches, and that
 * StrangeMagic appears only once a scene loads. Each test begins from World.Fresh, optionally
 * seeded with config lines, and some alter the plugin folder before loading.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace StrangeModel.Tests
{
    public class LoadTests
    {
        static void Load()
        {
            // The API plugin is loaded first, so the dependency is present when the mod's own DLL
            // is loaded.
            Chainloader.LoadPlugin(typeof(ModelReplacementAPI));
            Chainloader.LoadPlugins(World.Dll);
        }

        [Fact]
        public void LoadsAsPlugin_ReadsConfigMovesSuitTexturePatchesAndWaitsForScene()
        {
            World.Fresh("[General]", "SuitNames = Wizard");
            Load();

            string cfg = File.ReadAllText(World.Config);
            Assert.Contains("SuitNames = Wizard", cfg);
            Assert.Contains("## Seconds the shield can be held.", cfg);
            // BepInEx writes a "# Default value:" line under every entry, so 38 pins the number of
            // config settings, and adding or removing one changes it.
            Assert.Equal(38, World.Count(cfg, "# Default value:"));
            // The texture is moved, not copied: it must appear under moresuits and be gone from
            // strange.
            Assert.True(File.Exists(Path.Combine(World.Dir, "moresuits", "Strange.png")));
            Assert.False(File.Exists(Path.Combine(World.Dir, "strange", "Strange.png")));
            // Exactly one postfix on Update and one prefix on DamagePlayer, so loading must not
            // patch twice.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Update")).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer")).Prefixes);
            // Nothing is created at load time. Loading Menu creates StrangeMagic and applies the
            // configured suit name, and the default Strange suit is never named.
            Assert.Null(World.Find("StrangeMagic"));

            SceneManager.LoadScene("Menu");
            Assert.NotNull(World.Find("StrangeMagic"));
            Assert.Contains("Suit 'Wizard' now wears", World.Log);
            Assert.DoesNotContain("Suit 'Strange'", World.Log);
        }

        [Fact]
        public void SuitTextureStaysWhenAMoresuitsFolderHoldsIt()
        {
            World.Fresh();
            // A MoreSuits folder nested under strange already holds a copy, so the plugin's own
            // texture stays put and no top-level moresuits folder is made.
            string nested = Path.Combine(World.Dir, "strange", "MoreSuits");
            Directory.CreateDirectory(nested);
            File.WriteAllText(Path.Combine(nested, "Strange.png"), "mine");
            Load();
            Assert.True(File.Exists(Path.Combine(World.Dir, "strange", "Strange.png")));
            Assert.False(Directory.Exists(Path.Combine(World.Dir, "moresuits")));
        }

        [Fact]
        public void MissingSuitTextureIsWarnedAbout()
        {
            World.Fresh();
            File.Delete(Path.Combine(World.Dir, "strange", "Strange.png"));
            Load();
            Assert.Contains("[Warning: Doctor Strange] Strange.png (the suit texture for More Suits) is missing", World.Log);
        }
    }
}
