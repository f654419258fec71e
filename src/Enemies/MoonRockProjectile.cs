using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;
using Unity.Netcode;

namespace Apollo11Mod.Enemies;

/// <summary>
/// A thrown rock on a ballistic arc from one point to another. A direct hit in flight damages the
/// local player; landing (or crossing terrain) plays an impact sound, deals falloff damage nearby
/// and shakes the camera.
/// </summary>
public class MoonRockProjectile : MonoBehaviour
{
    private Vector3 from, to, vel, spin;
    private float flight, t;
    private bool done, hitLocal;
    private AudioClip impact;
    private AudioMixerGroup mixer;

    public void Launch(Vector3 a, Vector3 b, float time, AudioClip impactClip, AudioMixerGroup grp)
    {
        // Flight time is floored at 0.5 s so a zero or tiny time can't blow up the velocity
        // division below.
        from = a; to = b; flight = Mathf.Max(0.5f, time); impact = impactClip; mixer = grp;
        Vector3 g = new Vector3(0f, -6.3765f, 0f);
        // Solves the arc so it lands exactly on b after flight seconds: b = a + vel*flight +
        // 0.5*g*flight². With a 10 m drop and flight 2 s, vel.y = (-10 + 12.753)/2 ≈ 1.38.
        vel = ((b - a) - 0.5f * g * flight * flight) / flight;
        spin = Random.insideUnitSphere * 180f;
        // Backstop: the rock is destroyed 4 s after its planned landing even if Impact never runs.
        Destroy(gameObject, flight + 4f);
    }

    private void Update()
    {
        if (done) return;
        t += Time.deltaTime;
        // Must match the gravity used in Launch, or the rock will miss its target point.
        Vector3 g = new Vector3(0f, -6.3765f, 0f);
        Vector3 prev = transform.position;
        Vector3 ballistic = from + vel * t + 0.5f * g * t * t; // where it's heading this frame
        transform.position = ballistic;
        transform.Rotate(spin * Time.deltaTime);

        // Direct hit on the local player while in flight (once).
        PlayerControllerB lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // The hitLocal latch limits direct-hit damage to once per rock; the check aims at chest
        // height, 1 m above the feet.
        if (!hitLocal && lp != null && !lp.isPlayerDead && lp.isPlayerControlled && !lp.isInsideFactory
            && Vector3.Distance(ballistic, lp.transform.position + Vector3.up * 1f) < 1.2f)
        {
            hitLocal = true;
            lp.DamagePlayer(MoonRockSettings.ThrowDamage, true, true, CauseOfDeath.Crushing, 0, false, (ballistic - prev).normalized * 15f);
        }

        // Terrain: if we cross something, land there instead of finishing the flight.
        bool hitWall = false;
        // Terrain checks are skipped for the first 0.3 s so the rock doesn't land on the geometry
        // it was thrown from.
        if (t > 0.30f)
        {
            hitWall = Physics.Linecast(prev, ballistic, out _, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }
        if (t >= flight || hitWall) Impact(ballistic, lp);
    }

    private void Impact(Vector3 pos, PlayerControllerB lp)
    {
        done = true;
        // The impact sound plays from its own root object so it outlives the rock.
        GameObject sfxObj = new GameObject("MoonRockImpactSFX");
        AudioSource src = sfxObj.AddComponent<AudioSource>();
        src.transform.position = pos;
        src.spatialBlend = 1f;
        src.maxDistance = 70f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.outputAudioMixerGroup = mixer;
        if (impact != null)
        {
            src.pitch = Random.Range(0.85f, 1.1f);
            src.PlayOneShot(impact, MoonRockSettings.Volume);
        }
        // Tracked so the round cleanup reclaims it.
        MoonRockCleanup.TrackLoose(sfxObj);
        Destroy(sfxObj, 3f);

        if (lp != null && !lp.isPlayerDead && lp.isPlayerControlled && !lp.isInsideFactory)
        {
            float d = Vector3.Distance(pos, lp.transform.position);
            // A player already struck in flight takes no extra splash damage.
            if (!hitLocal && d < MoonRockSettings.ImpactRadius)
            {
                // Damage falls off linearly from full at the centre to 40% at the radius edge,
                // with at least 1. At ThrowDamage 30 halfway out: 30*0.7 = 21.
                int splashDamage = Mathf.Max(1, Mathf.RoundToInt(MoonRockSettings.ThrowDamage * Mathf.Lerp(1f, 0.4f, d / MoonRockSettings.ImpactRadius)));
                lp.DamagePlayer(splashDamage, true, true, CauseOfDeath.Crushing, 0, false, (lp.transform.position - pos).normalized * 10f + Vector3.up * 5f);
            }
            // Within 6 m this uses Big and from 6 to 14 m Small.
            if (d < 14f && HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(d < 6f ? ScreenShakeType.Big : ScreenShakeType.Small);
        }

        // Sit at the impact point briefly, then go away.
        transform.position = pos + Vector3.up * 0.3f;
        Destroy(gameObject, 4f);
    }
}
