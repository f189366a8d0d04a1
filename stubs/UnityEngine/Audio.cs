// Stand-in for Unity's audio: AudioClip keeps its samples, AudioSource plays by the game clock,
// and AudioMixer holds named groups the host adds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data;
        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // Offsets count sample frames (one value per channel); data running past the end wraps to the start.
        public bool SetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, true);
        bool Copy(float[] d, int offset, bool set)
        {
            if (offset < 0 || offset >= samples) { Debug.LogError("AudioClip: invalid offsetSamples"); return false; }
            for (int i = 0; i < d.Length && (!set || i < data.Length); i++)
            {
                int at = (offset * channels + i) % data.Length;
                if (set) data[at] = d[i]; else d[i] = data[at];
            }
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float startedAt;
        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void Play() { playing = true; startedAt = Time.time; }
        // From Play until clip.length / |pitch| seconds of Time.time have passed, or for ever while looping.
        public bool isPlaying => playing && clip != null && isActiveAndEnabled && (loop || Math.Abs(pitch) < 1e-6f || Time.time - startedAt < clip.length / Math.Abs(pitch));
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        public AudioMixer(string name, params string[] groupNames) { this.name = name; foreach (string g in groupNames) AddGroup(g); }

        // Host side: adds a group with this name (a path such as "Master/SFX" does too).
        public AudioMixerGroup AddGroup(string name) { AudioMixerGroup g = new AudioMixerGroup { name = name }; groups.Add(g); return g; }
        // The groups whose names contain subPath, ignoring case.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g != null && g.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup() { }
    }
}
