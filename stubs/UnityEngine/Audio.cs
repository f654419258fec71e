// Stand-in for UnityEngine's audio: clips know their length; sources record what they play
// (AudioSource.History, host side) and play for the clip's length. Nothing is heard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, frequency = frequency };

        // Nothing reads the samples back, so they are not kept.
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public class AudioSource : Behaviour
    {
        /// <summary>One Play or PlayOneShot; Volume is the source volume times the one-shot scale.</summary>
        public record PlayedSound(AudioSource Source, AudioClip Clip, float Volume, float Time);

        /// <summary>Host side: every sound any source started, in order (tests may clear it).</summary>
        public static readonly List<PlayedSound> History = new List<PlayedSound>();

        [NonSerialized] bool playing;
        [NonSerialized] float oneShotLeft;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        public bool isPlaying => playing || oneShotLeft > 0f;

        /// <summary>Host side: this source's entries in History.</summary>
        public IEnumerable<PlayedSound> Played => History.Where(p => p.Source == this);

        public void Play()
        {
            if (clip == null) return;
            playing = true; time = 0f;
            History.Add(new PlayedSound(this, clip, volume, UnityEngine.Time.time));
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            History.Add(new PlayedSound(this, clip, volume * volumeScale, UnityEngine.Time.time));
            oneShotLeft = Mathf.Max(oneShotLeft, clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        }

        public void Stop() { playing = false; time = 0f; oneShotLeft = 0f; }

        // Playback runs for the clip's length at the pitch, wrapping when looped.
        internal override void EngineTick(float dt)
        {
            if (oneShotLeft > 0f) oneShotLeft -= dt;
            if (!playing || clip == null) return;
            time += dt * Mathf.Abs(pitch);
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else { playing = false; time = 0f; }
        }
    }
}
