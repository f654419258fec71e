/*
 * Runs the laser bridge in the 11 Apollo scene and on bare GameObjects, stepping frames and
 * checking its phase, colliders, lights, sounds and the state messages it sends. The host's bridge
 * advances its own timer and broadcasts its phase, times and a cycle flag, and a client's bridge
 * takes that state from received messages. The second test checks that short times are raised to
 * floors and that turning cycling off keeps a bridge On. Static times and the network singleton
 * are restored in finally.
 */
using System;
using System.Linq;
using Apollo11Mod.Moon;
using Apollo11Start;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Phase = Apollo11Mod.Moon.LaserBridge.Phase;

namespace Apollo11Mod.Tests
{
    // The laser bridge in the 11 Apollo scene cycles On -> Warning -> Off -> On; the host
    // sends its state and a client applies it.
    public class LaserBridgeTests
    {
        static SentMessage[] Sent(NetworkManager nm) =>
            nm.CustomMessagingManager.SentMessages.Where(m => m.Name == LaserBridge.MessageName).ToArray();

        [Fact]
        public void TheBridgeCyclesWithTheSetTimesAndAClientFollowsTheHost()
        {
            World.Boot();
            GameHost.LoadLevel(GameHost.Apollo);
            var scene = GameHost.LoadApolloScene();
            var host = GameHost.Network;
            NetworkManager client = null;
            try
            {
                var b = scene.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<LaserBridge>()).Single();
                var deck = b.solidColliders[0];
                var played = b.speakers[0].Played;
                host.CustomMessagingManager.SentMessages.Clear();
                float now = 0f;
                // Advances to an absolute time since the start. It then checks the phase, IsSolid,
                // the deck collider and the obstacle, which is enabled only while the bridge is
                // not solid.
                void At(float time, Phase phase, bool solid)
                {
                    GameHost.RunFrames(time - now);
                    now = time;
                    Assert.Equal((phase, solid, solid, !solid), (b.CurrentPhase, b.IsSolid, deck.enabled, b.obstacle.enabled));
                }
                // The phase changes fall between 5.4 and 5.6 s, 8.4 and 8.6 s, and 16.4 and 16.6
                // s: about 5.5 s On, 3 s Warning and 8 s Off. For the countdown, 1 − 5.4 / 8.5 ≈
                // 0.36, and 0.36 × 8 segments ≈ 2.9, so 3 segments are cyan and 5 are off; 8.5 s
                // is On plus Warning.
                At(5.4f, Phase.On, true);
                // the countdown: 1 - 5.4 / 8.5 of the 8 segments lit cyan
                Assert.Equal(new[] { 3, 5 }, new[] { b.matCyan, b.matOff }.Select(m => b.segments.Count(s => s.sharedMaterial == m)));
                Assert.Contains(b.hum.Played, s => s.Clip == b.hum.clip);
                Assert.True(b.hum.volume > 0f);
                At(5.6f, Phase.Warning, true);
                // Warning turns the pylon lights amber and plays the beep.
                Assert.Equal(new Color(1f, 0.6f, 0.12f), b.pylonLights[0].color);
                Assert.Contains(played, s => s.Clip == b.beepClip);
                At(8.4f, Phase.Warning, true);
                At(8.6f, Phase.Off, false);
                // Off hides the deck and laser renderers, silences the hum and turns the lamps
                // red.
                Assert.False(b.deckRenderers[0].enabled || b.laserRenderers[0].enabled);
                Assert.Equal(0f, b.hum.volume);
                Assert.Same(b.matRed, b.lamps[0].sharedMaterial);
                Assert.Contains(played, s => s.Clip == b.powerDownClip);
                At(16.4f, Phase.Off, false);
                Assert.Contains(played, s => s.Clip == b.powerUpClip);
                At(16.6f, Phase.On, true);

                // the host told every client at the start, at each change and every 2 s
                var sent = Sent(host);
                Assert.All(sent, m => Assert.Equal(new ulong[] { 0, 1 }, m.Targets));
                // Collapsing repeats of the phase byte gives On 0, Warning 1, Off 2, On 0, so
                // there is a message at each change and none out of order.
                Assert.Equal(new byte[] { 0, 1, 2, 0 }, sent.Select(m => m.Bytes[0]).Where((p, i) => i == 0 || p != sent[i - 1].Bytes[0]));
                // Over 16.6 s: the start message, eight resends at 2 s intervals and three changes
                // make 12.
                Assert.True(sent.Length >= 12);
                // Kept for the client; its first byte says Off.
                byte[] off = sent.First(m => m.Bytes[0] == (byte)Phase.Off).Bytes;

                // a client's bridge registers, applies the host's state and sends nothing
                client = new GameObject("ClientNetwork").AddComponent<NetworkManager>();
                client.StartClient(1);
                GameHost.RunFrames(GameHost.Step);
                // Deliver returns true because the client's bridge has registered a handler for
                // the message.
                Assert.True(client.CustomMessagingManager.Deliver(LaserBridge.MessageName, 0, off));
                Assert.Equal((Phase.Off, false), (b.CurrentPhase, deck.enabled));
                // the host's cycling off: held on
                off[^1] = 0;
                client.CustomMessagingManager.Deliver(LaserBridge.MessageName, 0, off);
                GameHost.RunFrames(10f);
                Assert.Equal((Phase.On, true), (b.CurrentPhase, deck.enabled));
                // A client's bridge sends no state of its own.
                Assert.Empty(Sent(client));
            }
            finally
            {
                host.SetSingleton();
                if (client != null) UnityEngine.Object.Destroy(client.gameObject);
                GameHost.EndRound();
            }
        }

        [Fact]
        public void TooShortTimesAreRaisedToTheFloorsAndCyclingOffHoldsTheBridgeOn()
        {
            World.Boot();
            var (on, warn, off, cyc) = (LaserBridge.OnTime, LaserBridge.WarningTime, LaserBridge.OffTime, LaserBridge.CycleEnabled);
            (LaserBridge.OnTime, LaserBridge.WarningTime, LaserBridge.OffTime) = (0.2f, 0.1f, 0.5f);
            GameObject a = null, b = null;
            try
            {
                GameHost.Network.CustomMessagingManager.SentMessages.Clear();
                a = new GameObject("FastBridge");
                var fast = a.AddComponent<LaserBridge>();
                GameHost.RunFrames(GameHost.Step);
                byte[] m = Sent(GameHost.Network)[0].Bytes;
                // Offsets 5, 9 and 13 hold the On, Warning and Off times raised to 1, 0.5 and 2;
                // byte 17 is 1 because cycling is on.
                Assert.Equal((1f, 0.5f, 2f, (byte)1), (BitConverter.ToSingle(m, 5), BitConverter.ToSingle(m, 9), BitConverter.ToSingle(m, 13), m[17]));
                // 1.04 s passes the 1 s On floor, and another 0.5 s makes 1.54 s, past 1.5 s, so
                // the bridge is Off.
                GameHost.RunFrames(1.04f);
                Assert.Equal(Phase.Warning, fast.CurrentPhase);
                GameHost.RunFrames(0.5f);
                Assert.Equal(Phase.Off, fast.CurrentPhase);

                LaserBridge.CycleEnabled = false;
                b = new GameObject("HeldBridge");
                var held = b.AddComponent<LaserBridge>();
                // 20 s is far longer than the fast bridge's whole cycle, yet the held bridge never
                // leaves On.
                GameHost.RunFrames(20f);
                Assert.Equal((Phase.On, true), (held.CurrentPhase, held.IsSolid));
                // sent at the start and resent every 2 s with cycling off too, so late joiners hold it on
                Assert.True(Sent(GameHost.Network).Count(s => s.Bytes[17] == 0) >= 10);
            }
            finally
            {
                (LaserBridge.OnTime, LaserBridge.WarningTime, LaserBridge.OffTime, LaserBridge.CycleEnabled) = (on, warn, off, cyc);
                if (a) UnityEngine.Object.Destroy(a);
                if (b) UnityEngine.Object.Destroy(b);
                // Lets the destroys take effect before the next test.
                GameHost.RunFrames(GameHost.Step);
            }
        }
    }
}
