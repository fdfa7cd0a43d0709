/*
 * Runs the compound three-support plan, in which a prep leg moves before the direct leg's step,
 * and its retries. InitializeThreeCompound snapshots the first main pose and the supports.
 * RestoreThreeInitialCandidate and StartThreePrepCandidate rewind to that snapshot before
 * selecting a leg, so each retry starts from the same state. RetryThreeCandidate steps through the
 * fallbacks: a compound prep taken from a parsed hinge failure, a second direct variant, then a
 * stationary prep-only candidate. PlanThreeWorkUnit sends work to prep planning until the prep is
 * planned.
 */
using System;
using UnityEngine;
using Obruchnik.Technical;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion
{
    internal bool BodyThreeSupportCompound => threeCompound;
    internal int BodyThreeSupportPrepLeg => threeCompoundPrepLeg;
    internal int BodyThreeSupportWitnessLeg => threeCompoundWitnessLeg;
    internal int BodyThreeSupportCompoundOffers { get; private set; }
    internal int BodyThreeSupportCompoundPlans { get; private set; }
    internal int BodyThreeSupportPrepLandings { get; private set; }
    internal string BodyThreeSupportCompoundFailure { get; private set; }

    /// <summary>
    /// Clears the compound flags and sets both the prep and witness legs to -1, meaning none.
    /// </summary>
    private void ResetThreeCompound()
    {
        threeCompoundEligible = threeCompound = threeCompoundAttempted =
            threeStationaryCandidate = false;
        threeCompoundPrepPlanned = threeCompoundPrepLanded =
            threeCompoundMacroPublished = threeCompoundPrepOnly = false;
        threeCompoundPrepLeg = threeCompoundWitnessLeg = -1;
    }

    /// <summary>
    /// Pose buffers are reallocated when missing or sized differently from the rig. The compound is
    /// eligible only when the witness and limiter legs lie in 0..3 and differ, and the limiter
    /// becomes the prep leg.
    /// </summary>
    private void InitializeThreeCompound(int directLeg, int witnessLeg, int limiterLeg)
    {
        ResetThreeCompound();
        if (threeCompoundInitial == null || threeCompoundInitial.native.Length != Rig.NativeWorld.Length ||
            threeCompoundInitial.position.Length != Rig.bindings.Length)
        {
            threeCompoundInitial = NewThreePose();
            threePrep = new ThreePose[4];
            for (int i = 0; i < 4; i++) threePrep[i] = NewThreePose();
            threePrepPublished = new ThreePose[ThreeMainNodes];
            for (int i = 0; i < ThreeMainNodes; i++)
                threePrepPublished[i] = NewThreePose();
            threePrepExitMid = NewThreePose();
            threePrepExitEnd = NewThreePose();
        }
        CopyThree(threeMain[0], threeCompoundInitial);
        Array.Copy(threeSupports, threeCompoundSupports, 4);
        Array.Copy(threeSupportSoles, threeCompoundSoles, 4);
        threeCompoundDirectLeg = directLeg;
        threeCompoundWitnessLeg = witnessLeg;
        threeCompoundPrepLeg = limiterLeg;
        threeCompoundEligible = witnessLeg >= 0 && witnessLeg < 4 &&
            limiterLeg >= 0 && limiterLeg < 4 && witnessLeg != limiterLeg;
        BodyThreeSupportCompoundFailure = null;
    }

    private void ThreeSelectLeg(int leg)
    {
        threeLeg = leg;
        // The mask holds the other three legs: leg 2 gives 15 & ~4 = 11, binary 1011.
        threeMask = 15 & ~(1 << leg);
        threeOriginalFoot = threeSupports[leg];
        threeSole = threeSupportSoles[leg];
    }

    /// <summary>
    /// Rewinds the main pose and supports to the snapshot and clears all plan and exit progress.
    /// </summary>
    private void RestoreThreeInitialCandidate()
    {
        CopyThree(threeCompoundInitial, threeMain[0]);
        Array.Copy(threeCompoundSupports, threeSupports, 4);
        Array.Copy(threeCompoundSoles, threeSupportSoles, 4);
        ResetThreePrefixCandidate();
        threePlanEdge = threeExitNode = threeExitTarget = threeExitEdge = 0;
        threePlanningExits = false;
        threePrefixOffered = threeExitAttemptRejected = false;
    }

    /// <summary>
    /// Returns true when another candidate has been set up, and false when the retries are used up.
    /// </summary>
    private bool RetryThreeCandidate(string failure)
    {
        if (threeStationaryCandidate) return false;
        // A direct plan that failed on a body edge, with exactly this failure prefix plus one
        // character, switches to a compound. The final digit becomes the prep leg, so a suffix of
        // 3 picks leg 3, and the direct leg becomes the witness. A non-digit suffix falls outside
        // 0..3 and is ignored.
        if (!threeCompound && !threeCompoundAttempted &&
            threePlanEdge >= 2 &&
            threePlanEdge < 2 + threeBodyNodes &&
            failure != null && failure.Length ==
            "three-fit:authored-hinge-unreachable-".Length + 1 &&
            failure.StartsWith("three-fit:authored-hinge-unreachable-",
                StringComparison.Ordinal))
        {
            int prepLeg = failure[^1] - '0';
            if (prepLeg >= 0 && prepLeg < 4 && prepLeg != threeCompoundDirectLeg)
            {
                threeCompoundPrepLeg = prepLeg;
                threeCompoundWitnessLeg = threeCompoundDirectLeg;
                threeCompoundEligible = true;
            }
        }
        if (threeCompoundEligible && !threeCompoundAttempted)
        {
            StartThreePrepCandidate();
            return true;
        }
        if (threeCompound) BodyThreeSupportCompoundFailure = BodyThreeSupportFailure;
        // From the second variant on, a stationary prep-only candidate is tried on the direct leg,
        // but only with at least 30 fits left in the budget.
        if (++threeVariant >= 2)
        {
            if (threeFitLimit - BodyThreeSupportFits < 30)
                return false;
            threeStationaryCandidate = true;
            threeCompoundPrepLeg = threeCompoundDirectLeg;
            StartThreePrepCandidate();
            return true;
        }
        // The first variant retries the direct leg without a compound.
        threeCompound = threeCompoundPrepPlanned = false;
        RestoreThreeInitialCandidate();
        ThreeSelectLeg(threeCompoundDirectLeg);
        return true;
    }

    private void StartThreePrepCandidate()
    {
        threeCompoundAttempted = threeCompound = true;
        threeCompoundPrepPlanned = false;
        threePrepExitEdge = threePrepExitNode = threePrepPlanEdge = 0;
        RestoreThreeInitialCandidate();
        // Leg selection follows the restore, so the prep leg's original foot and sole come from
        // the snapshot.
        ThreeSelectLeg(threeCompoundPrepLeg);
        CopyThree(threeCompoundInitial, threePrep[0]);
        CopyThree(threeCompoundInitial, threePrepPublished[0]);
        threePrepOriginal = threeSupports[threeLeg];
        threePrepSole = threeSupportSoles[threeLeg];
        ++BodyThreeSupportCompoundOffers;
    }

    /// <summary>
    /// A stationary candidate is complete once its prep is proved alone. Otherwise exit planning
    /// must pass the last body node, after the prep is planned when a compound is in use.
    /// </summary>
    private bool ThreePlanningComplete => threeStationaryCandidate
        ? threeCompoundPrepOnly
        : ((!threeCompound || threeCompoundPrepPlanned) &&
           threePlanningExits && threeExitNode > threeBodyNodes);

    private bool StageThreePrepWithoutSuffix()
    {
        // Stages the prep alone, with the goal held at the origin, once a planned compound prep
        // has reached edge 5.
        if (!threeCompound || !threeCompoundPrepPlanned ||
            threePlanEdge < 5) return false;
        threeCompoundPrepOnly = true;
        threeGoal = threeOrigin;
        threePrefixCandidate = false;
        threeStagedPhase = ThreePhase.Prep;
        threeStagedQuarter = threeStagedEdge = 0;
        threeStaged = true;
        ++BodyThreeSupportPlans;
        ObruchnikDiagnostics.ThreeSupport(bridge, "compound-prep-only-proved");
        return true;
    }

    private bool PlanThreeWorkUnit(out string reason)
    {
        return threeCompound && !threeCompoundPrepPlanned
            ? PlanThreePrepUnit(out reason)
            : PlanThreeUnit(out reason);
    }
}
