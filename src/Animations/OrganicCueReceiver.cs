/*
 * Plays controller-selected face reaction clips as an overlay on a rig, and forwards non-empty
 * animation event strings through the cue receiver. The player owns one controller, created
 * lazily, and relays its cues. Each LateUpdate ticks the controller, samples the active clip at
 * its elapsed time, then restores the non-face rig transforms so that only face transforms keep
 * the clip pose. The face pose is captured when an overlay begins and put back when the clip goes
 * away. The public methods turn gameplay signals into controller calls.
 */
using System;
using UnityEngine;

namespace Obruchnik.Animations;
public sealed class ObruchnikOrganicCueReceiver : MonoBehaviour
{
    public event Action<string> Cue;
    public void OnAnimationCue(string cue) { if (!string.IsNullOrEmpty(cue)) Cue?.Invoke(cue); }
}
/// <summary>
/// Order 1000 makes LateUpdate run after scripts with default order, so the overlay is written
/// last.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class ObruchnikOrganicReactionPlayer : MonoBehaviour
{
    public event Action<string> Cue; public GameObject animationRoot; public Transform[] rigTransforms, faceTransforms;
    public AnimationClip idle, notice, investigate, targetlost, warn, killlaugh; public AnimationClip[] killlaughVariants;
    /// <summary>
    /// When PoseHeldByLocomotion returns true, sampling is skipped and the overlay is dropped
    /// without restoring the face.
    /// </summary>
    public bool preserveFacePositions; internal Func<bool> PoseHeldByLocomotion;
    private ObruchnikReactionController controller; private Vector3[] baseFacePosition, positions, scales; private Quaternion[] baseFaceRotation, rotations;
    private bool[] faceMask; private bool overlayActive;
    /// <summary>
    /// Reading Controller before Initialize creates one with a fallback id built from the Unity
    /// instance id, after which Initialize throws.
    /// </summary>
    public ObruchnikReactionController Controller { get { if (controller == null) Initialize("technical:" + GetInstanceID()); return controller; } }
    public void Initialize(string instanceId) { if (controller != null) throw new InvalidOperationException("Initialize once, before signals"); controller = new(instanceId); controller.Cue += s => Cue?.Invoke(s); }
    /// <summary>
    /// The variant clip is used only with exactly three variants and a non-null selected slot;
    /// otherwise the single killlaugh clip is used. None yields null.
    /// </summary>
    private AnimationClip Clip(FaceReaction r) { switch (r) { case FaceReaction.Idle: return idle; case FaceReaction.Notice: return notice; case FaceReaction.Investigate: return investigate; case FaceReaction.TargetLost: return targetlost; case FaceReaction.Warn: return warn; case FaceReaction.KillLaugh: return killlaughVariants != null && killlaughVariants.Length == 3 && killlaughVariants[Controller.LaughVariant] ? killlaughVariants[Controller.LaughVariant] : killlaugh; default: return null; } }
    /// <summary>
    /// Reallocated only when the rig count changes; faceMask marks rig entries that are also face
    /// transforms.
    /// </summary>
    private void Buffers() { if (positions != null && positions.Length == rigTransforms.Length) return; positions = new Vector3[rigTransforms.Length]; rotations = new Quaternion[rigTransforms.Length]; scales = new Vector3[rigTransforms.Length]; faceMask = new bool[rigTransforms.Length]; for (int i = 0; i < rigTransforms.Length; i++) faceMask[i] = Array.IndexOf(faceTransforms, rigTransforms[i]) >= 0; baseFacePosition = new Vector3[faceTransforms.Length]; baseFaceRotation = new Quaternion[faceTransforms.Length]; }
    public void Sample(double now)
    {
        // Ticking first lets a reaction that just expired yield a null clip and clear the overlay
        // in the same frame.
        Controller.Tick(now); if (PoseHeldByLocomotion?.Invoke() == true) { overlayActive = false; return; }
        // The base face pose is captured before the first sample, so ClearOverlay restores the
        // pre-reaction pose, not the clip pose.
        var clip = Clip(Controller.Active); if (!clip) { ClearOverlay(); return; } Buffers(); if (!overlayActive) { for (int i = 0; i < faceTransforms.Length; i++) { baseFacePosition[i] = faceTransforms[i].localPosition; baseFaceRotation[i] = faceTransforms[i].localRotation; } overlayActive = true; }
        // The whole rig is snapshotted because SampleAnimation writes every transform the clip
        // animates.
        for (int i = 0; i < rigTransforms.Length; i++) { positions[i] = rigTransforms[i].localPosition; rotations[i] = rigTransforms[i].localRotation; scales[i] = rigTransforms[i].localScale; }
        clip.SampleAnimation(animationRoot, (float)Controller.Elapsed(now));
        // Non-face transforms are fully restored; face transforms keep the clip's rotation and
        // scale, and its position unless preserveFacePositions is set.
        for (int i = 0; i < rigTransforms.Length; i++) { if (!faceMask[i] || preserveFacePositions) rigTransforms[i].localPosition = positions[i]; if (!faceMask[i]) { rigTransforms[i].localRotation = rotations[i]; rigTransforms[i].localScale = scales[i]; } }
    }
    private void ClearOverlay()
    {
        // The flag is cleared even while locomotion holds the pose, and in that case the face is
        // not restored.
        if (!overlayActive) return; overlayActive = false; if (PoseHeldByLocomotion?.Invoke() == true) return;
        for (int i = 0; i < faceTransforms.Length; i++) { if (!preserveFacePositions) faceTransforms[i].localPosition = baseFacePosition[i]; faceTransforms[i].localRotation = baseFaceRotation[i]; }
    }
    /// <summary>
    /// Disabling interrupts with Despawn, which suppresses the controller until
    /// ReadyAfterInterrupt.
    /// </summary>
    private void LateUpdate() => Sample(Time.timeAsDouble); private void OnDisable() { controller?.Interrupt(ReactionInterrupt.Despawn); ClearOverlay(); }
    public void Notice(double now) => Controller.React(FaceReaction.Notice, now);
    public void InvestigateNoise(double now) => Controller.React(FaceReaction.Investigate, now);
    public void TargetLost(double now) => Controller.React(FaceReaction.TargetLost, now);
    public bool ConfirmKill(KillConfirmation value, double now) => Controller.ConfirmKill(value, now);
    /// <summary>
    /// Clears the overlay at once when priority stopped the reaction, instead of waiting for the
    /// next LateUpdate.
    /// </summary>
    public void WeaponState(bool safe, bool priority, double now) { Controller.SetCombat(safe, priority, now); if (priority && Controller.Active == FaceReaction.None) ClearOverlay(); }
    public void Warning(double now) => Controller.Warning(now);
    public void Interrupt(ReactionInterrupt reason) { Controller.Interrupt(reason); ClearOverlay(); }
    [ContextMenu("Technical/Notice")] private void PreviewNotice() => Notice(Time.timeAsDouble);
    [ContextMenu("Technical/Noise")] private void PreviewNoise() => InvestigateNoise(Time.timeAsDouble);
    [ContextMenu("Technical/Target lost")] private void PreviewLost() => TargetLost(Time.timeAsDouble);
}
