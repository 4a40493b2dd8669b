// Stand-in for UnityEngine's audio (the game's engine is not here; no sound device): a clip keeps its
// samples, a source keeps its fields, and every start is recorded for the host to print or write out.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };

        public bool SetData(Il2CppStructArray<float> values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && start + i < data.Length; i++) data[start + i] = values[i];
            return true;
        }

        public bool GetData(Il2CppStructArray<float> values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && start + i < data.Length; i++) values[i] = data[start + i];
            return true;
        }
    }

    // One start of a sound, with the source's values at that moment.
    public class PlayedSound
    {
        public AudioSource Source;
        public AudioClip Clip;
        public float Volume;
        public float Pitch;
        public bool Loop;
        public float SpatialBlend;
    }

    public class AudioSource : Behaviour
    {
        // Every start since the host last emptied the list.
        public static readonly List<PlayedSound> Started = new List<PlayedSound>();

        private bool playing;
        private float startTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }

        public bool isPlaying =>
            this && playing && clip != null && (loop || Time.time - startTime < clip.length / Math.Max(0.01f, Math.Abs(pitch)));

        /// <summary>
        /// No sound is made: Play and PlayOneShot only add an entry to Started, while Unity sends
        /// the clip to the audio device.
        /// </summary>
        public void Play()
        {
            playing = true;
            startTime = Time.time;
            Record(clip, volume);
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) => Record(oneShot, volume * volumeScale);

        public void Stop() { playing = false; }

        private void Record(AudioClip played, float playedVolume)
        {
            if (played == null) return;
            Started.Add(new PlayedSound { Source = this, Clip = played, Volume = playedVolume, Pitch = pitch, Loop = loop, SpatialBlend = spatialBlend });
        }
    }
}
