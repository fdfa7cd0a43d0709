/*
 * Plays creature sound cues through one positional AudioSource per lane, taking clips from a bank
 * keyed by sound id. PlayCue refuses unconfirmed, unknown or repeated id-and-token pairs and
 * rotates clip variants per sound. A warning cue stops the reaction, body and loop lanes, blocks
 * them for 0.75 seconds and ducks feet and body meanwhile. Bind turns a reaction controller's
 * events into cues, and disabling stops every lane and unhooks.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Obruchnik.Animations;

namespace Obruchnik.Technical;

[Serializable]
public sealed class ObruchnikSound
{
    public string id, lane; // body/feet/reaction/weapon/impact/physical/warning/loop
    public AudioClip[] clips;
    public bool loop;
    /// <summary>
    /// gain is multiplied by masterGain, and distance becomes the source's maxDistance.
    /// </summary>
    public float gain = 0.5f, distance = 10f;
}

public sealed class ObruchnikAudioBank : ScriptableObject
{
    public ObruchnikSound[] sounds;
    public ObruchnikLaughMarkers[] laughMarkers;
    public ObruchnikSound Find(string id) { foreach (var sound in sounds) if (sound.id == id) return sound; return null; }
}

[Serializable]
public sealed class ObruchnikLaughMarkers { public float[] times; }

public sealed class ObruchnikAudioPresenter : MonoBehaviour
{
    private readonly Dictionary<string, AudioSource> voices = new();
    /// <summary>
    /// Next round-robin variant per sound id, used when a cue names no variant.
    /// </summary>
    private readonly Dictionary<string, int> next = new();
    /// <summary>
    /// Together with order, keeps the last 256 cue keys: the set answers duplicate checks and the
    /// queue evicts the oldest.
    /// </summary>
    private readonly HashSet<string> recent = new();
    private readonly Queue<string> order = new();
    private static readonly string[] lanes = { "body", "feet", "reaction", "warning", "weapon", "impact", "physical", "loop" };
    private readonly Dictionary<string, float> baseGain = new();
    private readonly Dictionary<string, string> current = new();
    [Range(0f, 1f)] public float masterGain = 0.65f;
    public ObruchnikAudioBank bank; public ObruchnikOrganicReactionPlayer reactionPlayer;
    private ObruchnikReactionController reactions;
    private float warningUntil;
    private int reactionSerial;
    public int Starts { get; private set; }
    public int Rejected { get; private set; }

    // Test seams only.
    public Func<string, AudioSource> VoiceFactory;
    public Action<ObruchnikSound, int, AudioSource, float> NativePlay;
    public event Action<string, int> Started;
    public bool WarningActive => Time.unscaledTime < warningUntil;

    public AudioSource Voice(string lane) => voices.TryGetValue(lane, out var source) && source ? source : null;

    public string Current(string lane) => current.TryGetValue(lane, out var value) ? value : null;
    private void Awake()
    {
        // If a test factory is assigned before Awake, voices are created lazily on first use
        // instead.
        if (VoiceFactory == null) EnsureVoices();
    }
    private void OnEnable()
    {
        if (reactionPlayer) Bind(reactionPlayer.Controller);
    }

    private void EnsureVoices()
    {
        foreach (var lane in lanes) EnsureVoice(lane);
    }

    private AudioSource EnsureVoice(string lane)
    {
        // A destroyed source fails Unity's bool check and is replaced.
        if (voices.TryGetValue(lane, out var existing) && existing) return existing;
        AudioSource source;
        if (VoiceFactory != null) source = VoiceFactory(lane);
        else
        {
            var voice = new GameObject("SFX." + lane);
            voice.transform.SetParent(transform, false);
            source = voice.AddComponent<AudioSource>();
        }
        if (source == null) throw new InvalidOperationException("Audio voice factory returned no source: " + lane);
        source.playOnAwake = false;
        source.spatialBlend = 1f; source.dopplerLevel = 0f; source.minDistance = 1.5f;
        source.rolloffMode = AudioRolloffMode.Custom;
        // Full volume through the first eighth of maxDistance, 0.35 at half, silent at
        // maxDistance.
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(.125f, 1f), new Keyframe(.5f, .35f), new Keyframe(1f, 0f)));
        source.priority = lane == "warning" ? 16
            : lane == "reaction" ? 80
            : 180; // lower numeric priority wins
        // A new source drops the stale base gain and current id so ducking and Current do not
        // refer to the old voice.
        voices[lane] = source; baseGain.Remove(lane); current.Remove(lane);
        return source;
    }

    private bool Remember(string key)
    {
        if (string.IsNullOrEmpty(key) || !recent.Add(key)) return false;
        order.Enqueue(key);
        while (order.Count > 256) recent.Remove(order.Dequeue());
        return true;
    }

    public bool PlayCue(string id, string eventToken, int variant = -1, bool confirmed = true)
    {
        var sound = bank ? bank.Find(id) : null;
        // While a warning is active, reaction, body and loop cues are refused outright rather than
        // ducked, and every refusal counts in Rejected.
        if (!isActiveAndEnabled || !confirmed || string.IsNullOrEmpty(eventToken) || sound == null ||
            sound.clips == null || sound.clips.Length == 0 || Array.IndexOf(lanes, sound.lane) < 0 ||
            (sound.lane == "reaction" || sound.lane == "body" || sound.lane == "loop") && WarningActive)
        {
            Rejected++; return false;
        }
        // A given id and event token plays only once, so a repeated event does not restart the
        // sound.
        if (!Remember(id + ":" + eventToken)) { Rejected++; return false; }
        // The stored counter is used and advanced, so three clips cycle 0, 1, 2, 0, and an
        // explicit variant 4 wraps to clip 1.
        if (variant < 0) { next.TryGetValue(id, out variant); next[id] = (variant + 1) % sound.clips.Length; }
        variant = ((variant % sound.clips.Length) + sound.clips.Length) % sound.clips.Length;
        if (sound.lane == "warning")
        {
            // The window uses unscaled time, so a zero time scale does not stretch it.
            StopLane("reaction"); StopLane("body"); StopLane("loop");
            warningUntil = Time.unscaledTime + .75f;
        }
        var src = EnsureVoice(sound.lane);
        src.Stop(); src.clip = sound.clips[variant]; src.loop = sound.loop; src.maxDistance = sound.distance;
        src.pitch = 1f; src.volume = sound.gain * masterGain; baseGain[sound.lane] = src.volume;
        current[sound.lane] = id;
        if (NativePlay != null)
            NativePlay(sound, variant, src, src.volume);
        else
            src.Play();
        Starts++;
        Started?.Invoke(id, variant);
        // Ducking applies at once rather than waiting for the next Update.
        ApplyDuck();
        return true;
    }

    private void ApplyDuck()
    {
        foreach (var voice in voices)
            if (voice.Value && baseGain.TryGetValue(voice.Key, out var gain))
                voice.Value.volume = gain * (WarningActive && (voice.Key == "feet" || voice.Key == "body") ? .18f : 1f);
    }

    private void Update() => ApplyDuck();
    public void StopLane(string lane)
    {
        if (voices.TryGetValue(lane, out var source) && source)
        {
            source.Stop(); source.loop = false; source.clip = null;
        }
        current.Remove(lane);
    }
    /// <summary>Stop SFX only when an attack is cancelled; an already released claw event owns its own state.</summary>
    public void CancelAttack()
    {
        warningUntil = 0f;
        StopLane("warning");
        StopLane("weapon");
        ApplyDuck();
    }
    public void StopAll()
    {
        warningUntil = 0f;
        foreach (var voice in voices)
            if (voice.Value) { voice.Value.Stop(); voice.Value.loop = false; voice.Value.clip = null; }
        current.Clear();
    }
    public void Interrupt() => StopAll();

    public void Bind(ObruchnikReactionController controller)
    {
        // Unbinding first keeps handlers from attaching twice and stops the previous controller's
        // reaction sound.
        Unbind();
        reactions = controller;
        if (reactions != null)
        {
            // Float marker times are widened to double per laugh type.
            if (bank && bank.laughMarkers != null && bank.laughMarkers.Length == 3)
            {
                var markers = new double[3][];
                for (int type = 0; type < 3; type++)
                {
                    markers[type] = new double[bank.laughMarkers[type].times.Length];
                    for (int index = 0; index < markers[type].Length; index++) markers[type][index] = bank.laughMarkers[type].times[index];
                }
                reactions.ConfigureLaughMarkers(markers);
            }
            reactions.Cue += OnReactionCue;
            reactions.Changed += OnReactionChanged;
        }
    }

    public void Unbind()
    {
        if (reactions != null)
        {
            reactions.Cue -= OnReactionCue;
            reactions.Changed -= OnReactionChanged;
            reactions = null;
        }
        StopLane("reaction");
    }

    private void OnReactionChanged(FaceReaction reaction)
    {
        // A fresh serial makes each warning a new token, so repeats are not rejected as
        // duplicates.
        if (reaction == FaceReaction.Warn) PlayCue("tension", "reaction-warning-" + ++reactionSerial);
    }

    private void OnReactionCue(string cue)
    {
        if (cue == "ReactionAudioStop") { StopLane("reaction"); return; }
        if (cue == "Notice") PlayCue("notice", "notice-" + ++reactionSerial);
        // The text after the ten-character prefix is the variant, so KillLaugh:2 plays the third
        // clip, wrapped by the clip count.
        if (cue.StartsWith("KillLaugh:") && int.TryParse(cue.Substring(10), out int type))
            PlayCue("kill_laugh", "kill-reaction-" + ++reactionSerial, type);
    }

    /// <summary>
    /// OnEnable rebinds to the reaction player's controller after this unbinding.
    /// </summary>
    private void OnDisable() { StopAll(); Unbind(); }
    private void OnDestroy() { Unbind(); }
}
