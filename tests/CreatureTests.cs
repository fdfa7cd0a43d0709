/*
 * Runs the creature end to end inside a Creature harness that installs the hooks, spawns the
 * enemy, ticks frames and makes the game's own calls, such as death RPCs, grabs, impacts, hurt
 * colliders and stuns. Each test builds its own creature with the player at a chosen spot and
 * reads the outcome from the pose state, the mind state, the combat cycle, health and the ordered
 * list of sounds played. The last two tests reach into the network transport by reflection, and
 * point BEPINEX_ROOT at a throwaway directory to read the diagnostics file.
 */
using System.Linq;
using Obruchnik.Animations;
using Obruchnik.Runtime;
using Obruchnik.Technical;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Obruchnik.Tests;

// The plug-in's jobs on the spawned creature, each run the way the game runs it: the hooks installed, the
// director spawning the enemy, frames ticked, and the game's own calls.
public class CreatureTests
{
    /// <summary>
    /// Puts the player at the given position (the origin by default), spawns the creature and ticks
    /// once. Every test starts from this state.
    /// </summary>
    static Creature Spawned(Vector3 player = default)
    {
        var creature = new Creature(player);
        creature.Spawn();
        creature.Tick();
        return creature;
    }

    [Fact]
    public void SpawnStandsTheCreatureOnTheFloorAndJoinsItToTheGame()
    {
        using var creature = Spawned();
        Assert.True(creature.Parent.Spawned);
        Assert.True(creature.Adapter.Initialized, creature.Adapter.PresentationFailure);
        Assert.True(creature.Adapter.StandingSupported);
        Assert.Equal(PhysicalPoseState.Ready, creature.Poses.State);
        Assert.True(creature.Navigation.Initialized && creature.Locomotion.Initialized);
        Assert.True(creature.Adapter.combat && creature.Adapter.network);
        // Each foot rests between 1 cm below and 5 cm above y = 0.
        Assert.All(creature.Poses.walker.feet, foot => Assert.InRange(foot.position.y, -.01f, .05f));
        Assert.Equal("spawn", creature.Sounds.Single());
    }

    [Fact]
    public void PlayerKilledByThisEnemyStartsTheKillLaugh()
    {
        using var creature = Spawned(new Vector3(3, 0, -3));
        var player = creature.Player; var reactions = creature.Reactions.Controller;
        // A death whose killer index is -1 leaves the face without a reaction. deadSet is cleared
        // before the second report, which names this enemy's own index.
        player.PlayerDeathRPC(-1, new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
        Assert.Equal(FaceReaction.None, reactions.Active);
        player.deadSet = false;
        player.PlayerDeathRPC(SemiFunc.EnemyGetIndex(creature.Enemy), new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
        Assert.Equal(FaceReaction.KillLaugh, reactions.Active);
        Assert.Contains("kill_laugh", creature.Sounds);
    }

    [Fact]
    public void FirstPlayerToGrabItBecomesItsTarget()
    {
        using var creature = Spawned(new Vector3(0, 0, -4));
        var other = creature.AddPlayer(new Vector3(2, 0, -4)); other.isDisabled = true;
        // 110 frames on their own leave the mind Idle, so the chase that follows comes from the
        // grab.
        creature.Tick(110);
        Assert.Equal(MindState.Idle, creature.Navigation.Mind.State);
        creature.Grab.GrabStarted(creature.Player.GetComponentInChildren<PhysGrabber>());
        // The disabled second player grabs after the first, and the target stays the first
        // grabber.
        creature.Grab.GrabStarted(other.GetComponentInChildren<PhysGrabber>());
        creature.Tick();
        Assert.Equal(MindState.Chase, creature.Navigation.Mind.State);
        Assert.Same(creature.Player, creature.Enemy.TargetPlayerAvatar);
    }

    [Fact]
    public void HeavyImpactsHurtItUnlessItIsANotValuableObject()
    {
        using var creature = Spawned();
        Assert.False(creature.Impact.isNotValuable);
        creature.Impact.onImpactHeavy.Invoke();
        // One heavy impact costs 25 from the starting health.
        Assert.Equal(EnemyFoundation.StartingHealth - 25, creature.Health.healthCurrent);
        creature.Grab.gameObject.AddComponent<NotValuableObject>();
        var other = creature.Grab.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
        creature.Tick();
        // After a NotValuableObject is added and a frame runs, the detector added alongside it is
        // flagged isNotValuable.
        Assert.True(other.isNotValuable);
    }

    [Fact]
    public void PlayerDiveHitsItAsAVeryHeavyEnemyAndNotesTheHitStop()
    {
        using var creature = Spawned(new Vector3(0, 0, -2));
        var stun = creature.Enemy.GetComponent<EnemyStateStunned>();
        var dive = creature.Player.tumble.hurtCollider; dive.enemyStunType = EnemyType.Heavy;
        // The tumble's hurt collider counts as a hit but leaves the stun timer at 0. It sets the
        // freeze timer to the collider's own freeze time, and after a frame the pose is still
        // Ready.
        Assert.True(dive.EnemyHurt(creature.Enemy));
        Assert.Equal(0, stun.stunTimer);
        Assert.Equal(dive.enemyFreezeTime, creature.Enemy.FreezeTimer);
        creature.Tick();
        Assert.Equal(PhysicalPoseState.Ready, creature.Poses.State);
        // The same hurt collider outside a player's tumble stuns it.
        var plain = creature.Scene.Add<HurtCollider>("Hurt"); plain.enemyStunType = EnemyType.Heavy;
        plain.EnemyHurt(creature.Enemy);
        Assert.True(stun.stunTimer > 0);
    }

    [Fact]
    public void MindChasesAVisiblePlayerAndTheBodyWalksToItOnPlantedFeet()
    {
        using var creature = Spawned(new Vector3(0, 0, 6));
        // After 90 frames with the player 6 m away on z, the mind is Suspended. The next 30 frames
        // turn it to Chase, with the notice face and sound.
        creature.Tick(90);
        Assert.Equal(MindState.Suspended, creature.Navigation.Mind.State);
        var start = creature.Poses.body.position;
        var plants = Enumerable.Range(0, 4).Sum(creature.Locomotion.PlantSerial);
        creature.Tick(30);
        Assert.Equal(MindState.Chase, creature.Navigation.Mind.State);
        Assert.Same(creature.Player, creature.Enemy.TargetPlayerAvatar);
        Assert.Equal(FaceReaction.Notice, creature.Reactions.Controller.Active);
        Assert.Contains("notice", creature.Sounds);
        creature.Tick(50);
        var moved = creature.Poses.body.position - start;
        // Over the next 50 frames the body moves more than 0.5 along z and less than 0.05
        // sideways. The summed plant serials of the four legs rise, and at least three feet touch
        // the ground.
        Assert.True(moved.z > .5f && Mathf.Abs(moved.x) < .05f, moved.ToString());
        Assert.True(Enumerable.Range(0, 4).Sum(creature.Locomotion.PlantSerial) > plants);
        Assert.True(creature.Locomotion.GroundContacts >= 3);
    }

    [Fact]
    public void StandingStrikeWarnsThenThrustsItsSpikeIntoThePlayer()
    {
        using var creature = Spawned(new Vector3(0, 0, 5));
        var combat = creature.Adapter.combat; var armed = false;
        // Ticks up to 300 frames, stopping at the first change in the player's health, and notes
        // whether damage was armed on any frame.
        for (int i = 0; i < 300 && creature.Player.playerHealth.health == 100; i++) { creature.Tick(); armed |= combat.DamageArmed; }
        Assert.True(armed);
        Assert.Equal(CombatPhase.ThrustLeft, combat.Cycle.Phase);
        // The single damage request takes health from 100 to 50 while the cycle is still in
        // ThrustLeft.
        Assert.Equal(50, creature.Player.playerHealth.health);
        Assert.Equal(1, combat.DamageRequests);
        Assert.Equal(new[] { "spawn", "notice", "tension", "thrust" }, creature.Sounds);
    }

    [Fact]
    public void NativeStunDownsTheBodyAndItGetsUpAgain()
    {
        using var creature = Spawned();
        // A one-second native stun puts the pose into StunEnter at once, and 30 frames later into
        // Stunned.
        creature.Enemy.GetComponent<EnemyStateStunned>().Set(1f);
        Assert.Equal(PhysicalPoseState.StunEnter, creature.Poses.State);
        Assert.Contains("stun_enter", creature.Sounds);
        creature.Tick(30);
        Assert.Equal(PhysicalPoseState.Stunned, creature.Poses.State);
        // The engine reports the floor under the downed body.
        for (int i = 0; i < 400 && creature.Poses.State != PhysicalPoseState.Ready; i++) { creature.Touch(creature.Floor, Vector3.up); creature.Tick(); }
        Assert.Equal(PhysicalPoseState.Ready, creature.Poses.State);
        // The body gets up once within 400 frames of floor contacts, and the recovery count shows
        // exactly one recovery.
        Assert.Equal(1, creature.Poses.RecoveryCount);
    }

    [Fact]
    public void HurtAndDeathPlayTheirCuesAndDeathDespawns()
    {
        using var creature = Spawned();
        // The first, small hurt is counted as one hurt event. The 1000-point hurt then kills the
        // creature, which plays another hurt cue, then the death cue, and despawns the parent.
        creature.Health.Hurt(10, Vector3.forward);
        Assert.Equal(1, creature.Adapter.HurtEvents);
        creature.Health.Hurt(1000, Vector3.forward);
        Assert.True(creature.Adapter.Dead);
        Assert.Equal(new[] { "spawn", "hurt", "hurt", "death" }, creature.Sounds);
        Assert.False(creature.Parent.Spawned);
    }

    [Fact]
    public void SpiderLegProxiesFollowTheSteppingLegs()
    {
        using var creature = Spawned(new Vector3(0, 0, 6));
        var presentation = creature.Skin.GetComponent<ObruchnikSpiderLegPresentation>();
        // Bone 1 of the skin is one of the proxies. After 170 frames of walking, its local
        // rotation has turned by more than a degree.
        var proxy = creature.Skin.bones[1]; var before = proxy.localRotation;
        creature.Tick(170);
        Assert.True(Quaternion.Angle(before, proxy.localRotation) > 1);
        // The bound joints have drifted from their bind gaps; the proxies close them.
        var seams = presentation.SampleSeams();
        // The sampled seam pair must read above 0.1 in x and below 0.01 in y.
        Assert.True(seams.x > .1f && seams.y < .01f, seams.ToString());
    }

    [Fact]
    public void TransportCapturesAFrameOfTheLiveBodyThatTheProtocolCarries()
    {
        using var creature = Spawned();
        // Offline there is no peer to send to, so the transport's own capture is called as its sender would.
        var frame = (ObruchnikNetFrame)typeof(ObruchnikNetTransport).GetMethod("Capture", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(creature.Adapter.network, null);
        Assert.Equal(creature.Enemy.GetComponent<PhotonView>().ViewID, frame.View);
        // The captured frame carries the enemy's view ID, and it survives an encode/decode round
        // trip with its physical state, its Idle phase and its joints unchanged and flag bit 0
        // set.
        Assert.True(ObruchnikNetProtocol.TryDecode(ObruchnikNetProtocol.Encode(frame), out var decoded));
        Assert.Equal((byte)PhysicalPoseState.Ready, decoded.Physical);
        Assert.Equal(CombatPhase.Idle, decoded.Phase);
        Assert.Equal(frame.Joints, decoded.Joints);
        Assert.Equal(1, decoded.Flags & 1);
    }

    [Fact]
    public void ExtendedLoggingRecordsTheLiveCreature()
    {
        // A fresh directory under the temp path, named with a GUID, so that runs do not share
        // files.
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obruchnik-" + System.Guid.NewGuid().ToString("N"));
        System.Environment.SetEnvironmentVariable("BEPINEX_ROOT", root);
        try
        {
            using var creature = Spawned(new Vector3(0, 0, 6));
            var plugin = creature.Scene.Add<ObruchnikPlugin>("BepInEx");
            // Binding the setting and then setting Value to true turns on extended logging for the
            // 30 frames that follow.
            plugin.Config.Bind("Diagnostics", "ExtendedLogging", false).Value = true;
            creature.Tick(30);
            plugin.enabled = false;
            // The file is read after the plugin is disabled. It is the first file in the
            // diagnostics folder, and the first line whose event is monster must carry the enemy's
            // view ID.
            var records = System.IO.File.ReadAllLines(System.IO.Directory.GetFiles(System.IO.Path.Combine(root, "Obruchnik-Diagnostics"))[0]);
            var monster = Newtonsoft.Json.Linq.JObject.Parse(records.First(line => line.Contains("\"event\":\"monster\"")));
            Assert.Equal(creature.Enemy.GetComponent<PhotonView>().ViewID, (int)monster["view"]);
        }
        finally
        {
            // Runs even when an assertion fails: it clears the variable and deletes the directory
            // with everything in it.
            System.Environment.SetEnvironmentVariable("BEPINEX_ROOT", null);
            if (System.IO.Directory.Exists(root)) System.IO.Directory.Delete(root, true);
        }
    }
}
