/*
 * Declares a ten-value enum of physical pose states, with no logic.
 */
namespace Obruchnik.Technical;

public enum PhysicalPoseState
{
    Ready, StunEnter, Stunned, Held, Fall, Land, GetUp, StunExit, Disabled, Dead
}
