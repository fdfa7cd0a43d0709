/*
 * Writes an opt-in JSON Lines diagnostics log for the monster. Each line is one JSON object
 * carrying an event name, UTC and game time, the current level, and whether this peer has
 * authority. Tick drives the session: the first enabled call opens a uniquely named file, and
 * later calls write a local-player record and flush at most once per second of unscaled time.
 * Stop, or any caught exception, closes the file. Event, Recovery, TrajectoryAbort, ThreeSupport,
 * DoorPush, FloorLost and Sample build snapshots through shared helpers and pass them to Write,
 * which enforces an 8 MiB cap and drops every record while the writer field is null.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using System.Text;

namespace Obruchnik.Runtime;
/// <summary>
/// Static, so a single diagnostics file and a single set of counters and buffers serve every actor.
/// Nothing here locks, so all callers share these fields without synchronization.
/// </summary>
internal static class ObruchnikDiagnostics
{
    /// <summary>
    /// The deepest penetration found for one body collider against one world collider. A default
    /// value has Depth 0 and no obstacle, which means nothing was recorded. Callers compare Depth
    /// with a strict greater-than, so a default is replaced only by a positive penetration.
    /// </summary>
    private readonly struct Overlap
    {
        /// <summary>
        /// Depth is the only member readable outside the struct, because Overlaps and
        /// DeepestOverlap compare candidates by it.
        /// </summary>
        internal readonly float Depth;
        private readonly Collider part, obstacle;
        private readonly Vector3 normal;

        internal Overlap(Collider part, Collider obstacle, Vector3 normal, float depth)
        {
            this.part = part;
            this.obstacle = obstacle;
            this.normal = normal;
            Depth = depth;
        }

        /// <summary>
        /// Returns null for a default value, so the JSON field reads null instead of an empty
        /// object. The obstacle is described through ColliderInfo and the body part only by its own
        /// name. Depth passes through Number, so a non-finite value becomes null.
        /// </summary>
        internal JObject Json()
        {
            return obstacle
                ? new JObject
                {
                    ["part"] = part.name,
                    ["obstacle"] = ColliderInfo(obstacle),
                    ["normal"] = Point(normal),
                    ["depth"] = Number(Depth)
                }
                : null;
        }
    }

    /// <summary>
    /// MaxBytes is 8 × 1024 × 1024 = 8,388,608 bytes per session file. OverlapBudget caps how many
    /// ComputePenetration calls one Overlaps snapshot may make across the capsule and all hulls
    /// together.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024, OverlapBudget = 96;
    /// <summary>
    /// Shared non-allocating result buffer for the box query in Overlaps. DeepestOverlap reads only
    /// the first count entries of the latest query, and Overlaps clears them afterwards so the
    /// static array holds no collider references between samples. A full buffer of 128 marks the
    /// result as truncated.
    /// </summary>
    private static readonly Collider[] nearby = new Collider[128];
    /// <summary>
    /// Null whenever logging is off. Enabled is derived from it, and Close nulls it before
    /// disposing.
    /// </summary>
    private static System.IO.StreamWriter writer;
    /// <summary>
    /// The logger captured by the most recent enabled Tick. Stop, Failed and Write all log through
    /// it.
    /// </summary>
    private static ManualLogSource log;
    /// <summary>
    /// Latch set when an enabled Tick has tried to open a file. It stays true after a failure or
    /// after the size cap closes the writer. No new file opens until Tick sees logging disabled,
    /// which calls Stop and clears the latch, and then enabled again.
    /// </summary>
    private static bool requested;
    /// <summary>
    /// Running UTF-8 size of every line counted this session, including the line that crossed the
    /// cap.
    /// </summary>
    private static int bytes;
    /// <summary>
    /// Unscaled times at or after which the next local-player record and the next flush are due.
    /// </summary>
    private static double playerAt, flushAt;
    /// <summary>
    /// Path of the current or most recent file. It is kept after closing so the stop and cap
    /// messages can name it.
    /// </summary>
    private static string path;

    internal static bool Enabled => writer != null;

    /// <summary>
    /// Called repeatedly with the current setting. When disabled, it only stops a session that was
    /// requested, so repeated disabled calls do nothing. When enabled, it opens the file once and
    /// then does throttled periodic work. Any exception while opening, writing or flushing goes to
    /// Failed, which closes the writer while requested stays true.
    /// </summary>
    internal static void Tick(bool enabled, ManualLogSource logger)
    {
        if (!enabled)
        {
            if (requested)
                Stop();
            return;
        }
        // The logger is refreshed on every enabled call, before anything can throw, so Failed and
        // Write have one to use.
        log = logger;
        // Unscaled time keeps the once-per-second cadence running even when the game's time scale
        // is slowed or zero.
        var now = Time.unscaledTimeAsDouble;
        try
        {
            // Only the first enabled call after a Stop opens a file. Later calls, including those
            // after a failure, skip this block.
            if (!requested)
            {
                requested = true;
                // The folder sits in the parent of the BepInEx config directory. CreateDirectory
                // does nothing when the folder already exists.
                var directory = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Paths.ConfigPath),
                    "Obruchnik-Diagnostics");
                System.IO.Directory.CreateDirectory(directory);
                // The name combines a UTC timestamp with a GUID in N format (32 hex digits, no
                // dashes). Two sessions started in the same second therefore still get distinct
                // files.
                path = System.IO.Path.Combine(
                    directory,
                    $"session-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
                // CreateNew throws instead of overwriting an existing file, and that exception
                // reaches Failed. FileShare.Read lets other programs read the log while it is
                // being written. UTF8Encoding(false) omits the byte-order mark, so the file size
                // matches the count kept in Write.
                writer = new System.IO.StreamWriter(
                    new System.IO.FileStream(
                        path,
                        System.IO.FileMode.CreateNew,
                        System.IO.FileAccess.Write,
                        System.IO.FileShare.Read),
                    new UTF8Encoding(false));
                // Both timers start at now, so the opening tick also writes a local-player record
                // and flushes straight away.
                bytes = 0;
                playerAt = flushAt = now;
                // The first record of each file carries the schema number, the mod's build string
                // and the game's Application.version.
                Write("session", new JObject
                {
                    ["schema"] = 1,
                    ["mod"] = "0.2.27",
                    ["game"] = Application.version
                });
                // Write closes the writer if a line exceeds the cap, so Enabled is checked again
                // before the path is announced.
                if (Enabled)
                    log.LogInfo("Extended diagnostics enabled: " + path);
            }
            // Reached after a failure or the size cap while requested stays true. Nothing more is
            // written until the setting is toggled off and on.
            if (!Enabled)
                return;
            // Example: a tick at now = 10.2 writes the record and schedules the next for 11.2, and
            // ticks in between skip it. After a long stall, the next record is due one second
            // after the late tick, so there is no catch-up burst.
            if (now >= playerAt)
            {
                playerAt = now + 1;
                Write("local-player", new JObject
                {
                    ["player"] = Player(LocalPlayer())
                });
            }
            // Checked again because the Write above may have hit the cap and closed the writer.
            // Flushing at most once per second keeps file output frequent without flushing on
            // every line.
            if (Enabled && now >= flushAt)
            {
                flushAt = now + 1;
                writer.Flush();
            }
        }
        catch (Exception error)
        {
            Failed(error);
        }
    }

    /// <summary>
    /// Always clears requested, so the next enabled Tick starts a new file even when an error or
    /// the cap already closed the writer. The stop is logged only when a file was actually open.
    /// </summary>
    internal static void Stop()
    {
        requested = false;
        // After a failure or the cap there is nothing to close; clearing the latch above is the
        // whole effect.
        if (!Enabled)
            return;
        try
        {
            Close();
            log.LogInfo("Extended diagnostics stopped: " + path);
        }
        catch (Exception error)
        {
            Failed(error);
        }
    }

    /// <summary>
    /// Nulls the field before disposing, so Enabled turns false even if Dispose throws. Disposing
    /// the StreamWriter flushes its buffer and closes the FileStream it wraps. With no writer open,
    /// the call does nothing.
    /// </summary>
    private static void Close()
    {
        var current = writer;
        writer = null;
        current?.Dispose();
    }

    /// <summary>
    /// Closes the writer, then logs the full exception text, including its stack trace, as a
    /// warning. An exception from closing is logged separately by message, so it does not replace
    /// the original report. requested stays set, so logging stays off until the setting is toggled.
    /// </summary>
    private static void Failed(Exception error)
    {
        try
        {
            Close();
        }
        catch (Exception closeError)
        {
            log.LogWarning("Could not close diagnostics: " +
                           closeError.Message);
        }
        log.LogWarning("Extended diagnostics stopped after an error: " +
                       error.ToString());
    }

    /// <summary>
    /// Stamps the caller's JObject in place with event, utc (round-trip O format), gameTime, level
    /// and authority, then serialises it on one line. gameTime is scaled Time.timeAsDouble, unlike
    /// the unscaled clock Tick schedules by. Any caller fields with these names are overwritten.
    /// </summary>
    private static void Write(string type, JObject data)
    {
        if (!Enabled)
            return;
        // level is null when there is no RunManager instance or no current level.
        var level = RunManager.instance ? RunManager.instance.levelCurrent : null;
        data["event"] = type;
        data["utc"] = DateTime.UtcNow.ToString("O");
        data["gameTime"] = Time.timeAsDouble;
        data["level"] = level ? level.name : null;
        // True when not in a Photon room or when this peer is the master client. It is false only
        // for a non-master peer in a room.
        data["authority"] = !PhotonNetwork.InRoom ||
                            PhotonNetwork.IsMasterClient;
        var line = data.ToString(Newtonsoft.Json.Formatting.None);
        // Size is counted before writing: the UTF-8 bytes of the line plus the newline characters,
        // which are one byte each. Example: a 200-byte line adds 202 on Windows and 201 elsewhere.
        bytes += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
        // The line that would push the total past 8,388,608 bytes is dropped whole, so the file
        // ends at the last complete line. requested stays true, which is why the warning tells the
        // user to toggle the setting.
        if (bytes > MaxBytes)
        {
            Close();
            log.LogWarning("Extended diagnostics reached 8 MiB. Toggle " +
                           "ExtendedLogging off and on to start another file: " + path);
            return;
        }
        writer.WriteLine(line);
    }

    /// <summary>
    /// Null when no PlayerController exists, and Player turns that into a JSON null.
    /// </summary>
    private static PlayerAvatar LocalPlayer()
    {
        return PlayerController.instance
            ? PlayerController.instance.playerAvatarScript
            : null;
    }

    /// <summary>
    /// Vectors become three-element arrays [x, y, z]. Each component goes through Number, so one
    /// non-finite component becomes null while the others stay.
    /// </summary>
    private static JToken Point(Vector3 v)
    {
        return new JArray(Number(v.x), Number(v.y), Number(v.z));
    }

    /// <summary>
    /// JSON has no NaN or Infinity, so non-finite floats are written as null. This is also how
    /// FootGeometry's untouched PositiveInfinity minima appear in the log.
    /// </summary>
    private static JToken Number(float value)
    {
        return float.IsNaN(value) || float.IsInfinity(value)
            ? JValue.CreateNull()
            : new JValue(value);
    }

    /// <summary>
    /// Lists each room volume the check currently reports, as a full hierarchy path with its module
    /// and map module, or null where either is missing. A missing check or room list gives an empty
    /// array, and destroyed entries are skipped.
    /// </summary>
    private static JArray Rooms(RoomVolumeCheck check)
    {
        var rooms = new JArray();
        if (check && check.CurrentRooms != null)
            foreach (var room in check.CurrentRooms)
                if (room)
                    rooms.Add(new JObject
                    {
                        ["volume"] = Hierarchy(room.transform),
                        ["module"] = room.Module ? Hierarchy(room.Module.transform) : null,
                        ["mapModule"] = room.MapModule
                            ? Hierarchy(room.MapModule.transform)
                            : null
                    });
        return rooms;
    }

    /// <summary>
    /// A missing avatar becomes JSON null. view is 0 when the avatar has no PhotonView, and
    /// crouching comes from ObruchnikDamageBoundary.
    /// </summary>
    private static JToken Player(PlayerAvatar player)
    {
        return !player
            ? JValue.CreateNull()
            : new JObject
            {
                ["view"] = player.photonView ? player.photonView.ViewID : 0,
                ["position"] = Point(player.transform.position),
                ["crouching"] =
                    ObruchnikDamageBoundary.IsCrouching(player),
                ["rooms"] = Rooms(player.RoomVolumeCheck)
            };
    }

    /// <summary>
    /// Builds a slash-separated path from the root down by prepending each ancestor's name.
    /// Example: a collider named Foot under Leg under Rig gives Rig/Leg/Foot.
    /// </summary>
    private static string Hierarchy(Transform part)
    {
        var path = part.name;
        for (var parent = part.parent; parent; parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Returns null for a missing or destroyed collider. dynamic is true only when an attached
    /// rigidbody is non-kinematic, and mass is null when there is no rigidbody. layer is the
    /// layer's name, not its number.
    /// </summary>
    private static JObject ColliderInfo(Collider collider)
    {
        if (!collider)
            return null;
        var body = collider.attachedRigidbody;
        return new JObject
        {
            ["path"] = Hierarchy(collider.transform),
            ["layer"] = LayerMask.LayerToName(collider.gameObject.layer),
            ["dynamic"] = body && !body.isKinematic,
            ["mass"] = body ? Number(body.mass) : null
        };
    }

    /// <summary>
    /// Adds the actor's identity and location before Write: the Unity instance ID, the PhotonView
    /// ID or 0, the physical body's position and its rooms. actor.poses.body is dereferenced
    /// directly. Event checks it first, while FloorLost and Sample rely on their own try blocks, so
    /// a missing body there reaches Failed and closes the log.
    /// </summary>
    private static void ActorEvent(
        ObruchnikGameAdapter actor,
        string type,
        JObject data)
    {
        var view = actor.enemy ? actor.enemy.GetComponent<PhotonView>() : null;
        data["actor"] = actor.GetInstanceID();
        data["view"] = view ? view.ViewID : 0;
        data["position"] = Point(actor.poses.body.position);
        data["rooms"] = Rooms(actor.rooms);
        Write(type, data);
    }

    internal static void Event(
        ObruchnikGameAdapter actor,
        string type,
        JObject data)
    {
        // The record is dropped silently when logging is off, the actor is gone or in fixture
        // mode, or it lacks poses or a body.
        if (!Enabled || !actor || actor.fixtureMode || !actor.poses ||
            !actor.poses.body)
            return;
        // Any exception while adding actor fields or writing closes the log through Failed, not
        // just this record.
        try
        {
            ActorEvent(actor, type, data);
        }
        catch (Exception error)
        {
            Failed(error);
        }
    }

    /// <summary>
    /// Records one recovery attempt. Each optional value is written as null when the caller omits
    /// it, so every recovery record carries the same keys.
    /// </summary>
    internal static void Recovery(
        ObruchnikGameAdapter actor,
        string reason,
        string result,
        int savedPoses,
        Vector3? from = null,
        Vector3? to = null,
        string failure = null,
        Vector3? velocityBefore = null,
        Vector3? velocityAfter = null,
        float? supportAcceleration = null)
    {
        Event(actor, "recovery", new JObject
        {
            ["reason"] = reason,
            ["result"] = result,
            ["savedPoses"] = savedPoses,
            ["failure"] = failure,
            ["from"] = from.HasValue ? Point(from.Value) : null,
            ["to"] = to.HasValue ? Point(to.Value) : null,
            ["velocityBefore"] = velocityBefore.HasValue
                ? Point(velocityBefore.Value) : null,
            ["velocityAfter"] = velocityAfter.HasValue
                ? Point(velocityAfter.Value) : null,
            ["supportAcceleration"] = supportAcceleration.HasValue
                ? Number(supportAcceleration.Value) : null
        });
    }

    /// <summary>
    /// Snapshot of the authored gait's body-trajectory-abort counters and last-result fields.
    /// TrajectoryAbort and the gait block of Sample both use it, so they carry identical keys.
    /// Positions go through Point and progress through Number; the other values are copied as the
    /// gait exposes them.
    /// </summary>
    private static JObject TrajectoryAbortData(ObruchnikAuthoredLocomotion gait)
    {
        return new JObject
        {
            ["active"] = gait.BodyTrajectoryAbortActive,
            ["handledFrame"] = gait.BodyTrajectoryAbortHandledFrame,
            ["requests"] = gait.BodyTrajectoryAbortRequests,
            ["landings"] = gait.BodyTrajectoryAbortLandings,
            ["handoffs"] = gait.BodyTrajectoryAbortHandoffs,
            ["initialSupportMask"] = gait.BodyTrajectoryAbortMask,
            ["leg"] = gait.BodyTrajectoryLeg,
            ["target"] = gait.BodyTrajectoryAbortTarget,
            ["cause"] = gait.BodyTrajectoryAbortCause,
            ["result"] = gait.BodyTrajectoryAbortResult,
            ["reachedPlanning"] = gait.BodyTrajectoryAbortReachedPlanning,
            ["lastAcceptedTrajectoryEdge"] =
                gait.BodyTrajectoryAbortLastAcceptedEdge,
            ["lastAcceptedTrajectoryProgress"] =
                Number(gait.BodyTrajectoryAbortLastAcceptedProgress),
            ["firstBlockerPosition"] =
                Point(gait.BodyTrajectoryAbortFirstBlockerPosition),
            ["rescuePending"] = gait.BodyTrajectoryAbortRescuePending,
            ["rescues"] = gait.BodyTrajectoryAbortRescues,
            ["rootDriftRescuesArmed"] =
                gait.BodyTrajectoryAbortRootDriftRescuesArmed,
            ["rescueHandoff"] = gait.BodyTrajectoryAbortRescueHandoff,
            ["rescueStatus"] = gait.BodyTrajectoryAbortRescueStatus,
            ["rescueLeg"] = gait.BodyTrajectoryAbortRescueLeg,
            ["rescueRoot"] = Point(gait.BodyTrajectoryAbortRescueRoot),
            ["rescueStableSeconds"] =
                gait.BodyTrajectoryAbortRescueStableSeconds,
            ["lastRescueAdmissionStableSeconds"] =
                gait.BodyTrajectoryAbortRescueAdmissionStableSeconds
        };
    }

    /// <summary>
    /// Logs a change in abort state. Actors without an ObruchnikAuthoredLocomotion component are
    /// skipped. The body check is left to Event, which drops the record when the body is missing.
    /// </summary>
    internal static void TrajectoryAbort(
        ObruchnikGameAdapter actor,
        string change)
    {
        if (!Enabled || !actor || actor.fixtureMode || !actor.poses)
            return;
        try
        {
            var authored = actor.GetComponent<ObruchnikAuthoredLocomotion>();
            if (!authored)
                return;
            var data = TrajectoryAbortData(authored);
            data["change"] = change;
            // Only a change equal to landed attaches per-leg foot geometry. The added note warns
            // that cached walker fields can lag one tick behind the live bindings.
            if (change == "landed")
            {
                data["footGeometry"] = FootGeometry(actor.poses);
                data["geometryScope"] =
                    "Accepted live bindings; cached walker foot fields may " +
                    "still describe the preceding tick.";
            }
            Event(actor, "body-trajectory-abort", data);
        }
        catch (Exception error)
        {
            Failed(error);
        }
    }

    /// <summary>
    /// Hits, misses and fits for one command-shape class of the supported-slide cache. Sample
    /// labels indices 0, 1 and 2 as combined, translation-only and zero-translation.
    /// </summary>
    private static JObject FixedSlideCacheClass(
        ObruchnikAuthoredLocomotion gait,
        int index)
    {
        return new JObject
        {
            ["hits"] = gait.BodySupportedSlideClassHits(index),
            ["misses"] = gait.BodySupportedSlideClassMisses(index),
            ["fits"] = gait.BodySupportedSlideClassFits(index)
        };
    }

    /// <summary>
    /// Snapshot of the moving-foot swing counters and the nested surface-grip counters. The scope
    /// text is written into every record, so the log alone explains what the totals include.
    /// Distances pass through Number.
    /// </summary>
    private static JObject MovingFootData(ObruchnikAuthoredLocomotion gait)
    {
        return new JObject
        {
            ["owns"] = gait.BodyMovingFootOwns,
            ["swinging"] = gait.BodyMovingFootSwinging,
            ["elapsed"] = Number(gait.BodyMovingFootElapsed),
            ["offers"] = gait.BodyMovingFootOffers,
            ["admissionRejects"] = gait.BodyMovingFootAdmissionRejects,
            ["firstCommandRejects"] =
                gait.BodyMovingFootFirstCommandRejects,
            ["lastFirstCommandFailure"] =
                gait.BodyMovingFootLastFirstCommandFailure,
            ["lastFirstCommandFailedLeg"] =
                gait.BodyMovingFootLastFirstCommandFailedLeg,
            ["starts"] = gait.BodyMovingFootStarts,
            ["landings"] = gait.BodyMovingFootLandings,
            ["abortLandings"] = gait.BodyMovingFootAbortLandings,
            ["abortRequests"] = gait.BodyMovingFootAbortRequests,
            ["handoffs"] = gait.BodyMovingFootHandoffs,
            ["acceptedIncrements"] =
                gait.BodyMovingFootAcceptedIncrements,
            ["commandProofs"] = gait.BodyMovingFootCommandProofs,
            ["commandRejects"] = gait.BodyMovingFootCommandRejects,
            ["zeroProgressLandings"] =
                gait.BodyMovingFootZeroProgressLandings,
            ["completedAirSeconds"] =
                gait.BodyMovingFootAirSeconds,
            ["lastCompletedAirSeconds"] =
                gait.BodyMovingFootLastAirSeconds,
            ["completedForwardStrideMetres"] =
                Number(gait.BodyMovingFootForwardStride),
            ["lastCompletedStrideMetres"] =
                Number(gait.BodyMovingFootLastStride),
            ["completedObservedForwardMetres"] =
                Number(gait.BodyMovingFootObservedForward),
            ["lastCompletedObservedForwardMetres"] =
                Number(gait.BodyMovingFootLastObservedForward),
            ["lastFailure"] = gait.BodyMovingFootFailure,
            ["surfaceGrip"] = new JObject
            {
                ["offers"] = gait.BodySurfaceGripOffers,
                ["proofs"] = gait.BodySurfaceGripProofs,
                ["contacts"] = gait.BodySurfaceGripContacts,
                ["releases"] = gait.BodySurfaceGripReleases,
                ["landings"] = gait.BodySurfaceGripLandings,
                ["lastSurface"] = gait.BodySurfaceGripSurface,
                ["lastFailure"] = gait.BodySurfaceGripFailure
            },
            ["scope"] =
                "Timer-driven concurrent single-leg swing. Phase advances " +
                "only on accepted poses; rejected native commands request a " +
                "checked abort. Completed air/stride/root totals include " +
                "normal and abort landings, exclude unfinished handoffs. " +
                "Root displacement is signed observed motion including " +
                "external pushes and rollback, not native-only progress. " +
                "zeroProgressLandings counts normal completions with observed " +
                "forward <=0.01m; no cleared-step credit is granted. " +
                "ThreeSupport fits/samples include moving probes. last* " +
                "fields describe the last attempt/completion, not the " +
                "current obstacle."
        };
    }

    /// <summary>
    /// Snapshot of three-support planning and execution state, with the moving-foot block nested
    /// inside. ThreeSupport uses it, and so does Sample's gait block, so both record the same
    /// shape.
    /// </summary>
    private static JObject ThreeSupportData(ObruchnikAuthoredLocomotion gait)
    {
        return new JObject
        {
            ["movingFoot"] = MovingFootData(gait),
            ["lastSourceMismatch"] = gait.BodyThreeLastSourceMismatch,
            ["phase"] = gait.BodyThreeSupportPhase,
            ["owns"] = gait.BodyThreeSupportOwns,
            ["advancing"] = gait.BodyThreeSupportAdvancing,
            ["holding"] = gait.BodyThreeSupportHolding,
            ["leg"] = gait.BodyThreeSupportLeg,
            ["requiredSupportMask"] = gait.BodyThreeSupportMask,
            ["acceptedSupportMask"] =
                gait.BodyThreeSupportAcceptedMask,
            ["task"] = gait.BodyThreeSupportTask,
            ["edge"] = gait.BodyThreeSupportEdge,
            ["line"] = gait.BodyThreeSupportLine,
            ["probeVariant"] = gait.BodyThreeSupportProbeVariant,
            ["planEdge"] = gait.BodyThreeSupportPlanEdge,
            ["exitTarget"] = gait.BodyThreeSupportExitTarget,
            ["planKind"] = gait.BodyThreeSupportPlanKind,
            ["planStage"] = gait.BodyThreeSupportProbeStage,
            ["planSample"] = gait.BodyThreeSupportProbeSample,
            ["planRoot"] = Point(gait.BodyThreeSupportProbeRoot),
            ["planFailure"] = gait.BodyThreeSupportProbeFailure,
            ["origin"] = Point(gait.BodyThreeSupportOrigin),
            ["goal"] = Point(gait.BodyThreeSupportGoal),
            ["requestedGoal"] =
                Point(gait.BodyThreeSupportRequestedGoal),
            ["requestedLength"] =
                Number(gait.BodyThreeSupportRequestedLength),
            ["provedLength"] =
                Number(gait.BodyThreeSupportProvedLength),
            ["planAccepted"] = gait.BodyThreeSupportPlanAccepted,
            ["prefixPlans"] = gait.BodyThreeSupportPrefixPlans,
            ["prefixCandidate"] = gait.BodyThreeSupportPrefixCandidate,
            ["prefixFailure"] = gait.BodyThreeSupportPrefixFailure,
            ["prefixFailureEdge"] = gait.BodyThreeSupportPrefixFailureEdge,
            ["prefixFailureStage"] =
                gait.BodyThreeSupportPrefixFailureStage,
            ["prefixFailureSample"] =
                gait.BodyThreeSupportPrefixFailureSample,
            ["prefixFailureRoot"] =
                Point(gait.BodyThreeSupportPrefixFailureRoot),
            ["variant"] = gait.BodyThreeSupportVariant,
            ["remaining"] = gait.BodyThreeSupportRemaining,
            ["plans"] = gait.BodyThreeSupportPlans,
            ["landings"] = gait.BodyThreeSupportLandings,
            ["aborts"] = gait.BodyThreeSupportAborts,
            ["failures"] = gait.BodyThreeSupportFailures,
            ["abortReconciliations"] =
                gait.BodyThreeSupportAbortReconciliations,
            ["abortSupportsReconciled"] =
                gait.BodyThreeSupportAbortSupportsReconciled,
            ["compound"] = gait.BodyThreeSupportCompound,
            ["prepLeg"] = gait.BodyThreeSupportPrepLeg,
            ["witnessLeg"] = gait.BodyThreeSupportWitnessLeg,
            ["compoundOffers"] = gait.BodyThreeSupportCompoundOffers,
            ["compoundPlans"] = gait.BodyThreeSupportCompoundPlans,
            ["prepLandings"] = gait.BodyThreeSupportPrepLandings,
            ["compoundFailure"] = gait.BodyThreeSupportCompoundFailure,
            ["fits"] = gait.BodyThreeSupportFits,
            ["samples"] = gait.BodyThreeSupportSamples,
            ["failure"] = gait.BodyThreeSupportFailure,
            ["distance"] = Number(gait.BodyThreeSupportDistance),
            ["maxWorkMs"] =
                gait.BodyThreeSupportMaxWorkMilliseconds,
            ["passagePlanningTickMaxMs"] =
                gait.MaxPassagePlanningTickMilliseconds
        };
    }

    /// <summary>
    /// Logs three-support state on demand, and change may be null. Unlike TrajectoryAbort, foot
    /// geometry is always attached.
    /// </summary>
    internal static void ThreeSupport(
        ObruchnikGameAdapter actor,
        string change = null)
    {
        if (!Enabled || !actor || actor.fixtureMode || !actor.poses)
            return;
        try
        {
            // Actors without authored locomotion produce no record, since every field below comes
            // from it.
            var authored = actor.GetComponent<ObruchnikAuthoredLocomotion>();
            if (!authored)
                return;
            var data = ThreeSupportData(authored);
            data["change"] = change;
            data["footGeometry"] = FootGeometry(actor.poses);
            Event(actor, "body-three-support", data);
        }
        catch (Exception error)
        {
            Failed(error);
        }
    }

    /// <summary>
    /// Door contact record. The breaking flag chooses the event name, door-break-request or
    /// door-push, while the payload keeps the same keys.
    /// </summary>
    internal static void DoorPush(
        ObruchnikGameAdapter actor,
        Collider door,
        bool held,
        bool breaking = false)
    {
        Event(actor, breaking ? "door-break-request" : "door-push", new JObject
        {
            ["door"] = ColliderInfo(door),
            ["held"] = held
        });
    }

    /// <summary>
    /// Runs the navigation adapter's pursuit-floor inspection at the given position. A null reason
    /// means the floor was accepted.
    /// </summary>
    private static JObject Floor(ObruchnikNavigationAdapter nav, Vector3 position)
    {
        var reason = nav.InspectPursuitFloor(
            position,
            out var hit,
            out var point);
        // The surface, its point and its normal are written only when the hit has a collider.
        // navPoint is written only when the inspection returned one.
        return new JObject
        {
            ["result"] = reason ?? "accepted",
            ["surface"] = ColliderInfo(hit.collider),
            ["surfacePoint"] = hit.collider ? Point(hit.point) : null,
            ["normal"] = hit.collider ? Point(hit.normal) : null,
            ["navPoint"] = point.HasValue ? Point(point.Value) : null
        };
    }

    /// <summary>
    /// Logs a lost-floor episode for the navigation adapter's bridge actor. The record holds
    /// seconds unsupported, the live and required sole counts, the support height, the body
    /// velocity and a fresh floor probe at the body. It calls ActorEvent directly and skips Event's
    /// actor checks, so errors close the log through Failed.
    /// </summary>
    internal static void FloorLost(
        ObruchnikNavigationAdapter nav,
        double unsupported,
        float support,
        int minimum)
    {
        try
        {
            var body = nav.bridge.poses.body;
            ActorEvent(nav.bridge, "floor-lost", new JObject
            {
                ["unsupportedSeconds"] = unsupported,
                ["soles"] = nav.GroundSupports,
                ["requiredSoles"] = minimum,
                ["supportHeight"] = Number(support),
                ["velocity"] = Point(body.velocity),
                ["floorProbe"] = Floor(nav, body.position)
            });
        }
        catch (Exception error)
        {
            Failed(error);
        }
    }

    /// <summary>
    /// Periodic full snapshot of one actor. A non-master peer in a Photon room writes a short
    /// client-monster record and returns. Otherwise a monster record is built from body physics,
    /// pose state and overlaps, then navigation, support and gait blocks when nav is present, then
    /// optional combat and network blocks. One exception anywhere closes the log.
    /// </summary>
    internal static void Sample(
        ObruchnikGameAdapter actor,
        ObruchnikNavigationAdapter nav)
    {
        try
        {
            var poses = actor.poses;
            var body = poses.body;
            // A non-master peer records only the local player, the native enemy state and the
            // network frame counters, not the physics and navigation snapshot below. received and
            // rejected become null when actor.network is a null reference.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                ActorEvent(actor, "client-monster", new JObject
                {
                    ["local"] = Player(LocalPlayer()),
                    ["native"] = actor.enemy.CurrentState.ToString(),
                    ["received"] = actor.network?.ReceivedFrames,
                    ["rejected"] = actor.network?.RejectedFrames
                });
                return;
            }
            // heading is the body's yaw in degrees taken from eulerAngles.y, in the range 0 to
            // 360. capsuleActive uses the Unity object test, so a destroyed capsule reads false.
            var data = new JObject
            {
                ["local"] = Player(LocalPlayer()),
                ["velocity"] = Point(body.velocity),
                ["heading"] = Number(body.rotation.eulerAngles.y),
                ["bodyEuler"] = Point(body.rotation.eulerAngles),
                ["transformEuler"] =
                    Point(actor.transform.eulerAngles),
                ["bodyPhysics"] = new JObject
                {
                    ["constraints"] = body.constraints.ToString(),
                    ["angularVelocity"] = Point(body.angularVelocity),
                    ["mass"] = Number(body.mass),
                    ["centerOfMass"] = Point(body.centerOfMass),
                    ["inertiaTensor"] = Point(body.inertiaTensor),
                    ["inertiaTensorRotation"] = new JArray(
                        body.inertiaTensorRotation.x,
                        body.inertiaTensorRotation.y,
                        body.inertiaTensorRotation.z,
                        body.inertiaTensorRotation.w),
                    ["automaticInertiaTensor"] =
                        body.automaticInertiaTensor,
                    ["readyTiltActive"] = poses.ReadyTiltLockActive,
                    ["readyTiltPending"] = poses.ReadyTiltLockPending,
                    ["readyTiltOwnedBits"] =
                        poses.ReadyTiltOwnedBits.ToString(),
                    ["readyTiltActivations"] =
                        poses.ReadyTiltActivations,
                    ["readyTiltReleases"] = poses.ReadyTiltReleases,
                    ["readyTiltReason"] = poses.ReadyTiltLastReason
                },
                ["physical"] = poses.State.ToString(),
                ["native"] = actor.enemy.CurrentState.ToString(),
                ["nativeHeld"] = actor.NativeHeld,
                ["nativeGrabberCount"] = actor.NativeGrabberCount,
                ["lastPhysicalContact"] = poses.LastContact,
                ["poseBlock"] = poses.BlockReason,
                ["recentSideContact"] = RecentSideContact(actor),
                ["recoveries"] = poses.RecoveryCount,
                ["recoveryStalled"] = poses.RecoveryStalled,
                ["capsuleActive"] = (bool)poses.MovementCapsule,
                ["overlaps"] = Overlaps(poses)
            };
            // Navigation, support and gait data exist only when a navigation adapter is passed and
            // still alive.
            if (nav)
            {
                var agent = nav.agent;
                // The agent's path fields are read only while it is active and placed on a
                // NavMesh. Otherwise pathPending, hasPath and stopped read false, and the
                // remaining agent fields are null.
                var onMesh = agent && agent.isActiveAndEnabled &&
                             agent.isOnNavMesh;
                // When nav has no authored gait, the preparation fields fall back to 0, -1, null
                // and 0, and maxProofMs falls back to 0, so the bodyProgressPlan keys are always
                // present. followTarget and followEuler are null without a native body or follow
                // target.
                data["navigation"] = new JObject
                {
                    ["mind"] = nav.Mind.State.ToString(),
                    ["target"] = nav.Mind.Target,
                    ["targetPlayer"] = Player(nav.DiagnosticTarget),
                    ["goal"] = nav.Mind.HasDestination
                        ? Point(ObruchnikNavigationAdapter.Vector(nav.Mind.Destination))
                        : null,
                    ["speed"] = Number(nav.ActualSpeed),
                    ["blocked"] = nav.Blocked,
                    ["blockReason"] = nav.BlockReason,
                    ["bodyRouteDecisions"] = new JObject
                    {
                        ["ticks"] = nav.BodyRouteTicks,
                        ["movingCommandTicks"] =
                            nav.BodyRouteCommandTicks,
                        ["transferHoldTicks"] =
                            nav.BodyRouteTransferHoldTicks,
                        ["blockedTicks"] = nav.BodyRouteBlockedTicks,
                        ["commandSpeed"] = Number(nav.BodyRouteCommandSpeed)
                    },
                    ["holdingAttackRange"] = nav.HoldingAttackRange,
                    ["backingOffAfterDrop"] = nav.BackingOffAfterDrop,
                    ["dispatch"] = nav.NavigationDispatch,
                    ["movementCapsule"] =
                        (bool)poses.MovementCapsule,
                    ["dispatchTimers"] = new JObject
                    {
                        ["retreat"] = nav.RetreatSecondsRemaining,
                        ["inspect"] = nav.InspectSecondsRemaining,
                        ["poseRetry"] =
                            nav.PoseRetrySecondsRemaining,
                        ["poseSettle"] =
                            nav.PoseSettleSecondsRemaining,
                        ["flatPoseRetry"] =
                            nav.FlatPoseRetryPending,
                        ["retreatEnd"] =
                            Point(nav.DropRetreatEnd)
                    },
                    ["capsuleObstacle"] =
                        ColliderInfo(nav.DiagnosticCapsuleObstacle),
                    ["bodyStepStage"] = nav.DiagnosticBodyStepStage,
                    ["bodyStepFailure"] = nav.DiagnosticBodyStepFailure,
                    ["lateSupport"] = new JObject
                    {
                        ["checks"] = nav.LateSupportChecks,
                        ["reactions"] = nav.LateSupportReactions,
                        ["stoppedYawBrakes"] = nav.LateStoppedYawBrakes,
                        ["liveSoles"] = nav.LateSupportSoles,
                        ["invalidPhysicsReads"] = nav.LateInvalidPhysicsReads,
                        ["queuedTorque"] = Point(nav.LateQueuedTorque),
                        ["predictedDeltaY"] = Number(nav.LateSupportDeltaY),
                        ["queuedForceY"] = Number(nav.LateSupportForceY),
                        ["reason"] = nav.LateSupportReason,
                        ["rollbackCorrections"] = nav.RollbackSupportCorrections,
                        ["rollbackCorrectionRejects"] = nav.RollbackSupportCorrectionRejects,
                        ["rollbackDeltaAcceleration"] = Number(nav.RollbackSupportLastDeltaAcceleration),
                        ["rollbackCorrectionReason"] = nav.RollbackSupportCorrectionReason
                    },
                    ["recoveryStrideFallbacks"] =
                        nav.BodyRecoveryStrideFallbacks,
                    ["translationFallbacks"] =
                        nav.BodyTranslationFallbacks,
                    ["translationFallbackCommandDistance"] =
                        Number(nav.BodyTranslationFallbackCommandDistance),
                    ["turnFallbacks"] = nav.BodyTurnFallbacks,
                    ["yawDeferred"] = nav.DiagnosticYawDeferred,
                    ["combinedPlayerDenial"] =
                        nav.DiagnosticCombinedPlayerDenial,
                    ["translationOnlyFailure"] =
                        nav.DiagnosticTranslationOnlyFailure,
                    ["turnOnlyFailure"] =
                        nav.DiagnosticTurnOnlyFailure,
                    ["bodyCorridor"] = new JObject
                    {
                        ["active"] = nav.BodyCorridorActive,
                        ["choices"] = nav.BodyCorridorChoices,
                        ["rejectedCandidates"] =
                            nav.BodyCorridorRejects,
                        ["deferredFrames"] =
                            nav.BodyCorridorDeferredFrames,
                        ["liveAdmissionChecks"] =
                            nav.BodyCorridorLiveAdmissionChecks,
                        ["lastDeferredReason"] =
                            nav.BodyCorridorLastDeferredReason,
                        ["sharedBudgetAttempts"] =
                            nav.BodyCorridorBudgetAttempts,
                        ["progress"] =
                            Number(nav.BodyCorridorProgress),
                        ["direction"] =
                            Point(nav.BodyCorridorDirection),
                        ["endReason"] =
                            nav.BodyCorridorEndReason,
                        ["coarseRejects"] =
                            nav.BodyCorridorCoarseRejects,
                        ["previewRejects"] =
                            nav.BodyCorridorPreviewRejects,
                        ["lastCandidateReject"] =
                            nav.BodyCorridorLastCandidateReject
                    },
                    ["bodyProgressPlan"] = new JObject
                    {
                        ["tasks"] = nav.BodyProgressTasks,
                        ["arrivals"] = nav.BodyProgressArrivals,
                        ["rejects"] = nav.BodyProgressRejects,
                        ["earnedCredits"] = nav.BodyProgressRefunds,
                        ["failedTasks"] = nav.BodyProgressFailedTasks,
                        ["arrivalNativeProjection"] =
                            Number(nav.BodyProgressArrivalNativeProjection),
                        ["supportedHistorySuppressions"] =
                            actor.SupportedRouteHistorySuppressions,
                        ["supportedRepaths"] =
                            nav.SupportedRouteRepaths,
                        ["phase"] = nav.BodyProgressPhase,
                        ["outcome"] = nav.BodyProgressOutcome,
                        ["distance"] =
                            Number(nav.BodyProgressDistance),
                        ["goal"] = Point(nav.BodyProgressGoal),
                        ["direction"] =
                            Point(nav.BodyProgressDirection),
                        ["line"] = nav.BodyProgressLine,
                        ["lineFailure"] =
                            nav.BodyProgressLineFailure,
                        ["witnessLeg"] = nav.BodyProgressWitnessLeg,
                        ["proofLeg"] = nav.BodyProgressProofLeg,
                        ["proofType"] =
                            nav.BodyProgressProofType,
                        ["movingLeg"] =
                            nav.BodyProgressSelectedMovingLeg,
                        ["witness"] = new JObject
                        {
                            ["part"] =
                                nav.BodyProgressWitnessPart,
                            ["normal"] =
                                Point(nav.BodyProgressWitnessNormal),
                            ["carriedHullOrigin"] =
                                Point(nav.BodyProgressWitnessPosition),
                            ["delta"] =
                                Point(nav.BodyProgressWitnessDelta),
                            ["headingEuler"] =
                                Point(nav.BodyProgressWitnessHeading
                                    .eulerAngles),
                            ["sample"] =
                                nav.BodyProgressWitnessSample,
                            ["depth"] =
                                Number(nav.BodyProgressWitnessDepth),
                            ["queries"] =
                                nav.BodyProgressWitnessQueries
                        },
                        ["attempts"] = nav.BodyProgressAttempts,
                        ["leg"] = nav.BodyProgressExpectedLeg,
                        ["remaining"] =
                            nav.BodyProgressRemaining,
                        ["maxProofMs"] = nav.authored
                            ? nav.authored.BodyProgressMaxProofMilliseconds
                            : 0D,
                        ["preparationVariant"] =
                            nav.authored
                                ? nav.authored.BodyProgressPreparationVariant
                                : -1,
                        ["preparationTarget"] =
                            nav.authored
                                ? Point(nav.authored.BodyProgressPreparationTarget)
                                : null,
                        ["preparationFailedTask"] =
                            nav.authored
                                ? nav.authored.BodyProgressFailedTask
                                : 0,
                        ["preparationFailure"] =
                            nav.authored
                                ? nav.authored.BodyProgressPreparationFailure
                                : null
                    },
                    ["pathRequests"] = nav.PathRequests,
                    ["reachabilityChecks"] =
                        nav.ReachabilityChecks,
                    ["replans"] = nav.Mind.Replans,
                    ["onMesh"] = onMesh,
                    ["pathPending"] =
                        onMesh && agent.pathPending,
                    ["hasPath"] = onMesh && agent.hasPath,
                    ["stopped"] = onMesh && agent.isStopped,
                    ["pathStatus"] = onMesh
                        ? agent.pathStatus.ToString() : null,
                    ["steeringTarget"] = onMesh
                        ? Point(agent.steeringTarget) : null,
                    ["desiredVelocity"] = onMesh
                        ? Point(agent.desiredVelocity) : null,
                    ["bodyVelocity"] = Point(body.velocity),
                    ["followTarget"] = actor.nativeBody &&
                                       actor.nativeBody.followTarget
                        ? Point(actor.nativeBody.followTarget.position)
                        : null,
                    ["followEuler"] = actor.nativeBody &&
                                      actor.nativeBody.followTarget
                        ? Point(actor.nativeBody.followTarget.eulerAngles)
                        : null,
                    ["remainingDistance"] = onMesh
                        ? Number(agent.remainingDistance)
                        : null
                };
                // stairHeight is null when no stair support height is set. floorProbe runs the
                // same pursuit-floor inspection FloorLost uses, at the current body position.
                data["support"] = new JObject
                {
                    ["soles"] = nav.GroundSupports,
                    ["acceleration"] = Number(nav.SupportAcceleration),
                    ["footGeometry"] = FootGeometry(poses),
                    ["stairHeight"] = nav.StairSupportHeight.HasValue
                        ? Number(nav.StairSupportHeight.Value) : null,
                    ["floorProbe"] = Floor(nav, body.position)
                };
                // The gait block is added only when an authored locomotion component is attached.
                // It embeds the same three-support and trajectory-abort snapshots the event
                // records use, and it reports supported-slide travel for feet 0 to 3. It reads
                // poses.walker.guard and poses.rig.source directly.
                var gait = nav.authored;
                if (gait)
                    data["gait"] = new JObject
                    {
                        ["motion"] = gait.MotionName,
                        ["time"] = Number(gait.AuthoredTime),
                        ["turning"] = gait.Turning,
                        ["narrow"] = gait.NarrowMode,
                        ["terrain"] = gait.TerrainMode,
                        ["bodyFollowing"] = gait.BodyFollowing,
                        ["canTranslate"] = gait.CanTranslate,
                        ["failure"] = gait.LastFailure,
                        ["footSteps"] = gait.BodyFootSteps,
                        ["footPlannerRejects"] = gait.BodyFootPlannerRejects,
                        ["capsuleGait"] = gait.CapsuleGait,
                        ["capsuleLandingProbes"] = gait.CapsuleLandingProbes,
                        ["capsuleFootRejects"] = gait.CapsuleFootRejects,
                        ["nextBodyDemand"] = Point(gait.BodyFootNextDemandDelta),
                        ["landingLead"] = Point(gait.BodyFootLandingLead),
                        ["demandFromCommand"] = gait.BodyFootDemandFromCommand,
                        ["stanceAdoption"] = new JObject
                        {
                            ["count"] = gait.BodyStanceAdoptions,
                            ["reason"] = gait.BodyStanceAdoptionReason,
                            ["anchorDrift"] = Number(gait.BodyStanceAnchorDrift),
                            ["nativeBindingDrift"] = Number(
                                gait.BodyStanceNativeBindingDrift)
                        },
                        ["adaptiveSupports"] = new JObject
                        {
                            ["enabled"] = gait.BodyAdaptiveSupportEnabled,
                            ["releasedLeg"] = gait.BodyAdaptiveReleaseLeg,
                            ["releases"] = gait.BodyAdaptiveReleases,
                            ["alternates"] = gait.BodyAdaptiveAlternates,
                            ["outwardStarts"] = gait.BodyAdaptiveOutwardStarts,
                            ["fitRejects"] = gait.BodyAdaptiveFitRejects,
                            ["failure"] = gait.BodyAdaptiveFailure
                        },
                        ["footTrajectory"] = new JObject
                        {
                            ["holding"] = gait.BodyTrajectoryHolding,
                            ["leg"] = gait.BodyTrajectoryLeg,
                            ["edge"] = gait.BodyTrajectoryEdge,
                            ["initialSupportsMask"] =
                                gait.BodyTrajectoryInitialSupports,
                            ["regionAttempts"] =
                                gait.BodyTrajectoryRegionAttempts,
                            ["regionRearms"] =
                                gait.BodyTrajectoryRegionRearms,
                            ["normalAttemptsMask"] =
                                gait.BodyTrajectoryNormalMask,
                            ["normalRearms"] =
                                gait.BodyTrajectoryNormalRearms,
                            ["plans"] = gait.BodyTrajectoryPlans,
                            ["edges"] = gait.BodyTrajectoryEdges,
                            ["rejects"] = gait.BodyTrajectoryRejects,
                            ["cacheHits"] = gait.BodyTrajectoryCacheHits,
                            ["landings"] = gait.BodyTrajectoryLandings,
                            ["clearedSteps"] = gait.BodyTrajectoryClearedSteps,
                            ["failure"] = gait.BodyTrajectoryFailure
                        },
                        ["threeSupport"] =
                            ThreeSupportData(gait),
                        ["landingAdvance"] = new JObject
                        {
                            ["landings"] =
                                gait.BodyLandingAdvanceLandings,
                            ["electiveSuppressed"] =
                                gait.BodyLandingAdvanceElectiveSuppressed,
                            ["releasedByProgress"] =
                                gait.BodyLandingAdvanceReleasedByProgress,
                            ["releasedByActualDenial"] =
                                gait.BodyLandingAdvanceReleasedByActualDenial,
                            ["releasedByRouteChange"] =
                                gait.BodyLandingAdvanceReleasedByRouteChange,
                            ["observedForwardMetres"] =
                                Number(gait.BodyLandingAdvanceForwardMetres),
                            ["distanceScope"] =
                                "Observed high-water body displacement during " +
                                "advance windows; includes external pushes and " +
                                "pre-rollback excursions. Not retained native " +
                                "route progress or acceptance travel."
                        },
                        ["footTrajectoryAbort"] =
                            TrajectoryAbortData(gait),
                        ["nativeGaitSource"] = gait.BodyFootNativeSourceValid,
                        ["strideCycle"] = new JObject
                        {
                            ["active"] = gait.StrideCycleActive,
                            ["starts"] = gait.StrideCycleStarts,
                            ["landings"] = gait.FlatStrideSteps,
                            ["rejectedPoses"] = gait.StrideCycleRejectedPoses,
                            ["entryFailure"] = gait.StrideCycleEntryFailure,
                            ["entryLeg"] = gait.StrideCycleEntryLeg
                        },
                        ["supportedSlide"] = new JObject
                        {
                            ["lastActualFixedFit"] = new JObject
                            {
                                ["gameTime"] =
                                    gait.BodyLastActualFitAt,
                                ["root"] =
                                    Point(gait.BodyLastActualFitRoot),
                                ["delta"] =
                                    Point(gait.BodyLastActualFitDelta),
                                ["failure"] =
                                    gait.BodyLastActualFitFailure,
                                ["leg"] =
                                    gait.BodyLastActualFitLeg,
                                ["protectedCandidateRejects"] =
                                    gait.BodyLastActualFitProtectedRejects,
                                ["worldCandidateRejects"] =
                                    gait.BodyLastActualFitWorldRejects,
                                ["previousCallbackRejects"] =
                                    gait.BodyLastActualFitPreviousRejects,
                                ["scope"] =
                                    "Last freshly executed actual fixed-foot " +
                                    "command fit. Failed hinge leg only; " +
                                    "candidate rejections, not collision " +
                                    "depth. Cache hits do not refresh this " +
                                    "receipt; check gameTime. Other probes " +
                                    "and successful-leg candidate failures " +
                                    "are excluded."
                            },
                            ["fixedProofs"] =
                                gait.BodySupportedSlideFixedProofs,
                            ["fixedRejects"] =
                                gait.BodySupportedSlideFixedRejects,
                            ["actualProofFits"] =
                                gait.BodySupportedSlideActualProofFits,
                            ["actualCacheHits"] =
                                gait.BodySupportedSlideActualCacheHits,
                            ["cacheUnexpiredReplacements"] =
                                gait.BodySupportedSlideUnexpiredReplacements,
                            ["cacheByCommandShape"] = new JObject
                            {
                                ["combined"] =
                                    FixedSlideCacheClass(gait, 0),
                                ["translationOnly"] =
                                    FixedSlideCacheClass(gait, 1),
                                ["zeroTranslation"] =
                                    FixedSlideCacheClass(gait, 2),
                                ["scope"] =
                                    "Inferred from command displacement and " +
                                    "heading. Misses count eligible lookups " +
                                    "only; fits count actual solver calls."
                            },
                            ["cheapBudgetRejects"] =
                                gait.BodySupportedSlideCheapBudgetRejects,
                            ["trajectoryProbes"] =
                                gait.BodySupportedSlideTrajectoryProofs,
                            ["samples"] =
                                gait.BodySupportedSlideSamples,
                            ["maxProofMs"] =
                                gait.BodySupportedSlideMaxProofMilliseconds,
                            ["offers"] =
                                gait.BodySupportedSlideOffers,
                            ["transitionOffers"] =
                                gait.BodySupportedSlideTransitionOffers,
                            ["commands"] =
                                gait.BodySupportedSlideCommands,
                            ["observedCommands"] =
                                gait.BodySupportedSlideObservedCommands,
                            ["applied"] =
                                gait.BodySupportedSlideApplied,
                            ["bodyLedApplied"] =
                                gait.BodySupportedSlideBodyLedApplied,
                            ["discarded"] =
                                gait.BodySupportedSlideDiscarded,
                            ["supportMask"] =
                                gait.BodySupportedSlideMask,
                            ["pending"] =
                                gait.BodySupportedSlidePending,
                            ["acceptedFootMetres"] =
                                Number(gait.BodySupportedSlideMetres),
                            ["observedCarryFootMetres"] =
                                Number(gait.BodySupportedSlideObservedMetres),
                            ["acceptedFitFootMetres"] =
                                Number(gait.BodySupportedSlideFitMetres),
                            ["spentPerFoot"] = new JArray(
                                Number(gait.BodySupportedSlideTravel(0)),
                                Number(gait.BodySupportedSlideTravel(1)),
                                Number(gait.BodySupportedSlideTravel(2)),
                                Number(gait.BodySupportedSlideTravel(3))),
                            ["failure"] =
                                gait.BodySupportedSlideFailure,
                            ["fixedFailure"] =
                                gait.BodySupportedSlideFixedFailure,
                            ["distanceScope"] =
                                "Foot sums, not root travel. Observed carry " +
                                "retains verified travel on refusal; " +
                                "accepted distances exclude refused " +
                                "publication. Root rollback travel " +
                                "excluded. Trajectory probes are forecasts."
                        },
                        ["supportRetarget"] = new JObject
                        {
                            ["attempts"] =
                                gait.BodySupportRetargetAttempts,
                            ["commands"] =
                                gait.BodySupportRetargetCommands,
                            ["applied"] =
                                gait.BodySupportRetargetApplied,
                            ["discarded"] =
                                gait.BodySupportRetargetDiscarded,
                            ["actualMetres"] =
                                Number(gait.BodySupportRetargetAppliedMetres),
                            ["pendingLeg"] =
                                gait.BodySupportRetargetPendingLeg,
                            ["failure"] =
                                gait.BodySupportRetargetFailure
                        },
                        ["orphanFoot"] = new JObject
                        {
                            ["attempts"] = gait.BodyOrphanAttempts,
                            ["landings"] = gait.BodyOrphanLandings,
                            ["idleFeet"] = gait.BodyOrphanIdleFeet,
                            ["activeLeg"] = gait.BodyOrphanActiveLeg,
                            ["failure"] = gait.BodyOrphanLastFailure
                        },
                        ["shallowLegQueriesAccepted"] =
                            poses.walker.guard.ShallowLegContacts,
                        ["maxShallowLegDepth"] =
                            Number(poses.walker.guard.MaxShallowLegDepth),
                        ["hingeWorldQueries"] = gait.HingeWorldQueries,
                        ["hingeWorldRejects"] = gait.HingeWorldRejects,
                        ["hingeWorldFailure"] = gait.LastHingeWorldFailure,
                        ["hingeSolver"] = new JObject
                        {
                            ["lastFailure"] =
                                poses.rig.source.LastAuthoredHingeFailure,
                            ["leg"] =
                                poses.rig.source.LastAuthoredHingeFailureLeg,
                            ["targetReachZ"] = new JArray(
                                poses.rig.source.LastAuthoredHingeTarget.x,
                                poses.rig.source.LastAuthoredHingeTarget.y),
                            ["preferredDegrees"] =
                                Number(poses.rig.source
                                    .LastAuthoredHingePreferredDegrees),
                            ["spanSamples"] =
                                poses.rig.source
                                    .LastAuthoredHingeSpanSamples,
                            ["clearanceRejects"] =
                                poses.rig.source
                                    .LastAuthoredHingeClearanceRejects,
                            ["priorSeedWinsIncludingProbes"] =
                                new JArray(poses.rig.source
                                    .AuthoredPriorPitchWins),
                            ["analyticSeedWinsIncludingProbes"] =
                                new JArray(poses.rig.source
                                    .AuthoredAnalyticPitchWins)
                        },
                        ["footRepairActive"] = gait.BodyFootRepairActive,
                        ["footRepairAttempts"] = gait.BodyFootRepairAttempts,
                        ["footRepairsStarted"] = gait.BodyFootRepairsStarted,
                        ["footRepairsCompleted"] =
                            gait.BodyFootRepairsCompleted,
                        ["footRepairsBlocked"] = gait.BodyFootRepairsBlocked,
                        ["footActiveLeg"] = gait.BodyFootActiveLeg,
                        ["retainedTimeouts"] = gait.RetainedBodyTimeouts,
                        ["footBlockerLeg"] = gait.BodyFootBlockerLeg,
                        ["footBlockerLandings"] =
                            gait.BodyFootBlockerLandings,
                        ["footSwingCancels"] = gait.BodyFootSwingCancels,
                        ["footSwingCancelReason"] =
                            gait.LastBodyFootSwingCancel,
                        ["footCandidateLeg"] = gait.LastBodyFootCandidateLeg,
                        ["footCandidateIndex"] = gait.LastBodyFootCandidate,
                        ["footPlanFailure"] = gait.LastBodyFootFailure,
                        ["furnitureFold"] = gait.FurnitureFold,
                        ["passageCenter"] = Point(gait.PassageCenter),
                        ["passageAxis"] = Point(gait.PassageAxis),
                        ["passageWidth"] = Number(gait.PassageWidth)
                    };
            }
            // Combat data is optional. aim is written only while combat owns the pose and is null
            // otherwise.
            if (actor.combat)
                data["combat"] = new JObject
                {
                    ["phase"] = actor.combat.Cycle.Phase.ToString(),
                    ["cycle"] = actor.combat.Cycle.Stamp.Cycle,
                    ["aim"] = actor.combat.OwnsPose
                        ? Point(actor.combat.FrozenAim) : null,
                    ["ownsPose"] = actor.combat.OwnsPose,
                    ["wantsStop"] = actor.combat.WantsStop,
                    ["damageRequests"] = actor.combat.DamageRequests,
                    ["unchangedReturnHandoffs"] =
                        actor.combat.UnchangedReturnHandoffs,
                    ["unchangedReturnSupportedRecovers"] =
                        actor.combat.UnchangedReturnSupportedRecovers,
                    ["standingProtected"] = new JObject
                    {
                        ["rejects"] =
                            actor.combat.StandingProtectedRejects,
                        ["sweeps"] =
                            actor.combat.StandingProtectedSweeps,
                        ["queries"] =
                            actor.combat.StandingProtectedQueries,
                        ["lastTime"] =
                            actor.combat.StandingProtectedLastTime,
                        ["lastPhase"] =
                            actor.combat.StandingProtectedLastPhase
                                .ToString(),
                        ["lastPart"] =
                            actor.combat.StandingProtectedLastPart,
                        ["lastStage"] =
                            actor.combat.StandingProtectedLastStage,
                        ["lastReason"] =
                            actor.combat.StandingProtectedLastReason,
                        ["lastEndpointDepth"] =
                            actor.combat.StandingProtectedLastDepth,
                        ["scope"] =
                            "Last refused standing-arm overlay, not current " +
                            "overlap. Protected transition starts at " +
                            "current-root gait; existing previous-frame " +
                            "world sweep unchanged."
                    },
                    ["failure"] = actor.combat.LastFailure,
                    ["lastCancellation"] =
                        actor.combat.LastCancellationFailure,
                    ["worldObstacle"] =
                        ColliderInfo(actor.combat.LastWorldObstacle)
                };
            // The network block appears only when the actor has a network component.
            if (actor.network)
                data["network"] = new JObject
                {
                    ["recoveryPending"] =
                        actor.network.RecoveryPending,
                    ["life"] = actor.network.Life,
                    ["sentFrames"] = actor.network.SentFrames,
                    ["peersReady"] = actor.network.PeersReady
                };
            // Identity and position are added last, inside the same try, so a failure earlier in
            // the method drops the whole record.
            ActorEvent(actor, "monster", data);
        }
        catch (Exception error)
        {
            Failed(error);
        }
    }

    /// <summary>
    /// Returns the actor's last side contact only if it is at most one second old on the unscaled
    /// clock, and null otherwise. Example: a contact stamped at 50.0 is reported at 50.7 with
    /// ageSeconds 0.7 and dropped at 51.2.
    /// </summary>
    private static JObject RecentSideContact(ObruchnikGameAdapter actor)
    {
        var age = Time.unscaledTimeAsDouble - actor.DiagnosticContactAt;
        if (age > 1)
            return null;
        // part is null when the contact's own collider is gone, and the obstacle goes through
        // ColliderInfo with the same rule.
        var contact = actor.DiagnosticContact;
        return new JObject
        {
            ["part"] = contact.thisCollider ? contact.thisCollider.name : null,
            ["obstacle"] = ColliderInfo(contact.otherCollider),
            ["point"] = Point(contact.point),
            ["normal"] = Point(contact.normal),
            ["separation"] = Number(contact.separation),
            ["ageSeconds"] = age
        };
    }

    /// <summary>
    /// Compares two foot sources for each leg. One is the walker's last published cache: point,
    /// swing and lowest sole Y from the walker rig's sole offsets. The other is the live bone
    /// bindings of the rig source: foot point, lowest sole Y, lower-leg tip and its gap to the
    /// foot. The lowest Y of the matching foot-carrier hulls is added too.
    /// </summary>
    private static JArray FootGeometry(ObruchnikPhysicalState poses)
    {
        var result = new JArray();
        var walker = poses.walker;
        // No walker or feet array gives an empty list instead of an error.
        if (!walker || walker.feet == null)
            return result;
        for (var index = 0; index < walker.feet.Length; index++)
        {
            var foot = walker.feet[index];
            // The minima start at positive infinity, so a leg with no sole offsets, no bound bone
            // or no matching hull shows null through Number.
            var soleMinimum = float.PositiveInfinity;
            var hullMinimum = float.PositiveInfinity;
            var liveSoleMinimum = float.PositiveInfinity;
            Vector3? livePoint = null, liveLowerTip = null;
            // The walker's feet and rig.source.legs share an index, so leg i here means leg i in
            // both.
            var source = poses.rig.source;
            var legRig = source.legs[index];
            // Find returns the first binding whose node is this leg's foot. Live foot values are
            // computed only when that binding has a bone.
            var footBinding = System.Array.Find(
                source.bindings,
                b => b.node == legRig.foot);
            if (footBinding.bone)
            {
                // Multiplying the bone's world matrix by the inverse binding offset recovers the
                // rig node's world pose, and column 3 of that matrix is its world position.
                var footPose = footBinding.bone.localToWorldMatrix *
                               footBinding.offset.inverse;
                livePoint = (Vector3)footPose.GetColumn(3);
                // footOffset places the sole frame relative to the foot node. Each sole offset is
                // transformed through it, and only the world Y is kept.
                var footMatrix = footPose * legRig.footOffset;
                foreach (var offset in legRig.soleOffsets)
                    liveSoleMinimum = Mathf.Min(
                        liveSoleMinimum,
                        footMatrix.MultiplyPoint3x4(offset).y);
            }
            var lowerBinding = System.Array.Find(
                source.bindings,
                b => b.node == legRig.lower);
            // The lower-leg tip is the point source.lengths.z along the lower node's local X axis.
            // Its distance to the live foot point is reported as liveLowerFootGap, and only when
            // both points exist.
            if (lowerBinding.bone)
                liveLowerTip = (lowerBinding.bone.localToWorldMatrix *
                                lowerBinding.offset.inverse)
                               .MultiplyPoint3x4(new Vector3(
                                   source.lengths.z,
                                   0,
                                   0));
            // The cached sole minimum uses the published foot position and rotation, so it
            // reflects the last tick the walker published, not the live bones.
            foreach (var offset in walker.rig.legs[index].soleOffsets)
                soleMinimum = Mathf.Min(
                    soleMinimum,
                    (foot.position + foot.rotation * offset).y);
            // Hulls are matched by name: leg index 0 looks for names containing _Rib1_ and ending
            // with _FootCarrier, compared ordinally. Only the Unity existence test applies here,
            // unlike the enabled filter in Overlaps. min.y is the bottom of the world-space
            // bounding box, not of the mesh itself.
            foreach (var hull in poses.hulls)
                if (hull &&
                    hull.name.Contains("_Rib" + (index + 1) + "_") &&
                    hull.name.EndsWith("_FootCarrier", StringComparison.Ordinal))
                    hullMinimum = Mathf.Min(hullMinimum, hull.bounds.min.y);
            result.Add(new JObject
            {
                ["leg"] = index,
                ["point"] = Point(foot.position),
                ["pointSource"] =
                    "last-published-walker-cache",
                ["swing"] = foot.swing,
                ["soleMinY"] = Number(soleMinimum),
                ["hullMinY"] = Number(hullMinimum),
                ["livePoint"] = livePoint.HasValue
                    ? Point(livePoint.Value) : null,
                ["liveSoleMinY"] = Number(liveSoleMinimum),
                ["liveLowerTip"] = liveLowerTip.HasValue
                    ? Point(liveLowerTip.Value) : null,
                ["liveLowerFootGap"] =
                    liveLowerTip.HasValue && livePoint.HasValue
                        ? Number(Vector3.Distance(
                            liveLowerTip.Value,
                            livePoint.Value)) : null
            });
        }
        return result;
    }

    /// <summary>
    /// Finds the deepest penetration of the movement capsule and of any hull into world geometry.
    /// Candidates come from one axis-aligned box query on the movement world mask that ignores
    /// triggers. The box covers the capsule and every enabled hull; without a capsule it starts as
    /// a zero-size box at the body position.
    /// </summary>
    private static JObject Overlaps(ObruchnikPhysicalState poses)
    {
        var capsule = poses.MovementCapsule;
        var bounds = capsule
            ? capsule.bounds
            : new Bounds(poses.body.position, Vector3.zero);
        // Disabled hulls do not enlarge the query box.
        foreach (var hull in poses.hulls)
            if (hull && hull.enabled)
                bounds.Encapsulate(hull.bounds);
        // OverlapBoxNonAlloc fills at most nearby.Length (128) entries and returns how many it
        // wrote. The box is world-aligned because the rotation is identity, and Bounds.extents are
        // already half-sizes.
        var count = Physics.OverlapBoxNonAlloc(
            bounds.center,
            bounds.extents,
            nearby,
            Quaternion.identity,
            poses.MovementWorldMask,
            QueryTriggerInteraction.Ignore);
        // One budget of 96 penetration tests is shared. The capsule draws from it first, then the
        // hulls in order, and the hull loop stops once it reaches zero.
        var remaining = OverlapBudget;
        var capsuleOverlap = DeepestOverlap(
            capsule,
            poses,
            count,
            ref remaining);
        var hullOverlap = default(Overlap);
        foreach (var hull in poses.hulls)
        {
            if (remaining == 0)
                break;
            var overlap = DeepestOverlap(hull, poses, count, ref remaining);
            // The strict greater-than keeps the earliest hull on ties, and leaves the default (no
            // obstacle) when no hull found anything.
            if (overlap.Depth > hullOverlap.Depth)
                hullOverlap = overlap;
        }
        // Only the entries the query wrote are cleared, since DeepestOverlap never reads past
        // count.
        System.Array.Clear(nearby, 0, count);
        // truncated is true when the query filled the buffer, so more colliders may have been
        // missed. It is also true when the budget reached exactly zero, even if nothing was left
        // to test.
        return new JObject
        {
            ["capsule"] = capsuleOverlap.Json(),
            ["hullGeometry"] = hullOverlap.Json(),
            ["worldBoundsMin"] = Point(bounds.min),
            ["worldBoundsMax"] = Point(bounds.max),
            ["truncated"] = count == nearby.Length || remaining == 0
        };
    }

    /// <summary>
    /// Tests one body collider against the first count candidates and returns its deepest counted
    /// penetration. A missing or disabled part returns a default value and spends no budget.
    /// </summary>
    private static Overlap DeepestOverlap(
        Collider part,
        ObruchnikPhysicalState poses,
        int count,
        ref int remaining)
    {
        if (!part || !part.enabled)
            return default;
        var overlap = new Overlap();
        var bounds = part.bounds;
        var transform = part.transform;
        for (var index = 0;
             index < count && remaining > 0;
             index++)
        {
            var other = nearby[index];
            // Colliders on the actor's own rigidbody and those whose bounds do not intersect are
            // skipped before the budget is charged, so only real ComputePenetration calls use it
            // up.
            if (!other || other.attachedRigidbody == poses.body ||
                !bounds.Intersects(other.bounds))
                continue;
            remaining--;
            var otherTransform = other.transform;
            // ComputePenetration returns false when there is no contact. A contact that is not
            // deeper than the current best is discarded before the terrain test, so on equal depth
            // the first collider found is kept.
            if (!Physics.ComputePenetration(
                    part,
                    transform.position,
                    transform.rotation,
                    other,
                    otherTransform.position,
                    otherTransform.rotation,
                    out var normal,
                    out var depth) ||
                depth <= overlap.Depth)
                continue;
            // Terrain skin: for the capsule, or for a mesh that
            // ObruchnikTerrainSkinGuard.FootOrAnkle accepts, a shallow contact with floor-like
            // static geometry is not reported.
            var ignoreTerrainGeometry = false;
            if (part == poses.MovementCapsule)
                ignoreTerrainGeometry = true;
            else if (part is MeshCollider mesh)
                ignoreTerrainGeometry =
                    ObruchnikTerrainSkinGuard.FootOrAnkle(mesh);
            // All conditions must hold: no rigidbody on the other collider, its layer in the
            // support mask, an upward push-out normal (y above 0.85), depth at most 0.025, and its
            // top no more than 0.04 above the body position. Example: a floor whose top is body.y
            // + 0.02, with depth 0.01 and normal (0,1,0), is skipped; the same floor at depth 0.03
            // is recorded.
            ignoreTerrainGeometry = ignoreTerrainGeometry &&
                !other.attachedRigidbody &&
                (poses.supportMask.value &
                 (1 << other.gameObject.layer)) != 0 &&
                normal.y > 0.85f && depth <= 0.025f &&
                other.bounds.max.y <= poses.body.position.y + 0.04f;
            // A skipped contact does not raise the best depth, so a later, shallower contact with
            // other geometry can still be recorded.
            if (ignoreTerrainGeometry)
                continue;
            overlap = new Overlap(part, other, normal, depth);
        }
        return overlap;
    }
}
