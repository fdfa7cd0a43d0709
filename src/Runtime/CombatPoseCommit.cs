/*
 * Declares three plain enums: five commit outcomes, three pose variants and six preparation
 * stages, with no logic attached.
 */
using UnityEngine;
using Obruchnik.Animations;

namespace Obruchnik.Runtime;

public enum CombatPoseCommit
{
    Rejected,
    NeedsSubdivision,
    AwaitingPhysicalStep,
    Committed,
    CommittedAwaitingTumble
}

public enum CombatPoseVariant
{
    HighPlayer,
    HighHeld,
    Low
}

public enum CombatPreparation
{
    Preparing,
    Prepared,
    Previewing,
    Checked,
    Rejected,
    Disposed
}
