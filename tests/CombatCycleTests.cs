/*
 * Drives ObruchnikCombatCycle purely through the times the tests pass in. A cycle is opened with
 * BeginLife, started with TryBegin, advanced by Tick with a CombatObservation, and read back
 * through its phase, its stamp, the Changed event and its hit records. The tests pin down which
 * begins are refused, how a stamp pairs a life number with an attack count, how repeated hits are
 * refused, and which phase each cancel reason leads to. The assembly attribute stops xUnit from
 * running the assembly's tests in parallel.
 */
using System.Collections.Generic;
using Obruchnik.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obruchnik.Tests;

// The rules of ObruchnikCombatCycle that every attack rests on.
public class CombatCycleTests
{
    /// <summary>
    /// Builds an observation with authority, readiness, a living target, clear geometry, four
    /// supports and, unless pose is false, a complete pose. The tests use it as the baseline under
    /// which a cycle runs through to Idle, and flip one field with a with-expression to force a
    /// cancel.
    /// </summary>
    static CombatObservation Clear(bool pose = true) => new() { Authority = true, Ready = true, TargetAlive = true, GeometryClear = true, PoseComplete = pose, FourSupports = true };
    /// <summary>
    /// Opens life 1 and starts one attack at now, with low choosing the low attack. The assertion
    /// makes a refused begin fail the test here, at setup, rather than surface later as a wrong
    /// phase.
    /// </summary>
    static ObruchnikCombatCycle Begun(bool low, double now = 0)
    {
        var cycle = new ObruchnikCombatCycle();
        cycle.BeginLife(1, now);
        Assert.True(cycle.TryBegin(new CombatIntent(7, low, false, 0, 0, 0, 0), now, true, true, true));
        return cycle;
    }

    [Fact]
    public void LowAttackRunsEveryPhaseInOrderAndEndsIdle()
    {
        var cycle = Begun(low: true);
        var seen = new List<CombatPhase>();
        // The handler is attached after Begun, so it records only the changes raised by the ticks
        // below.
        cycle.Changed += t => seen.Add(t.Phase);
        // Ticks every 0.05 s for 20 s, which is long enough for the whole low sequence to finish
        // and settle in Idle.
        for (double now = 0; now < 20; now += 0.05) cycle.Tick(now, Clear());
        Assert.Equal(new[] { CombatPhase.Warn, CombatPhase.Lower, CombatPhase.LowReady, CombatPhase.ThrustLeft, CombatPhase.RetractLeft,
            CombatPhase.ThrustRight, CombatPhase.RetractRight, CombatPhase.Recover, CombatPhase.Rise, CombatPhase.Cooldown, CombatPhase.Idle }, seen);
    }

    [Fact]
    public void EachCycleHasItsOwnStampAndLivesOnlyGrow()
    {
        var cycle = Begun(low: false);
        // A stamp pairs the life number with the attack count in that life, so the first attack of
        // life 1 is (1, 1) and the next one, begun once the cycle is Idle again, is (1, 2).
        var first = cycle.Stamp;
        Assert.Equal(new CombatStamp(1, 1), first);
        for (double now = 0; now < 10; now += 0.05) cycle.Tick(now, Clear());
        Assert.Equal(CombatPhase.Idle, cycle.Phase);
        Assert.True(cycle.TryBegin(new CombatIntent(7, false, false, 0, 0, 0, 0), 10, true, true, true));
        Assert.Equal(new CombatStamp(1, 2), cycle.Stamp);
        // Opening life 1 again on the same cycle throws rather than restarting the count.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => cycle.BeginLife(1, 11));
        // Refused begins: no authority, a second begin while running, a low attack without four supports.
        var fresh = new ObruchnikCombatCycle(); fresh.BeginLife(2, 0);
        Assert.False(fresh.TryBegin(new CombatIntent(7, false, false, 0, 0, 0, 0), 0, false, true, true));
        Assert.False(fresh.TryBegin(new CombatIntent(7, true, false, 0, 0, 0, 0), 0, true, true, false));
        // The cycle began stamp (1, 2) at time 10 and has not been ticked since, so it is still
        // running.
        Assert.False(cycle.TryBegin(new CombatIntent(7, false, false, 0, 0, 0, 0), 10, true, true, true));
    }

    [Fact]
    public void OnePlayerTakesOneHitOfEachKindPerStamp()
    {
        var cycle = Begun(low: true);
        double now = 0;
        while (cycle.Phase != CombatPhase.Lower) cycle.Tick(now += 0.05, Clear());
        // Damage is already armed once the cycle reaches Lower.
        Assert.True(cycle.DamageArmed);
        Assert.True(cycle.TryHit(cycle.Stamp, 3, CombatHitPhase.LoweringContact, now, true, out var hit));
        Assert.Equal(3, hit.Player);
        // A second lowering contact on player 3 under the same stamp is refused, and so is a
        // thrust hit on that player while still in Lower.
        Assert.False(cycle.TryHit(cycle.Stamp, 3, CombatHitPhase.LoweringContact, now, true, out _));
        Assert.False(cycle.TryHit(cycle.Stamp, 3, CombatHitPhase.ThrustHit, now, true, out _));
        // A stamp that is not the current one is refused, even for player 4, who has not been hit.
        Assert.False(cycle.TryHit(new CombatStamp(1, 9), 4, CombatHitPhase.LoweringContact, now, true, out _));
        while (cycle.Phase != CombatPhase.ThrustLeft) cycle.Tick(now += 0.05, Clear());
        // In ThrustLeft, player 3 can still take a thrust hit after the lowering contact. Once
        // that thrust hit is taken, an arm hit on the same player is refused.
        Assert.True(cycle.TryHit(cycle.Stamp, 3, CombatHitPhase.ThrustHit, now, true, out _));
        Assert.False(cycle.TryHit(cycle.Stamp, 3, CombatHitPhase.ArmHit, now, true, out _));
        // The lowering contact stays on record after the phase has moved on.
        Assert.True(cycle.HasHit(cycle.Stamp, 3, CombatHitPhase.LoweringContact));
    }

    [Fact]
    public void CancelReasonsChooseWhereTheCycleGoes()
    {
        var stunned = Begun(low: false);
        // A stun sends the cycle to Suppressed and disarms damage. Resuming then leads to
        // SafeReturn, not back into the attack.
        Assert.True(stunned.Cancel(CombatCancel.Stun, 0.1));
        Assert.Equal(CombatPhase.Suppressed, stunned.Phase);
        Assert.False(stunned.DamageArmed);
        Assert.True(stunned.ResumeAfterInterruption(0.2, true));
        Assert.Equal(CombatPhase.SafeReturn, stunned.Phase);

        var blocked = Begun(low: false);
        // No Cancel call is made here: a tick that observes blocked geometry cancels on its own
        // and records Obstruction.
        blocked.Tick(0.1, Clear() with { GeometryClear = false });
        Assert.Equal(CombatPhase.SafeReturn, blocked.Phase);
        Assert.Equal(CombatCancel.Obstruction, blocked.LastCancellation);

        var dying = Begun(low: true);
        Assert.True(dying.Cancel(CombatCancel.Death, 0.1));
        Assert.Equal(CombatPhase.Inactive, dying.Phase);

        var idle = new ObruchnikCombatCycle(); idle.BeginLife(1, 0);
        // Cancel returns false on a cycle that has no attack running.
        Assert.False(idle.Cancel(CombatCancel.TargetLost, 1));
        // Displacement over 5 cm cancels a running attack; the clock never runs backwards.
        var displaced = Begun(low: false);
        // A horizontal error of 0.06 is 6 cm, over the 5 cm limit.
        displaced.Tick(0.1, Clear() with { HorizontalError = 0.06f });
        Assert.Equal(CombatCancel.Displaced, displaced.LastCancellation);
        Assert.False(displaced.Cancel(CombatCancel.Stun, 0.05));
    }
}
