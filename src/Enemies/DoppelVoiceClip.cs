using UnityEngine;

namespace Apollo11Mod.Enemies
{
    /// <summary>
    /// One recorded phrase of a player: 16 kHz mono samples, turned into an AudioClip the first
    /// time a Doppel plays it.
    /// </summary>
    public class DoppelVoiceClip
    {
        public int PlayerId;
        public int ClipId;
        public float[] Samples;
        private AudioClip clip;

        public AudioClip Clip
        {
            get
            {
                if (clip == null && Samples != null && Samples.Length > 0)
                {
                    clip = AudioClip.Create($"DoppelVoice_{PlayerId}_{ClipId}", Samples.Length, 1, DoppelVoice.SampleRate, false);
                    clip.SetData(Samples, 0);
                }
                return clip;
            }
        }

        public void Dispose()
        {
            if (clip != null) Object.Destroy(clip);
            clip = null;
            Samples = null;
        }
    }
}
