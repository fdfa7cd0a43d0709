/*
 * Drives ObruchnikMind through scripted ticks and checks its state, target and destination after
 * each one. Fresh resets a mind at time 0 at the origin. See builds one observed player. Tick
 * passes the origin as the body's position, true as the fourth argument and false for both
 * suspended and dead, so only tests that call mind.Tick directly move the body or change those
 * flags. Chasing returns a mind already chasing one target from time 0, asserting that first. The
 * last test instead runs a whole Creature and reads the mind through its navigation.
 */
using System.Collections.Generic;
using Obruchnik.Runtime;
using UnityEngine;
using Xunit;

namespace Obruchnik.Tests;

// ObruchnikMind, the behaviour state machine the navigation adapter ticks: whom it chases, when it searches,
// investigates, roams, gives up, leaves, stays suspended or dead.
public class MindTests
{
    /// <summary>
    /// Serves as both the reset point and the body's position in Tick, so every distance to an
    /// observation is measured from (0,0,0).
    /// </summary>
    static readonly AiPoint Origin = new(0, 0, 0);
    /// <summary>
    /// The defaults describe a living, visible, reachable, non-grabbing player. z defaults to 0, so
    /// most targets lie on the x axis and Destination.x reads back the observation's x.
    /// </summary>
    static AiObservation See(int id, float x, float z = 0, bool visible = true, bool grab = false, bool alive = true, AiRouteStatus route = AiRouteStatus.Reachable) =>
        new() { id = id, alive = alive, visible = visible, grabProvoked = grab, position = new AiPoint(x, 0, z), route = route };
    /// <summary>
    /// The reset at time 0 is what the timed tests count from, such as the 8 s search and the 4 s
    /// replans.
    /// </summary>
    static ObruchnikMind Fresh() { var mind = new ObruchnikMind(); mind.Reset(0, Origin); return mind; }
    static void Tick(ObruchnikMind mind, double now, params AiObservation[] seen) => mind.Tick(now, Origin, seen, true, false, false);
    /// <summary>
    /// Asserts the chase before handing the mind on, so a later failure cannot come from a chase
    /// that never started.
    /// </summary>
    static ObruchnikMind Chasing(AiObservation target) { var mind = Fresh(); Tick(mind, 0, target); Assert.Equal((MindState.Chase, target.id), (mind.State, mind.Target)); return mind; }

    [Fact]
    public void NearestVisibleReachablePlayerIsChasedAndTiesGoToTheLowerId()
    {
        var mind = Fresh();
        // Nearer ones that are hidden, unreachable, unchecked, dead, without id or not finite are passed over.
        Tick(mind, 0, See(5, 5), See(2, 1, visible: false), See(3, 1, route: AiRouteStatus.Unreachable), See(8, 1, route: AiRouteStatus.NotChecked),
            See(4, 1, alive: false), See(0, 1), See(9, float.NaN), See(6, 0, 3));
        // Only id 5 at 5 m and id 6 at 3 m are eligible, so 6 wins and the destination takes its z
        // of 3.
        Assert.Equal((MindState.Chase, 6, 3f), (mind.State, mind.Target, mind.Destination.z));
        Assert.True(mind.HasDestination && mind.TargetVisible);
        // Ids 9 and 7 are both 3 m away on opposite sides. Both list orders are tried so that the
        // result cannot depend on order, and 7 wins as the lower id.
        foreach (var order in new[] { new[] { See(9, 3), See(7, -3) }, new[] { See(7, -3), See(9, 3) } })
        {
            var tie = Fresh(); Tick(tie, 0, order);
            Assert.Equal(7, tie.Target);
        }
    }

    [Fact]
    public void GrabbingPlayerIsChasedOverANearerVisibleOne()
    {
        var mind = Chasing(See(6, 2));
        // A grabber that cannot be reached is no target.
        Tick(mind, 1, See(6, 2), See(4, 3, visible: false, grab: true, route: AiRouteStatus.Unreachable));
        Assert.Equal(6, mind.Target);
        // The first reachable grabber in the list wins, seen or not, and its place becomes the goal.
        Tick(mind, 2, See(6, 2), See(5, 8, visible: false, grab: true), See(3, 4, grab: true));
        // Grabber 5 comes before grabber 3, so it is chosen although 3 is visible and 6 is nearer.
        // The goal takes its x of 8.
        Assert.Equal((MindState.Chase, 5, 8f), (mind.State, mind.Target, mind.Destination.x));
        // The chosen grabber was observed hidden, so the mind reports no sight of its target.
        Assert.False(mind.TargetVisible);
        // Once it lets go it stays the target, though hidden, while the nearer player is in sight.
        Tick(mind, 3, See(6, 2), See(5, 8, visible: false));
        Assert.Equal((MindState.Chase, 5), (mind.State, mind.Target));
    }

    [Fact]
    public void TargetThatIsGoneDeadOrHiddenTooLongIsSearchedForWhereLastSeen()
    {
        // An empty list and a dead target both count as gone, and each case runs on its own fresh
        // chasing mind.
        foreach (var gone in new[] { new AiObservation[0], new[] { See(6, 9, alive: false) } })
        {
            var mind = Chasing(See(6, 9)); Tick(mind, 1, gone);
            // The target id drops to 0, while the goal stays at x 9, where the target was seen at
            // time 0.
            Assert.Equal((MindState.Search, 0, 9f), (mind.State, mind.Target, mind.Destination.x));
            Assert.True(mind.HasDestination);
        }
        var hidden = Chasing(See(6, 9));
        // Hidden since 0, the target is still chased at 3.9 s and searched for at 4 s. The goal
        // stays at the last-seen 9, not at the hidden position 12.
        Tick(hidden, 3.9, See(6, 12, visible: false));
        Assert.Equal((MindState.Chase, 9f), (hidden.State, hidden.Destination.x));
        Tick(hidden, 4, See(6, 12, visible: false));
        Assert.Equal((MindState.Search, 9f), (hidden.State, hidden.Destination.x));
        // Reaching the last-seen place without sight of the target ends the chase at once.
        var reached = Chasing(See(6, 9));
        // The body stands at x 8.8, 0.2 m short of the last-seen point, and the test expects that
        // to count as arrival.
        reached.Tick(1, new AiPoint(8.8f, 0, 0), new[] { See(6, 12, visible: false) }, true, false, false);
        Assert.Equal(MindState.Search, reached.State);
    }

    [Fact]
    public void SearchEndsEightSecondsAfterTheLastGroundedMoveOrOnSight()
    {
        // Seeing the target dead and hidden at time 0 starts the search at once, so the eight
        // seconds below count from 0.
        ObruchnikMind Searching() { var mind = Chasing(See(6, 9)); Tick(mind, 0, See(6, 9, visible: false, alive: false)); Assert.Equal(MindState.Search, mind.State); return mind; }
        var still = Searching();
        Tick(still, 7.9); Assert.Equal(MindState.Search, still.State);
        // At 8 s the search ends and its goal is dropped as well.
        Tick(still, 8); Assert.Equal(MindState.Idle, still.State);
        Assert.False(still.HasDestination);
        // A 0.2 m move at 6 s holds the search to 14 s; the same move while the body is not supported does not.
        var moving = Searching(); var carried = Searching(); var moved = new AiPoint(.2f, 0, 0);
        moving.Tick(6, moved, new AiObservation[0], true, false, false);
        // With progressSupported false the same 0.2 m move is ignored, so this mind still ends its
        // search at 8 s.
        carried.Tick(6, moved, new AiObservation[0], true, false, false, progressSupported: false);
        Tick(carried, 8); Assert.Equal(MindState.Idle, carried.State);
        // Eight seconds after the move at 6 s is 14, so at 13.9 s it still searches and at 14 s it
        // goes idle.
        moving.Tick(13.9, moved, new AiObservation[0], true, false, false); Assert.Equal(MindState.Search, moving.State);
        moving.Tick(14, moved, new AiObservation[0], true, false, false); Assert.Equal(MindState.Idle, moving.State);
        // A player in sight turns the search straight back into a chase.
        var found = Searching(); Tick(found, 1, See(2, -3));
        Assert.Equal((MindState.Chase, 2), (found.State, found.Target));
    }

    [Fact]
    public void NoiseIsInvestigatedForEightSecondsOnlyFromCalmStates()
    {
        var mind = Fresh();
        // A noise at a NaN position is ignored and the mind stays idle.
        mind.Noise(0, new AiPoint(float.NaN, 0, 0));
        Assert.Equal(MindState.Idle, mind.State);
        mind.Noise(0, new AiPoint(3, 0, 0));
        // The first noise, at 3, dates from 0. The second, heard at 5, replaces it, moving the
        // goal to x 4 and its end to 13.
        Tick(mind, 5);
        mind.Noise(5, new AiPoint(4, 0, 0));
        Assert.Equal((MindState.Investigate, 4f), (mind.State, mind.Destination.x));
        // The newer noise counts from its own time; standing on the spot does not end it.
        mind.Tick(12.9, new AiPoint(4, 0, 0), new AiObservation[0], true, false, false);
        Assert.Equal(MindState.Investigate, mind.State);
        Tick(mind, 13); Assert.Equal(MindState.Idle, mind.State);
        // Roaming gives way to a noise; a chase does not.
        var roaming = Fresh(); roaming.Roam(new AiPoint(0, 0, 5)); roaming.Noise(0, new AiPoint(3, 0, 0));
        Assert.Equal(MindState.Investigate, roaming.State);
        var chasing = Chasing(See(6, 9)); chasing.Noise(1, new AiPoint(3, 0, 0));
        // The chase keeps the target's x of 9 rather than the noise at 3.
        Assert.Equal((MindState.Chase, 9f), (chasing.State, chasing.Destination.x));
    }

    [Fact]
    public void RoamStartsOnlyFromIdleAndEndsOnArrival()
    {
        var mind = Fresh();
        mind.Roam(new AiPoint(0, 0, 5));
        Assert.Equal((MindState.Roam, 5f), (mind.State, mind.Destination.z));
        // A second Roam while roaming is ignored, and the goal keeps z 5.
        mind.Roam(new AiPoint(0, 0, 9));
        Assert.Equal(5f, mind.Destination.z);
        // At z 4.8 the body is 0.2 m from the goal, which the test expects to count as arrival.
        // The mind goes idle and drops the goal.
        mind.Tick(1, new AiPoint(0, 0, 4.8f), new AiObservation[0], true, false, false);
        Assert.Equal(MindState.Idle, mind.State);
        Assert.False(mind.HasDestination);
    }

    [Fact]
    public void StalledGoalAsksForThreeReplansThenIsGivenUp()
    {
        // The target at z 10 stays visible and reachable while the body never leaves the origin,
        // so no progress is ever made.
        var mind = Chasing(See(6, 0, 10));
        var replans = new List<double>();
        // Ticks every 0.1 s for 16 s and records each time Replan is raised.
        for (var tick = 1; tick <= 160; tick++) { Tick(mind, tick / 10.0, See(6, 0, 10)); if (mind.Replan) replans.Add(tick / 10.0); }
        // One replan per 4 s without progress: at 4, 8 and 12 s. By 16 s the chase has been
        // dropped, and no fourth replan came.
        Assert.Equal(new[] { 4.0, 8.0, 12.0 }, replans);
        Assert.Equal(3, mind.Replans);
        Assert.Equal((MindState.Idle, 0), (mind.State, mind.Target));
        Assert.False(mind.HasDestination);
        // The next goal gets its own three replans.
        mind.Roam(new AiPoint(0, 0, 20));
        // The body still stands still, and by 20 s Replan is raised again for the roam goal, so
        // the count was reset for it.
        for (var tick = 161; tick <= 200; tick++) Tick(mind, tick / 10.0);
        Assert.True(mind.Replan);
        Assert.Equal(MindState.Roam, mind.State);
    }

    [Fact]
    public void OnlySteadyGroundedMovementOrAPlannedStepCountsAsProgress()
    {
        var mind = Chasing(See(6, 0, 10));
        // Ticks with the body at z and returns whether that tick raised Replan. planned and
        // supported feed the two optional flags.
        bool At(double now, float z, bool planned = false, bool supported = true)
        { mind.Tick(now, new AiPoint(0, 0, z), new[] { See(6, 0, 10) }, true, false, false, planned, supported); return mind.Replan; }
        // A shove of 0.6 m for one tick is no progress.
        At(3, .6f); At(3.1f, 0);
        // Nothing has counted since the chase began at 0, so the replan still falls at 4 s.
        Assert.True(At(4, 0));
        // 0.6 m held for 0.4 s is, and restarts the 4 s stall clock.
        At(5, .6f); At(5.4, .6f);
        // The 0.6 m held from 5 s to 5.4 s restarts the clock at 5.4, so the replan comes at 9.4
        // s, not 9.3 s.
        Assert.False(At(9.3, .6f));
        Assert.True(At(9.4, .6f));
        // Moving without support is not.
        At(10, 1.4f, supported: false); At(10.5, 1.4f, supported: false);
        // The unsupported move counts for nothing, so the clock runs on from 9.4 s and replans at
        // 13.4 s.
        Assert.True(At(13.4, 1.4f, supported: false));
        // A planned step is; a move out of footing recovery is not.
        At(14, 1.4f, planned: true);
        // The planned step at 14 s restarts the clock. The move to 2.2 after RecoveredFooting,
        // though held 0.5 s, does not, so the replan falls at 18 s, with none at 18.1 s.
        mind.RecoveredFooting(15, new AiPoint(0, 0, 2.2f));
        At(15, 2.2f); At(15.5, 2.2f);
        Assert.False(At(17.9, 2.2f));
        Assert.True(At(18, 2.2f));
        Assert.False(At(18.1, 2.2f));
    }

    [Fact]
    public void SuspensionDropsTheGoalAndResumesFromIdle()
    {
        var mind = Chasing(See(6, 9));
        // Suspension clears both the target and the goal.
        mind.Tick(1, Origin, new[] { See(6, 9) }, true, suspended: true, dead: false);
        Assert.Equal((MindState.Suspended, 0), (mind.State, mind.Target));
        Assert.False(mind.HasDestination);
        // Noise is ignored while suspended.
        mind.Noise(2, new AiPoint(3, 0, 0));
        Assert.Equal(MindState.Suspended, mind.State);
        // On the first tick without suspension the old target is listed but hidden, and the mind
        // stays idle rather than chasing it.
        Tick(mind, 3, See(6, 9, visible: false));
        Assert.Equal((MindState.Idle, 0), (mind.State, mind.Target));
        var back = Chasing(See(6, 9));
        back.Tick(1, Origin, new[] { See(6, 9) }, true, suspended: true, dead: false);
        // A target visible on the first tick after suspension is chased again.
        Tick(back, 2, See(6, 9));
        Assert.Equal((MindState.Chase, 6), (back.State, back.Target));
    }

    [Fact]
    public void DeathAndLeaveHoldUntilResetAndWithoutAuthorityNothingChanges()
    {
        var dead = Chasing(See(6, 9));
        dead.Tick(1, Origin, new[] { See(6, 9) }, true, false, dead: true);
        // After death, ticks, Leave and Noise all leave the state Dead.
        Tick(dead, 2, See(6, 9)); dead.Leave(); dead.Noise(3, new AiPoint(3, 0, 0));
        Assert.Equal((MindState.Dead, 0), (dead.State, dead.Target));
        Assert.False(dead.HasDestination);
        // Only Reset brings the mind back, and the next visible target is chased.
        dead.Reset(4, Origin); Tick(dead, 5, See(6, 9));
        Assert.Equal(MindState.Chase, dead.State);

        var leaving = Chasing(See(6, 9));
        leaving.Leave(); Tick(leaving, 1, See(6, 9)); leaving.Noise(2, new AiPoint(3, 0, 0));
        Assert.Equal((MindState.Leave, 0), (leaving.State, leaving.Target));
        Assert.False(leaving.HasDestination);

        var remote = Chasing(See(6, 9));
        // With the fourth argument false, the true suspended and dead flags and the empty list
        // change neither the state, the target nor the goal. Only TargetVisible now reads false.
        remote.Tick(9, Origin, new AiObservation[0], false, true, true);
        Assert.Equal((MindState.Chase, 6, 9f), (remote.State, remote.Target, remote.Destination.x));
        Assert.False(remote.TargetVisible);
    }

    [Fact]
    public void PositionThatIsNotFiniteDropsTheGoal()
    {
        var mind = Chasing(See(6, 9));
        // An infinite y in the body's position is enough to drop the chase and its goal.
        mind.Tick(1, new AiPoint(0, float.PositiveInfinity, 0), new[] { See(6, 9) }, true, false, false);
        Assert.Equal((MindState.Idle, 0), (mind.State, mind.Target));
        Assert.False(mind.HasDestination);
    }

    [Fact]
    public void IdleCreatureRoamsToAReachableLevelPoint()
    {
        using var creature = new Creature();
        // One room with a module and one path point at z 8, registered with the level generator,
        // gives the roam a single candidate.
        var room = creature.Scene.Add<RoomVolume>("Room"); room.Module = room.gameObject.AddComponent<Module>();
        var point = creature.Scene.Make("PathPoint", position: new Vector3(0, 0, 8)).AddComponent<LevelPoint>(); point.Room = room;
        LevelGenerator.Instance.LevelPathPoints.Add(point);
        creature.Spawn();
        var mind = creature.Navigation.Mind;
        // Ticks at most 400 times, stopping as soon as the mind roams.
        for (int i = 0; i < 400 && mind.State != MindState.Roam; i++) creature.Tick();
        Assert.Equal(MindState.Roam, mind.State);
        Assert.Equal(8f, mind.Destination.z, 1);
    }
}
