// Stand-in for the Dissonance voice chat: DissonanceComms hands recorded microphone audio to its
// subscribers. The microphone is a device: the host delivers captured samples with
// DeliverMicrophoneAudio. The local player is speaking while the delivered audio is above the
// voice activation level and the player is not muted.
using System;
using System.Collections.Generic;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public string Name { get; internal set; }
        public bool IsSpeaking { get; internal set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        // RMS level at which voice activation counts the microphone audio as speech
        const float VoiceActivationLevel = 0.01f;

        readonly List<IMicrophoneSubscriber> subscribers = new List<IMicrophoneSubscriber>();
        readonly VoicePlayerState local = new VoicePlayerState { Name = Guid.NewGuid().ToString("N") };
        WaveFormat format;
        bool muted;

        public string LocalPlayerName { get => local.Name; set => local.Name = value; }

        public bool IsMuted
        {
            get => muted;
            set { muted = value; if (value) local.IsSpeaking = false; }
        }

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener)
        {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            subscribers.Add(listener);
        }

        public bool UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Remove(listener);

        // Only the local player is known here (no remote peers).
        public VoicePlayerState FindPlayer(string playerId) => playerId == local.Name ? local : null;

        // Host side: captured mono samples at sampleRate go to every subscriber. A change of
        // capture format resets the subscribers first, as a restarted microphone does.
        public void DeliverMicrophoneAudio(float[] samples, int sampleRate)
        {
            if (format == null || format.SampleRate != sampleRate)
            {
                bool restarted = format != null;
                format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
                if (restarted) foreach (IMicrophoneSubscriber s in subscribers.ToArray()) s.Reset();
            }
            double sum = 0;
            foreach (float f in samples) sum += f * f;
            local.IsSpeaking = !muted && samples.Length > 0 && Math.Sqrt(sum / samples.Length) >= VoiceActivationLevel;
            foreach (IMicrophoneSubscriber s in subscribers.ToArray())
                s.ReceiveMicrophoneData(new ArraySegment<float>(samples), format);
        }
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}
