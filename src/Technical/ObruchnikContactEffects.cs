/*
 * Emits a fixed particle burst at a contact point from the system chosen by contact kind, and
 * toggles a spike trail; disabling stops and clears them all.
 */
using UnityEngine;

namespace Obruchnik.Technical;

public sealed class ObruchnikContactEffects : MonoBehaviour
{
    public ParticleSystem footDust, landingDust, boneDebris;
    public TrailRenderer spikeTrail;
    public event System.Action<string, Vector3> Emitted;
    public void Contact(string kind, Vector3 position) {
        // step emits 3 foot-dust particles, land emits 9 landing-dust particles, and any other
        // kind emits 6 debris particles. Nothing is raised when that system is missing.
        var source = kind == "step" ? footDust : kind == "land" ? landingDust : boneDebris;
        if (!source) return; source.transform.position = position; source.Emit(kind == "step" ? 3 : kind == "land" ? 9 : 6); Emitted?.Invoke(kind, position);
    }
    public void Trail(bool active) { if (spikeTrail) spikeTrail.emitting = active; }
    public void Clear() {
        foreach (var effect in new[] { footDust, landingDust, boneDebris })
            if (effect) effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (spikeTrail) { spikeTrail.emitting = false; spikeTrail.Clear(); }
    }
    private void OnDisable() => Clear();
}
