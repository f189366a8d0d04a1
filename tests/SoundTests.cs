/*
 * Builds WAV files byte by byte to test how the mod loads and plays sounds. Chunk writes a
 * four-letter RIFF id, a 32-bit length and the body, and Format writes a PCM fmt body. Wav wraps
 * chunks in a RIFF/WAVE file named strange_<name>.wav in the plugin's strange folder. The tests
 * check playback volume and lifetime, single log lines for missing or broken sounds, and chunk
 * walking.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace StrangeModel.Tests
{
    public class SoundTests
    {
        /// <summary>
        /// BitConverter uses the machine's byte order, which is little-endian on the usual
        /// platforms and matches what RIFF expects.
        /// </summary>
        static byte[] Chunk(string id, byte[] body) { return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray(); }

        static byte[] Format(short channels, int rate)
        {
            // Format tag 1 (PCM), the channel count, the sample rate, then eight zero bytes where
            // byte rate, block align and bits per sample go.
            return new byte[] { 1, 0 }.Concat(BitConverter.GetBytes(channels)).Concat(BitConverter.GetBytes(rate)).Concat(new byte[8]).ToArray();
        }

        static void Wav(string name, params byte[][] chunks)
        {
            byte[] body = Encoding.ASCII.GetBytes("WAVE").Concat(chunks.SelectMany(c => c)).ToArray();
            File.WriteAllBytes(Path.Combine(World.Dir, "strange", "strange_" + name + ".wav"), Chunk("RIFF", body));
        }

        [Fact]
        public void CastsAndBurstsPlayTheirSoundsAtTheSetVolumeUntilTheClipEnds()
        {
            // Volume 0.5 gives the cast source 0.375 and full 3D blending, and the hit sound plays
            // three times.
            World.Start("[Sound]", "Volume = 0.5");
            World.Run("suit Strange", "enemy 0 0 4 9", "key F down", "wait 0.15", "key F up");
            AudioSource[] playing = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            AudioSource cast = playing.Single(s => s.clip.name == "strange_cast");
            Assert.Equal(0.375f, cast.volume, 4);
            Assert.Equal(1f, cast.spatialBlend);
            Assert.Equal(3, playing.Count(s => s.clip.name == "strange_hit"));
            World.Run("wait 0.6");
            // After 0.6 s no StrangeSound remains in the status text, so sources are removed once
            // their clips end.
            Assert.DoesNotContain("StrangeSound", World.Run("status"));
        }

        [Fact]
        public void AMissingOrBrokenSoundIsLoggedOnceAndTheSpellGoesOn()
        {
            // World.Fresh followed by Host.Start lets the sound files be deleted or replaced
            // before the plugin loads.
            World.Fresh();
            File.Delete(Path.Combine(World.Dir, "strange", "strange_cast.wav"));
            Wav("hit", Chunk("fmt ", Format(1, 22050)));
            World.Host.Start(World.Dll);
            World.Run("suit Strange", "enemy 0 0 4 9", "key F down", "wait 1");
            Assert.Equal(1, World.Count(World.Log, "Sound cast is missing."));
            Assert.Equal(1, World.Count(World.Log, "Sound hit could not be loaded: not a 16 bit WAV"));
            // Even with both sounds unusable, the dagger cast still goes through and leaves "HP 7"
            // in the log.
            Assert.Contains("HP 7", World.Log);
        }

        [Fact]
        public void WavChunksAreWalkedWithPaddingAndAShortDataChunkIsClamped()
        {
            World.Start();
            byte[] data = Chunk("data", new byte[4000]);
            // The data header claims 8000 bytes while only 4000 follow, so the loader must clamp
            // to what is there.
            BitConverter.GetBytes(8000).CopyTo(data, 4);
            // The LIST chunk's odd 3-byte body is followed by one pad byte, as RIFF requires, so
            // the walker must skip it to reach fmt.
            Wav("test", Chunk("LIST", new byte[3]).Concat(new byte[1]).ToArray(), Chunk("fmt ", Format(2, 8000)), data);
            AudioClip clip = Fx.Clip("test");
            Assert.Equal(2, clip.channels);
            // 4000 bytes / (2 channels × 2 bytes × 8000 Hz) = 0.125 s, counted as 16-bit samples.
            Assert.Equal(0.125f, clip.length, 4);
        }
    }
}
