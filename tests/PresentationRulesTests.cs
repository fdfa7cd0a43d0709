/*
 * Drives the peer-side presentation types with hand-built network frames. ObruchnikNetEventGate
 * decides for each effect sequence whether it plays. ObruchnikPresentationQueue bounds pending
 * cues and filters them against a frame on Take. ObruchnikWarningCueGate remembers one triple, and
 * ObruchnikPoseTimeline keeps recent snapshots to sample. Cue's defaults of life 1, cycle 3 and
 * transition 4 match Frame's, so a default cue fits a default frame and each case changes one
 * value to make a cue fall out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obruchnik.Runtime;
using Xunit;

namespace Obruchnik.Tests;

// What a peer plays and shows of the host's creature: effect order, the host's cue queue, the warning's
// play-once edge, and the pose history it interpolates.
public class PresentationRulesTests
{
    static ObruchnikNetFrame Frame(long life = 1, double sent = 1, byte flags = 1, byte physical = 0, CombatPhase phase = CombatPhase.Warn, long cycle = 3, long transition = 4, long effects = 0)
    {
        var f = new ObruchnikNetFrame { View = 5, Life = life, Sequence = 1, Sent = sent, Flags = flags, Physical = physical, Phase = phase, Cycle = cycle, Transition = transition, Effects = effects };
        f.Root[6] = 1; f.Volume[6] = 1; f.Volume[7] = f.Volume[8] = f.Volume[9] = 1;
        for (var i = 0; i < ObruchnikNetProtocol.Nodes; i++) f.Joints[i * 7 + 6] = 1;
        return f;
    }
    static ObruchnikNetSnapshot Snap(long life = 1, double sent = 1, byte flags = 1, byte physical = 0, long effects = 0) =>
        ObruchnikNetSnapshot.Capture(Frame(life, sent, flags, physical, effects: effects));
    static ObruchnikPendingCue Cue(string id, string lane = null, long life = 1, long cycle = 3, long transition = 4, bool warn = false, bool effect = false) =>
        new() { Id = id, Lane = lane, Life = life, Cycle = cycle, Transition = transition, Warn = warn, Effect = effect };

    [Fact]
    public void EffectsPlayOnlyInOrderWithinTheBaselinedLifeAndWhileFresh()
    {
        var gate = new ObruchnikNetEventGate(); var current = Snap(effects: 4);
        // Before Baseline the gate accepts nothing, not even the sequence that follows.
        Assert.False(gate.Accept(current, 1, 5, 1, 1));
        gate.Baseline(current);
        // After baselining a snapshot with effects 4, sequence 4 is old and 5 is next; 5 plays
        // once and its repeat is refused.
        Assert.False(gate.Accept(current, 1, 4, 1, 1));
        Assert.True(gate.Accept(current, 1, 5, 1, 1));
        Assert.False(gate.Accept(current, 1, 5, 1, 1));
        // With sequence 6, a last argument of 3.01, a fourth argument of 1.3, an inactive frame or
        // a frame of another life each refuse it. None of these refusals uses up 6, which still
        // plays with the last argument at exactly 3.
        Assert.False(gate.Accept(current, 1, 6, 1, 3.01));
        Assert.False(gate.Accept(current, 1, 6, 1.3, 1));
        Assert.False(gate.Accept(Snap(flags: 0), 1, 6, 1, 1));
        Assert.False(gate.Accept(Snap(life: 2), 2, 6, 1, 1));
        Assert.True(gate.Accept(current, 1, 6, 1, 3));
        // A new life's baseline starts its own sequence.
        var next = Snap(life: 2); gate.Baseline(next);
        // Sequence 1 plays because the new baseline's effects count is 0.
        Assert.True(gate.Accept(next, 2, 1, 1, 1));
    }

    [Fact]
    public void FullQueueAdmitsOnlyAWarningOrDeathAndMalformedCuesNever()
    {
        var queue = new ObruchnikPresentationQueue();
        // The || chain stops at the first accepted push, so false means that null, an empty id, a
        // 65-character id and life 0 were all refused.
        Assert.False(queue.Push(null) || queue.Push(Cue("")) || queue.Push(Cue(new string('a', 65))) || queue.Push(Cue("hurt", life: 0)));
        Assert.False(queue.Push(new ObruchnikPendingCue { Id = "contact", Life = 1, Effect = true, X = float.NaN }));
        // 64 pushes fill the queue and a plain cue is then refused. A warning-lane cue is admitted
        // and leaves Count at 1, so the full queue was emptied to take it; a death cue is admitted
        // the same way.
        for (var i = 0; i < 64; i++) Assert.True(queue.Push(Cue("step")));
        Assert.False(queue.Push(Cue("hurt")));
        Assert.True(queue.Push(Cue("tension", "warning")));
        Assert.Equal(1, queue.Count);
        for (var i = 0; i < 63; i++) queue.Push(Cue("step"));
        Assert.True(queue.Push(Cue("death")));
        Assert.Equal(1, queue.Count);
    }

    [Fact]
    public void QueueSendsOnlyCuesThatStillFitTheFinalFrame()
    {
        // Pushes every cue, then drains with Take against one frame and returns the sent ids in
        // order.
        static string[] Taken(ObruchnikNetFrame frame, params ObruchnikPendingCue[] cues)
        {
            var queue = new ObruchnikPresentationQueue(); var taken = new List<string>();
            foreach (var cue in cues) queue.Push(cue);
            while (queue.Take(frame, out var cue)) taken.Add(cue.Id);
            return taken.ToArray();
        }
        // Another life, or a combat cue of another cycle or transition, is dropped.
        Assert.Equal(new[] { "tension", "hurt" }, Taken(Frame(), Cue("old", life: 2), Cue("lower_warn", "warning", cycle: 2, warn: true),
            Cue("thrust", "weapon", transition: 3), Cue("tension", "warning", warn: true), Cue("hurt")));
        // A warning after the Warn phase is dropped, a weapon cue of the same transition is not.
        Assert.Equal(new[] { "thrust" }, Taken(Frame(phase: CombatPhase.Lower), Cue("tension", "warning", warn: true), Cue("thrust", "weapon")));
        // Steps stop once the body leaves its movement state; a dead body keeps only its death cue.
        Assert.Equal(new[] { "contact" }, Taken(Frame(physical: 2), Cue("step", effect: true), Cue("contact", effect: true)));
        // Flags 5 still send death; with flags 0 not even death goes out.
        Assert.Equal(new[] { "death" }, Taken(Frame(flags: 5), Cue("contact", effect: true), Cue("hurt"), Cue("death")));
        Assert.Empty(Taken(Frame(flags: 0), Cue("death")));
        // An invalid final frame sends nothing and keeps the queue.
        var kept = new ObruchnikPresentationQueue(); kept.Push(Cue("hurt"));
        Assert.False(kept.Take(Frame(life: 0), out _));
        Assert.Equal(1, kept.Count);
    }

    [Fact]
    public void WarningPlaysOnceForEachExactTransition()
    {
        var gate = new ObruchnikWarningCueGate();
        // (0,0,0) and (1,0,1) are refused as firsts.
        Assert.False(gate.First(0, 0, 0) || gate.First(1, 0, 1));
        Assert.True(gate.First(1, 2, 3));
        Assert.True(gate.Seen(1, 2, 3));
        Assert.False(gate.First(1, 2, 3));
        // A new transition counts as first and replaces the remembered triple, so (1,2,3) is no
        // longer seen: the gate holds one triple.
        Assert.True(gate.First(1, 2, 4));
        Assert.False(gate.Seen(1, 2, 3));
    }

    [Fact]
    public void TimelineSamplesBetweenTheFramesAroundTheTargetAndClampsAtTheEnds()
    {
        var timeline = new ObruchnikPoseTimeline();
        // Sampling an empty timeline throws.
        Assert.Throws<InvalidOperationException>(() => timeline.Sample(1, out _, out _, out _));
        foreach (var sent in new[] { 1.0, 1.1, 1.2 }) timeline.Push(Snap(sent: sent), false);
        (double, double, float) At(double target) { timeline.Sample(target, out var a, out var b, out var blend); return (a.Sent, b.Sent, (float)Math.Round(blend, 3)); }
        // With frames at 1.0, 1.1 and 1.2, a target of 1.15 lies halfway between 1.1 and 1.2,
        // giving blend .5. A target on a frame takes that frame first with blend 0. A target
        // before the first frame clamps to (1.0, 1.1, 0), and one past the last gives the last
        // frame twice. Rounding hides floating error in the blend.
        Assert.Equal((1.1, 1.2, .5f), At(1.15));
        Assert.Equal((1.1, 1.2, 0f), At(1.1));
        Assert.Equal((1.0, 1.1, 0f), At(.5));
        Assert.Equal((1.2, 1.2, 0f), At(2));
    }

    [Fact]
    public void TimelineRestartsAtEveryDiscontinuityAndKeepsTheNewestEight()
    {
        // Sampling at time 0 clamps to the oldest snapshot kept.
        ObruchnikNetSnapshot Oldest(ObruchnikPoseTimeline timeline) { timeline.Sample(0, out var a, out _, out _); return a; }
        // A life change, a physical change from 0 to 3, and a push marked as baseline each drop
        // the older snapshot.
        foreach (var (next, baseline) in new[] { (Snap(life: 2, sent: 2), false), (Snap(physical: 3, sent: 2), false), (Snap(sent: 2), true) })
        {
            var timeline = new ObruchnikPoseTimeline();
            timeline.Push(Snap(), false); timeline.Push(next, baseline);
            Assert.Same(next, Oldest(timeline));
        }
        var afterInactive = new ObruchnikPoseTimeline(); var resumed = Snap(sent: 2);
        // An inactive frame also breaks the history, so the resumed snapshot becomes the oldest.
        afterInactive.Push(Snap(flags: 0), false); afterInactive.Push(resumed, false);
        Assert.Same(resumed, Oldest(afterInactive));
        var full = new ObruchnikPoseTimeline();
        foreach (var sent in Enumerable.Range(1, 10)) full.Push(Snap(sent: sent), false);
        // Ten pushes with sent 1 to 10 keep 3 to 10, which is eight snapshots.
        Assert.Equal(3, Oldest(full).Sent);
    }
}
