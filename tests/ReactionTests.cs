/*
 * Tests ObruchnikReactionController through its public calls, each given the current time, and
 * through its Cue event. Controller collects the event into a list so that tests compare the exact
 * order of cues. Kill builds a confirmation that passes every check for the controller's instance
 * "me", and each refused case changes one field with a with expression. The tests cover one laugh
 * per life with its pulses, how combat priority and warnings hold or drop a laugh, interrupt
 * suppression, and which reactions React may start.
 */
using System;
using System.Collections.Generic;
using Obruchnik.Animations;
using Xunit;

namespace Obruchnik.Tests;

// The face-reaction rules under the kill laugh (job 4) and the creature's reactions.
public class ReactionTests
{
    static ObruchnikReactionController Controller(List<string> cues)
    {
        var controller = new ObruchnikReactionController("me"); controller.Cue += cues.Add; return controller;
    }
    static KillConfirmation Kill(string life) => new() { VictimLifeId = life, KillerInstanceId = "me", Authoritative = true, ConfirmedDeath = true };

    [Fact]
    public void ConfirmedKillLaughsOncePerLifeWithItsPulses()
    {
        var cues = new List<string>();
        var reactions = Controller(cues);
        // Each refused confirmation differs from an accepted one in one field: not authoritative,
        // death not confirmed, disconnected, another killer, or an empty life id.
        var refused = new[] { Kill("life-1") with { Authoritative = false }, Kill("life-1") with { ConfirmedDeath = false },
            Kill("life-1") with { Disconnected = true }, Kill("life-1") with { KillerInstanceId = "other" }, Kill("") };
        foreach (var kill in refused) Assert.False(reactions.ConfirmKill(kill, 0));
        Assert.True(reactions.ConfirmKill(Kill("life-3"), 0));
        // A second confirmation of the same life is refused.
        Assert.False(reactions.ConfirmKill(Kill("life-3"), 0));
        Assert.Equal(FaceReaction.KillLaugh, reactions.Active);
        Assert.Equal(2, reactions.LaughVariant); // FNV-1a of "life-3" modulo 3
        // A laugh is not replaced by another reaction; a long frame catches up every passed pulse once.
        Assert.False(reactions.React(FaceReaction.Notice, .1));
        // Tick is given the time rather than a step, and by 1.8 the laugh has run out.
        reactions.Tick(.5); reactions.Tick(.5); reactions.Tick(1.8);
        Assert.Equal(new[] { "KillLaugh:2", "LaughPulse:0", "LaughPulse:1", "LaughPulse:2", "LaughPulse:3", "ReactionAudioStop" }, cues);
        Assert.Equal(FaceReaction.None, reactions.Active);
        // Configured markers replace the defaults for the chosen variant, and are refused when not rising within 1.8 s.
        reactions.ConfigureLaughMarkers(new[] { new[] { .1 }, new[] { .2 }, new[] { .3, 1.7 } });
        // Both refusals leave the accepted markers in place: equal values are not rising, and 1.8
        // is not within 1.8 s.
        Assert.Throws<ArgumentException>(() => reactions.ConfigureLaughMarkers(new[] { new[] { .1 }, new[] { .2 }, new[] { .3, .3 } }));
        Assert.Throws<ArgumentException>(() => reactions.ConfigureLaughMarkers(new[] { new[] { .1 }, new[] { .2 }, new[] { 1.8 } }));
        cues.Clear();
        Assert.True(reactions.ConfirmKill(Kill("c"), 2));
        // The kill at time 2 picks variant 2, whose markers are .3 and 1.7. At 2.35 only .3 has
        // passed, so one pulse plays and the laugh goes on.
        reactions.Tick(2.35);
        Assert.Equal(new[] { "KillLaugh:2", "LaughPulse:0" }, cues);
    }

    [Fact]
    public void CombatPriorityHoldsTheLaughAndAWarningDropsIt()
    {
        var cues = new List<string>();
        var reactions = Controller(cues);
        // SetCombat(false, true, …) holds the laugh: the kills are accepted but nothing is shown,
        // and Notice is refused.
        reactions.SetCombat(false, true, 0);
        Assert.True(reactions.ConfirmKill(Kill("life-1"), 0));
        Assert.True(reactions.ConfirmKill(Kill("life-2"), 0));
        Assert.Equal(FaceReaction.None, reactions.Active);
        Assert.False(reactions.React(FaceReaction.Notice, 0));
        reactions.SetCombat(true, false, 1);
        Assert.Equal(FaceReaction.KillLaugh, reactions.Active);
        reactions.Tick(3); // the second kill never laughs
        Assert.Equal(FaceReaction.None, reactions.Active);

        reactions.SetCombat(false, true, 4);
        Assert.True(reactions.ConfirmKill(Kill("life-3"), 4));
        // The warning arrives while the laugh is still pending.
        reactions.Warning(4.1);
        reactions.SetCombat(false, true, 4.2); // combat priority keeps a warning running
        Assert.Equal(FaceReaction.Warn, reactions.Active);
        reactions.SetCombat(true, false, 5); // the warning dropped the pending laugh
        Assert.Equal(FaceReaction.Warn, reactions.Active);
    }

    [Fact]
    public void InterruptReasonsSuppressUntilReady()
    {
        var reactions = Controller(new List<string>());
        Assert.True(reactions.React(FaceReaction.Idle, 0));
        // Stun stops the reaction. Until ReadyAfterInterrupt, it then refuses kills, refuses
        // reactions even with combat released, and ignores warnings.
        reactions.Interrupt(ReactionInterrupt.Stun);
        Assert.Equal(FaceReaction.None, reactions.Active);
        Assert.False(reactions.ConfirmKill(Kill("life-1"), 0));
        reactions.SetCombat(true, false, 0);
        Assert.False(reactions.React(FaceReaction.Notice, 0));
        reactions.Warning(0);
        Assert.Equal(FaceReaction.None, reactions.Active);
        reactions.ReadyAfterInterrupt(1);
        Assert.True(reactions.React(FaceReaction.Notice, 1));
        // Without a reason the reaction stops and combat priority holds, but nothing is suppressed.
        reactions.Interrupt(ReactionInterrupt.None);
        Assert.Equal(FaceReaction.None, reactions.Active);
        Assert.False(reactions.React(FaceReaction.Notice, 2));
        reactions.SetCombat(true, false, 2);
        Assert.True(reactions.React(FaceReaction.Notice, 2));
    }

    [Fact]
    public void ReactRefusesWhatOnlyItsOwnSignalsStartAndIdleOverAnother()
    {
        var cues = new List<string>();
        var reactions = Controller(cues);
        // None, KillLaugh and Warn are refused here; only ConfirmKill and Warning start the latter
        // two.
        foreach (var r in new[] { FaceReaction.None, FaceReaction.KillLaugh, FaceReaction.Warn }) Assert.False(reactions.React(r, 0));
        reactions.SetCombat(false, false, 0);
        // Notice needs SetCombat with its first flag true.
        Assert.False(reactions.React(FaceReaction.Notice, 0));
        reactions.SetCombat(true, false, 0);
        Assert.True(reactions.React(FaceReaction.Notice, 0));
        // Idle cannot replace Notice, but Investigate can; replacing it adds ReactionAudioStop
        // after Notice and no cue of its own.
        Assert.False(reactions.React(FaceReaction.Idle, .1));
        Assert.True(reactions.React(FaceReaction.Investigate, .2));
        Assert.Equal(new[] { "Notice", "ReactionAudioStop" }, cues);
        // By 2.2 Investigate has ended, so Idle may start with nothing active.
        reactions.Tick(2.2);
        Assert.Equal(FaceReaction.None, reactions.Active);
        Assert.True(reactions.React(FaceReaction.Idle, 2.3));
    }
}
