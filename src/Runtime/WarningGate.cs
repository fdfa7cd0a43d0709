/*
 * Decides when a combat warning, network effect or cue may go ahead. The warning gate collects one
 * acknowledgement per peer within four seconds, then waits 0.75 s after the latest one. The event
 * gate accepts only strictly increasing effect sequences for a baselined life. The presentation
 * queue holds up to 64 cues and drops stale ones against the final frame on Take, while the cue
 * gate reports the first sighting of each life, cycle and transition triple.
 */
using System;
using System.Collections.Generic;
namespace Obruchnik.Runtime;

/// <summary>Actor-local two-boundary unanimity; peers must acknowledge final life/cycle/transition warning.</summary>
public sealed class ObruchnikWarningGate
{
    const double AckTimeoutSeconds = 4;
    /// <summary>
    /// NaN marks a peer that has not acknowledged yet; otherwise the value is the acknowledgement
    /// time.
    /// </summary>
    readonly Dictionary<int, double> peers = new Dictionary<int, double>();
    long life, cycle, transition;
    double began;
    bool open;
    /// <summary>
    /// Replaces any earlier warning. Actor ids of zero or below are skipped and duplicate ids
    /// collapse into one entry.
    /// </summary>
    public void Begin(long life, long cycle, long transition, IEnumerable<int> actors, double now)
    {
        if (life <= 0 || cycle <= 0 || transition <= 0 || !ObruchnikNetProtocol.Finite(now) || now < 0) throw new ArgumentException("Invalid warning identity");
        this.life = life; this.cycle = cycle; this.transition = transition; began = now; peers.Clear();
        foreach (var actor in actors) if (actor > 0) peers[actor] = double.NaN;
        open = true;
    }
    public void Cancel() { open = false; peers.Clear(); }
    public bool Acknowledge(int actor, long life, long cycle, long transition, double now)
    {
        // Each listed peer can acknowledge once, only for the same life, cycle and transition, and
        // only within four seconds of Begin.
        if (!open || this.life != life || this.cycle != cycle || this.transition != transition || !peers.TryGetValue(actor, out var acknowledged) || !double.IsNaN(acknowledged) || !ObruchnikNetProtocol.Finite(now) || now < began || now - began >= AckTimeoutSeconds) return false;
        peers[actor] = now;
        return true;
    }
    /// <summary>
    /// True only while the gate is open, the timeout has passed and at least one peer is still
    /// missing.
    /// </summary>
    public bool Expired(double now) => open && ObruchnikNetProtocol.Finite(now) && now - began >= AckTimeoutSeconds && HasMissing();
    public bool Ready(double now)
    {
        if (!open || !ObruchnikNetProtocol.Finite(now) || now < began) return false;
        var earliest = began;
        foreach (var value in peers.Values) { if (double.IsNaN(value)) return false; earliest = Math.Max(earliest, value); }
        // For example, with Begin at 10 and acknowledgements at 10.5 and 11.2, Ready turns true at
        // 11.95. With no peers it waits 0.75 s after Begin.
        return now - earliest >= 0.75;
    }
    bool HasMissing() { foreach (var value in peers.Values) if (double.IsNaN(value)) return true; return false; }
}

/// <summary>Current proven-alive effect identities. Warning handshake never shares this monotone command sequence.</summary>
public sealed class ObruchnikNetEventGate
{
    /// <summary>
    /// Both start at zero, so Accept refuses everything until Baseline has been called with a frame
    /// of the same life.
    /// </summary>
    long life, sequence;
    public void Baseline(ObruchnikNetSnapshot frame) { life = frame.Life; sequence = frame.Effects; }
    public bool Accept(ObruchnikNetSnapshot current, long life, long sequence, double sent, double now)
    {
        // Sequence must exceed the last accepted one, and sent may be at most 0.25 s ahead of now
        // or 2 s behind it.
        if (current == null || !current.Active || current.Life != life || this.life != life || sequence <= this.sequence || !ObruchnikNetProtocol.Finite(sent) || !ObruchnikNetProtocol.Finite(now) || sent > now + 0.25 || now - sent > 2) return false;
        this.sequence = sequence;
        return true;
    }
}

/// <summary>Immutable configured cue identity; consumers enforce local play-once semantics.</summary>
public sealed class ObruchnikPendingCue
{
    public string Id;
    public string Lane;
    public int Variant;
    /// <summary>
    /// Position is checked for finiteness only when Effect is set.
    /// </summary>
    public float X, Y, Z;
    public bool Effect;
    public bool Warn;
    public long Life;
    public long Cycle;
    public long Transition;
}

/// <summary>Bounded newest-warning/fatal-causal queue. The final tick revalidates receiving-life truth before presentation.</summary>
public sealed class ObruchnikPresentationQueue
{
    readonly Queue<ObruchnikPendingCue> queue = new Queue<ObruchnikPendingCue>();
    public int Count => queue.Count;
    public bool Push(ObruchnikPendingCue cue)
    {
        // Ids must be 1 to 64 characters long and Life must be positive.
        if (cue == null || cue.Id == null || cue.Id.Length == 0 || cue.Id.Length > 64 || cue.Life <= 0 || (cue.Effect && (!ObruchnikNetProtocol.Finite(cue.X) || !ObruchnikNetProtocol.Finite(cue.Y) || !ObruchnikNetProtocol.Finite(cue.Z)))) return false;
        if (queue.Count >= 64)
        {
            // Telegraph is reconstructible from timeline; death is the highest presentation priority.
            if (cue.Lane == "warning" || cue.Id == "death") queue.Clear();
            else return false;
        }
        queue.Enqueue(cue); return true;
    }
    public void Clear() => queue.Clear();
    /// <summary>
    /// Dequeues and discards stale cues until one still matches the final frame, so the rejected
    /// cues are lost, not kept for later.
    /// </summary>
    public bool Take(ObruchnikNetFrame finalFrame, out ObruchnikPendingCue cue)
    {
        cue = null;
        if (!ObruchnikNetProtocol.Valid(finalFrame)) return false;
        while (queue.Count > 0)
        {
            var candidate = queue.Dequeue();
            // Effect cues die when the final frame is dead; step cues also die whenever the
            // physical state is nonzero.
            var effectDead = candidate.Effect && ((finalFrame.Flags & 4) != 0 || (candidate.Id == "step" && finalFrame.Physical != 0));
            // Non-effect cues are dropped while the actor is dead unless they are death. Warning
            // and weapon lanes also need the same cycle and transition, and Warn cues need the
            // Warn phase.
            var current = candidate.Life == finalFrame.Life && finalFrame.Active && !effectDead &&
                (candidate.Effect || (!(candidate.Id != "death" && (finalFrame.Flags & 4) != 0) &&
                // Loud warning is rhythm evidence, never queued across cycle/live/authority boundaries or after transition exit.
                !((candidate.Lane == "warning" || candidate.Lane == "weapon") && (candidate.Cycle != finalFrame.Cycle ||
                    candidate.Transition != finalFrame.Transition || (candidate.Warn && finalFrame.Phase != CombatPhase.Warn)))));
            if (current) { cue = candidate; return true; }
        }
        return false;
    }
}

/// <summary>View-scoped exact transition edge for configured repeat semantics.</summary>
public sealed class ObruchnikWarningCueGate
{
    /// <summary>
    /// Zero at first, and First rejects non-positive values, so the initial state never matches a
    /// real triple.
    /// </summary>
    long life, cycle, transition;
    public bool Seen(long life, long cycle, long transition) => this.life == life && this.cycle == cycle && this.transition == transition;
    /// <summary>
    /// Returns true once for each new triple; the triple is then remembered until a different one
    /// arrives.
    /// </summary>
    public bool First(long life, long cycle, long transition)
    {
        if (life <= 0 || cycle <= 0 || transition <= 0 || Seen(life, cycle, transition)) return false;
        this.life = life; this.cycle = cycle; this.transition = transition;
        return true;
    }
}
