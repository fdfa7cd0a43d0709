/*
 * Declares two enums of named values and a plain struct holding two string IDs and three flags; no
 * logic lives here.
 */
using BepInEx;
using UnityEngine;

namespace Obruchnik.Animations;

public enum FaceReaction
{
    None,Idle,Notice,Investigate,TargetLost,Warn,KillLaugh
}

public struct KillConfirmation
{
    public string VictimLifeId;
    public string KillerInstanceId;
    public bool Authoritative;
    public bool ConfirmedDeath;
    public bool Disconnected;
}

public enum ReactionInterrupt
{
    None,
    Attack,Stun,Grab,Death,Despawn,LevelChange
}
