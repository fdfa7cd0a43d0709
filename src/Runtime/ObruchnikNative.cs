namespace Obruchnik.Runtime;

/// <summary>
/// Top-level states of the creature's behaviour.
/// </summary>
public enum MindState {Idle,Roam,Investigate,Chase,Search,Leave,Suspended,Dead}
public enum ObruchnikSweepKind {Clear,Contact,Uncertain}
/// <summary>
/// Whether a path to a target was queried, and what it answered.
/// </summary>
public enum AiRouteStatus {NotChecked,Reachable,Unreachable}
/// <summary>
/// Who moves the body while combat runs. Navigation keeps the gait; FullBody and BrakeForDrop are 1
/// and 2, which the navigation adapter matches as one range.
/// </summary>
public enum CombatMotionControl {Navigation,FullBody,BrakeForDrop,ArmsOverGait,StopWithGait,FaceTarget,FaceMovementWindup,StrikeFixedPose,AfterAttackDelay}

/// <summary>
/// What the behaviour logic sees of one target on each update.
/// </summary>
public struct AiObservation
{
    public int id;
    public bool alive;
    public bool visible;
    public bool reachable;
    public bool grabProvoked;
    public AiPoint position;
    public AiRouteStatus route;
}

/// <summary>
/// Steps of a combat move, with a thrust and a retract for each side.
/// </summary>
public enum CombatPhase
{
    Inactive,
    Idle,
    Prepare,
    Warn,
    Lower,
    LowReady,
    ThrustLeft,
    RetractLeft,
    ThrustRight,
    RetractRight,
    Recover,
    Rise,
    Cooldown,
    SafeReturn,
    Suppressed
}

/// <summary>
/// Reason a combat move ended early. None means it was not cancelled.
/// </summary>
public enum CombatCancel
{
    None,
    Requested,
    TargetLost,
    Obstruction,
    Displaced,
    Stun,
    Grab,
    Freeze,
    Death,
    Despawn,
    LevelChange,
    AuthorityLost
}

/// <summary>
/// World state checked on each combat step. Interruption carries any cancel reason.
/// </summary>
public struct CombatObservation
{
    public bool Authority;
    public bool Ready;
    public bool TargetAlive;
    public bool GeometryClear;
    public bool PoseComplete;
    public bool FourSupports;
    public bool Moving;
    public float HorizontalError;
    public float YawError;
    public CombatCancel Interruption;
}
