/*
 * Tests drive the plugin through console commands and scene loads. They check that the model
 * builds once and goes onto each configured suit. They also check that a damaged model file still
 * leaves the magic host in place but gives no suit. A missing lit shader delays the build over
 * several scene loads and then gives up. Textures are searched for in a fixed folder order, and
 * normal and mask maps are repacked.
 */
using System.IO;
using System.Linq;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace StrangeModel.Tests
{
    public class BuildTests
    {
        /// <summary>
        /// Puts the suit on player 0 and returns the shared materials of the first skinned renderer
        /// under its replacement model; the tests treat index 0 as the body and index 1 as the
        /// cloak.
        /// </summary>
        static Material[] Materials()
        {
            World.Run("suit Strange");
            return World.Player(0).GetComponent<StrangeReplacement>().replacementModel.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials;
        }

        /// <summary>
        /// Writes a 4×4 PNG of one colour: the 64 bytes cycle r, g, b, a, so every pixel is
        /// identical; the folder is created first so nested search locations can be tested.
        /// </summary>
        static void Png(string path, byte r, byte g, byte b, byte a)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream f = File.Create(path))
                new ImageWriter().WritePng(Enumerable.Range(0, 64).Select(i => new[] { r, g, b, a }[i % 4]).ToArray(), 4, 4, ColorComponents.RedGreenBlueAlpha, f);
        }

        static string Model { get { return Path.Combine(World.Dir, "strange", "strange_model.bin"); } }

        [Fact]
        public void FirstSceneBuildsTheModelAndRegistersEachNamedSuit()
        {
            // The suit list has a blank entry between two real names; the test expects two "now
            // wears" lines and expects the Wizard suit to get the replacement too.
            World.Start("[General]", "SuitNames = Strange, ,Wizard");
            Assert.Contains("[Info: Doctor Strange] Built Strange: 47 vertices, 28 bones, 20 of them driven by the player rig, bounds (1.44, 1.80, 0.15).", World.Log);
            Assert.Equal(2, World.Count(World.Log, "now wears the Doctor Strange model"));
            World.Run("suit Wizard");
            Assert.NotNull(World.Player(0).GetComponent<StrangeReplacement>());
            Material body = Materials()[0];
            Assert.Equal(0.75f, body.GetFloat("_SmoothnessRemapMax"));
            Assert.True(body.IsKeywordEnabled("_ALPHATEST_ON"));
            // The expected emissive value is the base colour scaled by 3.
            Assert.Equal(new Color(1f, 0.62f, 0.2f) * 3f, body.GetColor("_EmissiveColor"));
        }

        [Theory]
        [InlineData("missing", "strange_model.bin not found")]
        [InlineData("header", "unexpected model file header")]
        [InlineData("truncated", "model file is truncated")]
        public void BrokenModelFileLeavesTheMagicHostButNoSuit(string fault, string error)
        {
            World.Fresh();
            byte[] bytes = File.ReadAllBytes(Model);
            if (fault == "missing") File.Delete(Model);
            // Byte 4 is overwritten to break the header check; the truncated case keeps only the
            // first half of the bytes.
            if (fault == "header") { bytes[4] = 2; File.WriteAllBytes(Model, bytes); }
            if (fault == "truncated") File.WriteAllBytes(Model, bytes.Take(bytes.Length / 2).ToArray());
            // The host starts only after the file is damaged, so the build on the next scene load
            // reads the broken file and logs exactly one error.
            World.Host.Start(World.Dll);
            SceneManager.LoadScene("Again");
            Assert.Equal(1, World.Count(World.Log, "[Error: Doctor Strange] Doctor Strange model could not be built"));
            Assert.Contains(error, World.Log);
            Assert.NotNull(World.Find("StrangeMagic").GetComponent<Magic>());
            Assert.NotNull(World.Find("StrangeMagic").GetComponent<StrangeNet>());
            World.Run("suit Strange");
            Assert.Null(World.Player(0).GetComponent<StrangeReplacement>());
        }

        [Fact]
        public void ModelWaitsForTheLitShaderUntilTheFourthSceneLoad()
        {
            World.Fresh();
            Shader.Available.Remove("HDRP/Lit");
            World.Host.Start(World.Dll);
            // With the shader gone, the second and third loads create nothing; the fourth creates
            // the host and logs the missing shader. Restoring the shader afterwards still builds
            // no model, so the wait ends for good.
            SceneManager.LoadScene("Two");
            SceneManager.LoadScene("Three");
            Assert.Null(World.Find("StrangeMagic"));
            SceneManager.LoadScene("Four");
            Assert.NotNull(World.Find("StrangeMagic"));
            Assert.Contains("shader HDRP/Lit is not available", World.Log);
            Shader.Available.Add("HDRP/Lit");
            SceneManager.LoadScene("Five");
            Assert.DoesNotContain("Built Strange", World.Log);

            World.Fresh();
            Shader.Available.Remove("HDRP/Lit");
            World.Host.Start(World.Dll);
            // Here the shader returns before the first scene load, so the build happens on that
            // load.
            Shader.Available.Add("HDRP/Lit");
            SceneManager.LoadScene("Two");
            Assert.Contains("Built Strange", World.Log);
        }

        [Fact]
        public void TexturesAreFoundBesideTheDllFirstThenInStrangeThenBelow()
        {
            World.Fresh();
            // The cloak base colour sits beside the DLL with alpha 128, the normal map sits two
            // folders under "strange", and the mask texture exists nowhere; the result should be
            // an alpha cutoff, a normal map, no mask map and one warning.
            Png(Path.Combine(World.Dir, "strange_cloak_bc.png"), 9, 9, 9, 128);
            Png(Path.Combine(World.Dir, "strange", "deep", "strange_cloak_n.png"), 1, 2, 3, 255);
            World.Host.Start(World.Dll);
            Material cloak = Materials()[1];
            Assert.Equal(1f, cloak.GetFloat("_AlphaCutoffEnable"));
            Assert.NotNull(cloak.GetTexture("_NormalMap"));
            Assert.Null(cloak.GetTexture("_MaskMap"));
            Assert.Contains("Texture strange_cloak_agm is missing.", World.Log);
        }

        [Fact]
        public void NormalAndMaskMapsAreRepackedForHdrp()
        {
            World.Fresh();
            Png(Path.Combine(World.Dir, "strange", "strange_body_n.png"), 10, 20, 30, 255);
            Png(Path.Combine(World.Dir, "strange", "strange_body_agm.png"), 40, 50, 60, 255);
            World.Host.Start(World.Dll);
            Material body = Materials()[0];
            Color32 normal = World.Private<Color32[]>(body.GetTexture("_NormalMap"), "pixels")[0];
            Color32 mask = World.Private<Color32[]>(body.GetTexture("_MaskMap"), "pixels")[0];
            // Normal 10,20,30 should become 255,20,255,10: red and blue forced to 255, green kept,
            // the old red moved to alpha. Mask 40,50,60 should become 60,40,0,50.
            Assert.Equal(new byte[] { 255, 20, 255, 10 }, new[] { normal.r, normal.g, normal.b, normal.a });
            Assert.Equal(new byte[] { 60, 40, 0, 50 }, new[] { mask.r, mask.g, mask.b, mask.a });
        }
    }
}
