/*
 * Gathers client-side timing and motion statistics for received snapshots and logs them as one
 * JSON line per window of about five seconds. Tick runs per frame: it flushes an expired window,
 * opens a new one, measures frame time and tracks snapshot age. Packet records decode time,
 * accepts or rejects, and the gaps and host movement between consecutive packets of one life.
 * Applied records apply time and jumps in the shown position. Flush writes and resets the window
 * totals, and Finish flushes and breaks the packet and shown-position chains.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using UnityEngine;
using BepInEx.Logging;
using Photon.Pun;

namespace Obruchnik.Runtime;

internal sealed class ObruchnikClientTiming
{
    static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("Obruchnik.Client");
    /// <summary>
    /// since below zero means no window is open; priorArrival below zero means there is no earlier
    /// packet to measure a gap from.
    /// </summary>
    double since = -1, priorArrival = -1, priorSent;
    long priorLife;
    Vector3 priorHostPosition, priorShownPosition;
    bool hasShownPosition;
    double hostStepMax, shownStepMax;
    int applyFailures;
    int frames, slow, accepted, rejected, waiting, stale, held;
    double frameMax, frameSum, arrivalGap, sendGap, ageMax, decodeMax, applyMax;
    string lastReject;

    static double ElapsedMs(long start) =>
        (Stopwatch.GetTimestamp() - start) * (1000.0 / Stopwatch.Frequency);

    void Open(double now) { if (since < 0) since = now; }

    public void Tick(
        int view,
        ObruchnikNetSnapshot last,
        bool compatible,
        bool waitingBaseline)
    {
        double now = Time.realtimeSinceStartupAsDouble;
        // Flushing before Open lets the next window start at this frame.
        if (since >= 0 && now - since >= 5.0) Flush(view, last, now);
        Open(now);
        double frame = Time.unscaledDeltaTime * 1000.0;
        frames++;
        frameSum += frame;
        frameMax = Math.Max(frameMax, frame);
        // Frames over 33.33 ms, slower than 30 per second, count as slow.
        if (frame > 33.33) slow++;
        // Frames without a usable stream count as waiting and skip the snapshot age.
        if (!compatible || waitingBaseline) { waiting++; return; }
        if (last != null)
            ageMax = Math.Max(ageMax,
                (PhotonNetwork.Time - last.Sent) * 1000.0);
    }

    public void Packet(
        long started,
        string reason,
        ObruchnikNetSnapshot frame,
        bool baseline)
    {
        double now = Time.realtimeSinceStartupAsDouble;
        Open(now);
        decodeMax = Math.Max(decodeMax, ElapsedMs(started));
        if (reason != null)
        {
            rejected++;
            lastReject = reason;
            return;
        }
        accepted++;
        ReadOnlySpan<float> r = frame.Root;
        Vector3 hostPosition = new(r[0], r[1], r[2]);
        // A baseline or a new life clears the shown position, so the jump to the new pose is not
        // counted as a shown step.
        if (baseline || frame.Life != priorLife) hasShownPosition = false;
        // Gaps and host step are measured only between consecutive non-baseline packets of the
        // same life.
        if (!baseline && priorArrival >= 0 && frame.Life == priorLife)
        {
            arrivalGap = Math.Max(arrivalGap,
                (now - priorArrival) * 1000.0);
            sendGap = Math.Max(sendGap,
                (frame.Sent - priorSent) * 1000.0);
            hostStepMax = Math.Max(hostStepMax,
                Vector3.Distance(priorHostPosition, hostPosition));
        }
        priorHostPosition = hostPosition;
        priorArrival = now;
        priorSent    = frame.Sent;
        priorLife    = frame.Life;
    }

    public void Applied(long started, bool applied, bool heldLatest,
        Vector3 shownPosition)
    {
        applyMax = Math.Max(applyMax, ElapsedMs(started));
        // A failed apply leaves the shown-position chain as it was.
        if (!applied) { applyFailures++; return; }
        if (heldLatest) held++;
        if (hasShownPosition)
            shownStepMax = Math.Max(shownStepMax,
                Vector3.Distance(priorShownPosition, shownPosition));
        priorShownPosition = shownPosition;
        hasShownPosition = true;
    }

    public void Stale() { stale++; }

    public void Finish(int view, ObruchnikNetSnapshot last)
    {
        if (since >= 0) Flush(view, last, Time.realtimeSinceStartupAsDouble);
        // Clearing these keeps the next session from measuring a gap or step across the pause.
        priorArrival = -1;
        hasShownPosition = false;
    }

    void Flush(int view, ObruchnikNetSnapshot last, double now)
    {
        log.LogInfo(JsonConvert.SerializeObject(new {
            utc = DateTime.UtcNow, view,
            last = last?.Life, seq = last?.Sequence,
            ms = Math.Round((now - since) * 1000.0), frames,
            avg = frames > 0 ? Math.Round(frameSum / frames, 2) : 0.0,
            worst = Math.Round(frameMax, 2), slow,
            ping = PhotonNetwork.InRoom ? PhotonNetwork.GetPing() : -1,
            accepted, rejected, lastReject,
            sendGap = Math.Round(sendGap), arrivalGap = Math.Round(arrivalGap),
            ageMax = Math.Round(ageMax),
            decodeMax = Math.Round(decodeMax, 3),
            applyMax = Math.Round(applyMax, 3),
            hostStepMax = Math.Round(hostStepMax, 3),
            shownStepMax = Math.Round(shownStepMax, 3),
            applyFailures, waiting, held, stale
        }));
        // Only totals and maxima reset; the prior packet fields survive, so gaps keep spanning
        // window boundaries.
        since = -1; frames = slow = accepted = rejected = waiting = stale = held = 0;
        frameMax = frameSum = arrivalGap = sendGap = ageMax = decodeMax = applyMax = 0;
        hostStepMax = shownStepMax = 0;
        applyFailures = 0;
        lastReject = null;
    }
}
