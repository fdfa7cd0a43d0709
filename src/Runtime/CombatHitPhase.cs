/*
 * Declares a three-value enum of hit phases, with no logic.
 */
namespace Obruchnik.Runtime;

public enum CombatHitPhase
{
    LoweringContact,
    ThrustHit,
    ArmHit
}
