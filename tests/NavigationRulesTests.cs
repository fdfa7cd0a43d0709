using System.Linq;
using Obruchnik.Runtime;
using Xunit;

namespace Obruchnik.Tests;

// The bookkeeping that navigation's recoveries, detours, door pushes and capsule steps rest on.
public class NavigationRulesTests
{
    static AiPoint P(float x, float z = 0, float y = 0) => new(x, y, z);

    [Fact]
    public void RecoveryIsTriedOncePerRegionUntilTheBodyHasLeftItSideways()
    {
        var budget = new ObruchnikRecoveryBudget();
        Assert.True(budget.TryAttempt(P(0)));
        Assert.False(budget.TryAttempt(P(2.9f, 0, 5)));
        Assert.True(budget.TryAttempt(P(5)));
        // Settling down does not release a region; 12 m away sideways does.
        budget.Observe(P(0, 0, -20));
        Assert.False(budget.TryAttempt(P(0)));
        budget.Observe(P(13));
        Assert.True(budget.TryAttempt(P(0)));
        Assert.False(budget.TryAttempt(P(5, 1)));
        Assert.False(budget.TryAttempt(P(float.NaN)));
        // Eight regions at most; a position that is not finite releases none.
        var full = new ObruchnikRecoveryBudget();
        Assert.All(Enumerable.Range(0, 8), i => Assert.True(full.TryAttempt(P(i * 4))));
        full.Observe(P(float.NaN));
        Assert.False(full.TryAttempt(P(100)));
        full.Reset();
        Assert.True(full.TryAttempt(P(0)));
    }

    [Fact]
    public void DetourIsNotRepeatedToTheSameEndNorAlongAFailedDirectionFor12Seconds()
    {
        var memory = new ObruchnikDetourMemory();
        memory.Remember(0, P(0), P(1), false);
        Assert.False(memory.Allows(1, P(5, 5), P(1.1f, 0, 0.1f)));
        Assert.True(memory.Allows(1, P(0), P(2, .3f)));
        Assert.True(memory.Allows(12, P(5, 5), P(1.1f)));
        // A failed one also bars directions within 30 degrees from within 0.4 m of its start.
        memory.Remember(0, P(0), P(1), true);
        Assert.False(memory.Allows(1, P(.3f), P(2.3f, .5f)));
        Assert.True(memory.Allows(1, P(.3f), P(2.3f, 2)));
        Assert.True(memory.Allows(1, P(.5f), P(2.5f, .5f)));
        // It keeps the last 32.
        memory.Reset();
        for (var i = 0; i < 33; i++) memory.Remember(0, P(0, i), P(100, i), false);
        Assert.True(memory.Allows(1, P(50), P(100)));
        Assert.False(memory.Allows(1, P(50), P(100, 1)));
    }

    [Fact]
    public void DetourExpiresWithoutSteadyProgressUnlessThePoseIsHeld()
    {
        var stalled = new ObruchnikDetourProgress(); stalled.Begin(0, 3);
        Assert.False(stalled.Expired(.3, .03f, false));
        Assert.True(stalled.Expired(.41, .034f, false));
        var gaining = new ObruchnikDetourProgress(); gaining.Begin(0, 3);
        Assert.False(gaining.Expired(.3, .04f, false));
        Assert.False(gaining.Expired(.65, .05f, false));
        Assert.True(gaining.Expired(.75, .05f, false));
        // A held pose stops the clock, and letting go restarts it; the deadline holds regardless.
        var held = new ObruchnikDetourProgress(); held.Begin(0, 3);
        Assert.False(held.Expired(2, 0, true));
        Assert.False(held.Expired(2.1, 0, false));
        Assert.False(held.Expired(2.4, 0, false));
        Assert.True(held.Expired(2.6, 0, false));
        Assert.True(held.Expired(3, 1, true));
    }

    [Fact]
    public void DoorPushWorksWhileTheDoorOpensAndAsksOnceForABreakAfterItStops()
    {
        var door = new ObruchnikDoorProgress();
        door.BeginAttempt(1, 20, 0);
        Assert.True(door.Working(1, 1.4));
        Assert.False(door.Working(1, 1.5) || door.Working(2, 0));
        // A later begin changes nothing; 3 degrees further open, either way, is progress.
        door.BeginAttempt(1, 50, 1);
        Assert.False(door.Observe(1, 22.9f, 1));
        Assert.True(door.Observe(1, -23, 1));
        Assert.False(door.CanRequestBreak(1, 2.4));
        Assert.True(door.CanRequestBreak(1, 2.5));
        door.RetryOpening(1, 2.5);
        Assert.False(door.TryRequestBreak(1, 3.9));
        Assert.True(door.TryRequestBreak(1, 4));
        Assert.False(door.TryRequestBreak(1, 9));
        door.RetryOpening(1, 9);
        Assert.False(door.Working(1, 9));
        // Angles that are not finite count as closed and are no progress; unknown doors none either.
        door.BeginAttempt(3, float.NaN, 0);
        Assert.False(door.Observe(3, float.NaN, .1));
        Assert.True(door.Observe(3, 3, .1));
        Assert.False(door.Observe(4, 90, .1));
        door.Reset();
        Assert.False(door.Working(3, .2));
    }

    [Fact]
    public void CapsuleFootStepsOncePerStanceAndLandsOnTravelOrOnTime()
    {
        var foot = new ObruchnikCapsuleFootPhase();
        Assert.False(foot.Begin(.2f));
        foot.ObserveStance(true);
        Assert.True(foot.Begin(.2f));
        foot.ObserveStance(true);
        Assert.False(foot.Advance(.1f, .02f, true));
        Assert.Equal(.5f, foot.Progress, 4);
        Assert.True(foot.Advance(.1f, .02f, true));
        Assert.Equal((false, 1f), (foot.InFlight, foot.Progress));
        // Stance seen in flight does not arm the next step.
        Assert.False(foot.Begin(.2f));
        // A body that stops still lands the foot within 0.18 s.
        foot.ObserveStance(true); foot.Begin(10);
        Assert.False(foot.Advance(0, .06f, false));
        Assert.False(foot.Advance(0, .06f, false));
        Assert.True(foot.Advance(0, .06f, false));
        // A rejected step waits for stance again.
        foot.ObserveStance(true); foot.Begin(1); foot.Reject();
        Assert.True(foot.Rejected && !foot.InFlight && !foot.CanBegin);
        foot.ObserveStance(true);
        Assert.True(!foot.Rejected && foot.CanBegin);
        Assert.Equal((0f, 0f, .13f), (ObruchnikCapsuleFootPhase.Lift(0), ObruchnikCapsuleFootPhase.Lift(1), ObruchnikCapsuleFootPhase.Lift(.5f)));
    }

    [Fact]
    public void LandingFrameIsTheNextContactOfTheLegInTheLoop()
    {
        // The last entry closes the loop and repeats the first; a landing past it lies in the next loop.
        int[] contacts = { 1, 2, 2, 1 };
        Assert.Equal(3, ObruchnikCapsuleFootPhase.LandingFrame(contacts, 1, 1));
        Assert.Equal(3, ObruchnikCapsuleFootPhase.LandingFrame(contacts, 0, 1));
        Assert.Equal(4, ObruchnikCapsuleFootPhase.LandingFrame(contacts, 2, 2));
        Assert.Equal(-1, ObruchnikCapsuleFootPhase.LandingFrame(contacts, 0, 4));
        Assert.Equal(-1, ObruchnikCapsuleFootPhase.LandingFrame(new[] { 1 }, 0, 1));
    }
}
