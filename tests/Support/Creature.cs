/*
 * Builds the fixture in order: hooks, level objects and singletons, an optional player, then
 * BuildPrefab. BuildPrefab adds every component to one inactive Enemy object and wires their
 * fields by hand. The combat pose bank is written into ObruchnikCombatPoseBank's private static
 * packaged field, so Packaged returns it without reading a file. Dispose clears that field,
 * uninstalls the hooks and disposes the scene. Tests call Spawn to start the creature, Tick to run
 * frames with a plain velocity step, and Touch to deliver contacts by hand; Sounds records each
 * sound id the audio presenter starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obruchnik.Animations;
using Obruchnik.Runtime;
using Obruchnik.Technical;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Obruchnik.Tests;

// The Obruchnik prefab as the mod's bundle and Obruchnik.data.json would deliver it (EnemyParent > Enemy with
// the game's enemy components and the mod's, their serialized fields set), in a level: a floor on layer 18,
// a level point, the game's singletons and one player. The hooks are installed; Dispose uninstalls them.
public sealed class Creature : IDisposable
{
    public readonly Scene Scene = new();
    public EnemyParent Parent; public Enemy Enemy; public EnemyHealth Health; public EnemyRigidbody NativeBody;
    public PhysGrabObject Grab; public PhysGrabObjectImpactDetector Impact; public ObruchnikGameAdapter Adapter;
    public ObruchnikNavigationAdapter Navigation; public ObruchnikAuthoredLocomotion Locomotion; public ObruchnikPhysicalState Poses;
    public ObruchnikTerrainRig Rig; public ObruchnikAudioPresenter Audio; public ObruchnikOrganicReactionPlayer Reactions;
    public SkinnedMeshRenderer Skin; public PlayerAvatar Player; public BoxCollider Floor;
    public readonly List<string> Sounds = new();
    /// <summary>
    /// Reflection handle on the private static packaged field. Packaged keeps and returns a loaded
    /// bank, so Dispose resets this field to null so that no later test finds this bank.
    /// </summary>
    static readonly System.Reflection.FieldInfo packagedPoses = typeof(ObruchnikCombatPoseBank).GetField("packaged", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// default, the origin, means no player, so a player at exactly the origin has to be added
    /// later with AddPlayer.
    /// </summary>
    public Creature(Vector3 player = default)
    {
        ObruchnikDirectorHooks.Install();
        // A 40 by 40 m floor whose top is at y 0, on layer 18.
        Floor = Box("Floor", new Vector3(0, -.5f, 0), new Vector3(40, 1, 40)); Floor.gameObject.layer = 18;
        Scene.Make("LevelPoint", position: new Vector3(0, 0, 0)).AddComponent<LevelPoint>();
        Scene.Add<RunManager>("RunManager").levelsCompleted = 3;
        Scene.Add<LevelGenerator>("LevelGenerator").Generated = true;
        Scene.Add<EnemyDirector>("EnemyDirector");
        Scene.Add<GameDirector>("GameDirector").currentState = GameDirector.gameState.Main;
        // The persistent audio object is inactive and has one AudioSource.
        var voice = Scene.Make("AudioPersistent"); voice.AddComponent<AudioSource>(); voice.SetActive(false);
        Scene.Add<AudioManager>("AudioManager").AudioPersistent = voice;
        if (player != default) Player = AddPlayer(player);
        BuildPrefab();
    }

    BoxCollider Box(string name, Vector3 center, Vector3 size)
    {
        var box = Scene.Make(name, position: center).AddComponent<BoxCollider>(); box.size = size; return box;
    }

    // A player as the game builds one: avatar with view, health, vision target, body collider, tumble with its
    // hurt collider and grab object, and a grabber.
    public PlayerAvatar AddPlayer(Vector3 at)
    {
        // The root stays inactive while components and references are set, and is activated only
        // at the end. Unity defers an inactive object's Awake and OnEnable until activation, so
        // they see the finished wiring.
        var root = Scene.Make("Player", position: at); root.SetActive(false);
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.photonView = root.AddComponent<PhotonView>();
        avatar.playerHealth = root.AddComponent<PlayerHealth>();
        avatar.PlayerVisionTarget = root.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = Scene.Make("Vision", root.transform, Vector3.up * 1.5f).transform;
        avatar.RoomVolumeCheck = root.AddComponent<RoomVolumeCheck>();
        var body = Scene.Make("Collision", root.transform).AddComponent<CapsuleCollider>();
        // A layer 6 capsule spanning y 0 to 2 above the player root, radius 0.3.
        body.gameObject.layer = 6; body.center = Vector3.up; body.radius = .3f; body.height = 2;
        avatar.playerCollider = body; avatar.playerAvatarCollision = root.AddComponent<PlayerAvatarCollision>();
        avatar.playerAvatarCollision.Collider = body;
        var tumble = avatar.tumble = Scene.Make("Tumble", root.transform).AddComponent<PlayerTumble>();
        tumble.physGrabObject = tumble.gameObject.AddComponent<PhysGrabObject>();
        tumble.gameObject.AddComponent<Rigidbody>();
        // The tumble uses the same body capsule as its only collider.
        tumble.colliders = new Collider[] { body };
        tumble.hurtCollider = Scene.Make("Hurt", tumble.transform).AddComponent<HurtCollider>();
        Scene.Make("Grabber", root.transform).AddComponent<PhysGrabber>().playerAvatar = avatar;
        root.SetActive(true);
        return avatar;
    }

    static Mesh Cube(Vector3 center, Vector3 size)
    {
        var mesh = new Mesh(); var points = new Vector3[8];
        // Bits 0, 1 and 2 of i pick -1 or +1 on x, y and z, so the eight points are the box
        // corners; i = 5 gives (+1, -1, +1) times half the size. The mesh gets vertices and bounds
        // but no triangles.
        for (int i = 0; i < 8; i++) points[i] = center + Vector3.Scale(size * .5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
        mesh.vertices = points; mesh.RecalculateBounds(); return mesh;
    }

    // The prefab: EnemyParent > Enemy, inactive until the director spawns it, with the rig of four
    // three-link legs that the data file restores (77 nodes, as the network frame carries).
    void BuildPrefab()
    {
        var root = Scene.Make("Obruchnik");
        Parent = root.AddComponent<EnemyParent>();
        var director = root.AddComponent<ObruchnikDirectorAdapter>(); director.parent = Parent;
        var enemyObject = Scene.Make("Enemy", root.transform); enemyObject.SetActive(false);
        Parent.EnableObject = enemyObject;
        Enemy = enemyObject.AddComponent<Enemy>();
        Health = enemyObject.AddComponent<EnemyHealth>();
        enemyObject.AddComponent<PhotonView>();
        var stun = enemyObject.AddComponent<EnemyStateStunned>();
        var spawn = enemyObject.AddComponent<EnemyStateSpawn>();
        var despawn = enemyObject.AddComponent<EnemyStateDespawn>();
        var investigate = enemyObject.AddComponent<EnemyStateInvestigate>();
        var vision = enemyObject.AddComponent<EnemyVision>();
        var nativeNavigation = enemyObject.AddComponent<EnemyNavMeshAgent>();
        var agent = enemyObject.AddComponent<NavMeshAgent>();
        // The same object is the physical body: the game's rigidbody, grab and impact parts, then the mod's.
        var t = enemyObject.transform;
        vision.VisionTransform = Scene.Make("Eye", t, new Vector3(0, 1.6f, .8f)).transform;
        NativeBody = enemyObject.AddComponent<EnemyRigidbody>(); NativeBody.enemy = Enemy; Enemy.Rigidbody = NativeBody;
        NativeBody.followTarget = Scene.Make("Follow", t).transform; NativeBody.grabForceNeeded = new GrabForce();
        var body = enemyObject.AddComponent<Rigidbody>();
        Grab = enemyObject.AddComponent<PhysGrabObject>();
        Impact = enemyObject.AddComponent<PhysGrabObjectImpactDetector>();
        var animator = enemyObject.AddComponent<Animator>();
        // The enemy object's own transform serves as both transforms Configure takes.
        EnemyFoundation.Configure(Parent, Enemy, Health, t, t);

        Rig = enemyObject.AddComponent<ObruchnikTerrainRig>();
        // bones is indexed by node, and the leg records in Rig.legs hold node indices into it, as
        // bones[leg.hip] below uses.
        var bones = Tests.Rig.Legs(Scene, Rig, t, ObruchnikNetProtocol.Nodes); var legs = Rig.legs;

        // Skin: one body hull, the protected volume, and the spider-leg proxies of the skinned mesh.
        var hull = Scene.Make("TerrainSkin.B01_Body", t).AddComponent<MeshCollider>();
        // The hull cube spans y 0.02 to 1.6 and the protected volume spans 0.9 to 1.7; both are
        // convex and on layer 8.
        hull.gameObject.layer = 8; hull.convex = true; hull.sharedMesh = Cube(new Vector3(0, .81f, 0), new Vector3(1, 1.58f, 1.6f));
        var volume = Scene.Make("ProtectedVolume", t).AddComponent<MeshCollider>();
        volume.gameObject.layer = 8; volume.convex = true; volume.sharedMesh = Cube(new Vector3(0, 1.3f, 0), new Vector3(1.2f, .8f, .9f));
        var frame = Scene.Make(ObruchnikSpiderLegRetarget.BodyBone, t, Vector3.up * 1.2f).transform;
        var skinBones = new List<Transform> { frame };
        // For each of the four legs, a hip marker goes under the body frame at the hip bone's
        // position and is not added to the skin. Four proxies follow, parented to the upper,
        // middle, lower and foot bones, so the skin ends with the frame plus 16 proxies.
        for (int rib = 1; rib <= 4; rib++)
        {
            var leg = legs[rib - 1];
            Scene.Make(ObruchnikSpiderLegRetarget.HipName(rib), frame).transform.position = bones[leg.hip].position;
            int[] drivers = { leg.upper, leg.middle, leg.lower, leg.foot };
            for (int j = 0; j < 4; j++)
            {
                var proxy = Scene.Make(ObruchnikSpiderLegRetarget.JointName(rib, j), bones[drivers[j]]).transform;
                proxy.position = bones[drivers[j]].position;
                skinBones.Add(proxy);
            }
            // Turns each of the leg's first three proxies to face the next one; the foot proxy has
            // no next one and keeps its rotation.
            for (int j = skinBones.Count - 4; j < skinBones.Count - 1; j++) skinBones[j].rotation = Quaternion.LookRotation(skinBones[j + 1].position - skinBones[j].position);
        }
        Skin = Scene.Make("Mesh", t).AddComponent<SkinnedMeshRenderer>(); Skin.bones = skinBones.ToArray();

        // Two front arms (yaw > pitch > middle > distal, a spike on the distal) and the combat pose bank that the
        // package ships: each spike thrusts out in its own window of the standing sheet.
        var paths = new List<string>(); var spikes = new List<MeshCollider>(); var armBones = new List<Transform>();
        foreach (var (side, x, id) in new[] { ("Left", -.35f, 0), ("Right", .35f, 1) })
        {
            var yaw = Scene.Make($"B2{id}_Arm_Front{side}_Yaw", t, new Vector3(x, 1.3f, .5f)).transform;
            var pitch = Scene.Make($"B2{2 + id}_Arm_Front{side}_Pitch", yaw).transform;
            var middle = Scene.Make($"B2{6 + id}_Arm_Front{side}_Middle", pitch, new Vector3(0, 0, .05f)).transform;
            var distal = Scene.Make($"B3{4 + id}_Arm_Front{side}_Distal", middle, new Vector3(0, 0, .05f)).transform;
            var spike = Scene.Make($"TerrainSkin.B3{8 + id}_Arm_Front{side}_Slider", distal).AddComponent<MeshCollider>();
            spike.gameObject.layer = 8; spike.convex = true; spike.sharedMesh = Cube(new Vector3(0, 0, .05f), new Vector3(.06f, .06f, .1f)); spikes.Add(spike);
            // Each arm bone's path is the chain of names from the yaw down to it, joined by '/'.
            // armBones and paths share one order: left bones 0 to 3, right bones 4 to 7, with the
            // distal at b % 4 == 3.
            foreach (var bone in new[] { yaw, pitch, middle, distal }) { armBones.Add(bone); paths.Add(string.Join("/", new[] { yaw, pitch, middle, distal }.TakeWhile(b => b != bone).Append(bone).Select(b => b.name))); }
        }
        var times = new[] { 0, 1.25f, 1.43f, 1.83f, 2.01f, 2.41f, 15 };
        var values = new List<float>();
        for (int f = 0; f < times.Length; f++)
            for (int b = 0; b < armBones.Count; b++)
            {
                var p = armBones[b].localPosition; var q = armBones[b].localRotation;
                // Only distal bones change, each at one frame: left at frame 2 (1.43 s) and right
                // at frame 4 (2.01 s), with z set to 0.45. The frames on either side keep the
                // authored pose, so the left spike goes out and back between 1.25 and 1.83 s and
                // the right between 1.83 and 2.41 s. The total is 7 frames × 8 bones × 7 floats =
                // 392 values.
                if (b % 4 == 3 && f == (b < 4 ? 2 : 4)) p.z = .45f;
                values.AddRange(new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w });
            }
        // Unit scale for each path.
        packagedPoses.SetValue(null, new ObruchnikCombatPoseBank(paths.ToArray(), paths.Select(_ => Vector3.one).ToArray(), times, values.ToArray()));

        var physicalRig = enemyObject.AddComponent<ObruchnikPhysicalRig>(); physicalRig.source = Rig;
        var guard = enemyObject.AddComponent<ObruchnikTerrainSkinGuard>(); guard.skin = spikes.ToArray(); guard.protectedVolume = volume;
        var walker = enemyObject.AddComponent<ObruchnikTerrainWalker>(); walker.rig = Rig; walker.guard = guard; walker.agent = agent;
        Reactions = enemyObject.AddComponent<ObruchnikOrganicReactionPlayer>();
        Reactions.animationRoot = enemyObject; Reactions.rigTransforms = bones; Reactions.faceTransforms = new Transform[0];
        // One clip object is shared by all six reactions.
        Reactions.idle = Reactions.notice = Reactions.investigate = Reactions.targetlost = Reactions.warn = Reactions.killlaugh = new AnimationClip();
        Poses = enemyObject.AddComponent<ObruchnikPhysicalState>();
        Poses.rig = physicalRig; Poses.walker = walker; Poses.body = body; Poses.animator = animator; Poses.hulls = new[] { hull }; Poses.reactions = Reactions;
        Adapter = enemyObject.AddComponent<ObruchnikGameAdapter>();
        Audio = enemyObject.AddComponent<ObruchnikAudioPresenter>();
        var bank = new ObruchnikAudioBank();
        var ids = new[] { "spawn", "hurt", "death", "stun_enter", "land", "hit_object", "notice", "kill_laugh", "tension", "lower_warn", "thrust", "retract" };
        // Three clips per sound; tension and lower_warn go in the warning lane, every other id in
        // reaction.
        bank.sounds = Array.ConvertAll(ids, id => new ObruchnikSound { id = id, lane = id == "tension" || id == "lower_warn" ? "warning" : "reaction", clips = new[] { new AudioClip(), new AudioClip(), new AudioClip() } });
        Audio.bank = bank; Audio.reactionPlayer = Reactions;
        Audio.Started += (id, variant) => Sounds.Add(id);
        var effects = enemyObject.AddComponent<ObruchnikContactEffects>();
        // A single particle system serves all three effects.
        effects.footDust = effects.landingDust = effects.boneDebris = Scene.Make("Dust", t).AddComponent<ParticleSystem>();
        Adapter.enemy = Enemy; Adapter.health = Health; Adapter.stun = stun; Adapter.nativeBody = NativeBody; Adapter.grab = Grab;
        Adapter.poses = Poses; Adapter.audio = Audio; Adapter.effects = effects; Adapter.hurtRenderers = new Renderer[] { Skin };
        Adapter.rooms = enemyObject.AddComponent<RoomVolumeCheck>();

        // Created through Activator with nonPublic true, so a non-public constructor is accepted.
        var motions = (ObruchnikLocomotionBank)Activator.CreateInstance(typeof(ObruchnikLocomotionBank), true);
        motions.walk = Tests.Rig.Walk("walk"); motions.chase = Tests.Rig.Walk("chase"); motions.walkStart = Tests.Rig.Walk("walkStart"); motions.chaseStart = Tests.Rig.Walk("chaseStart");
        // The walk-start clip holds the standing pose (the spawn and get-up stance).
        foreach (var bone in bones)
        {
            Vector3 p = bone.localPosition; Quaternion q = bone.localRotation;
            // Seven curves per bone, each a single key at time 0 holding the bone's current local
            // value, so sampling the clip at any time gives the built pose.
            foreach (var (property, value) in new[] { ("localPosition.x", p.x), ("localPosition.y", p.y), ("localPosition.z", p.z), ("localRotation.x", q.x), ("localRotation.y", q.y), ("localRotation.z", q.z), ("localRotation.w", q.w) })
                motions.walkStart.clip.SetCurve(bone.name, typeof(Transform), property, new AnimationCurve(new Keyframe(0, value)));
        }
        motions.turns = new[] { Tests.Rig.Walk("turnLeft") };
        Locomotion = enemyObject.AddComponent<ObruchnikAuthoredLocomotion>(); Locomotion.bridge = Adapter; Locomotion.bank = motions;
        Navigation = enemyObject.AddComponent<ObruchnikNavigationAdapter>();
        Navigation.bridge = Adapter; Navigation.authored = Locomotion; Navigation.agent = agent; Navigation.nativeNavigation = nativeNavigation;
        Navigation.vision = vision; Navigation.investigate = investigate; Navigation.spawn = spawn; Navigation.despawn = despawn; Navigation.parent = Parent;
    }

    // The director's part: the enemy joins the spawned list and EnemyParent.Spawn runs (hooked by the plug-in).
    public void Spawn()
    {
        // The parent joins enemiesSpawned before Spawn runs.
        EnemyDirector.instance.enemiesSpawned.Add(Parent);
        Parent.Spawn();
    }

    // Frames as the engine runs them; the stand-ins leave out the physics step, so here the body moves by its velocity.
    public void Tick(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Frames.Tick();
            // Each frame moves a non-kinematic body by velocity × fixedDeltaTime; for example, 1
            // m/s over a 0.02 s step gives 2 cm. No gravity or collision is applied, and a missing
            // or kinematic body is left alone.
            if (Poses.body && !Poses.body.isKinematic) Poses.body.position += Poses.body.velocity * Time.fixedDeltaTime;
        }
    }

    // A contact as the engine reports it to the body (the stand-ins detect none): OnCollisionStay on its behaviours.
    public void Touch(Collider other, Vector3 normal)
    {
        // One contact at the body's position, with the given normal and the first hull as this
        // collider.
        var collision = new Collision { collider = other, contacts = new[] { new ContactPoint { normal = normal, point = Poses.body.position, thisCollider = Poses.hulls[0], otherCollider = other } } };
        // Calls OnCollisionStay, public or not, with the built collision on every MonoBehaviour of
        // the enemy object that has one; behaviours without it are skipped.
        foreach (var behaviour in Poses.GetComponents<MonoBehaviour>())
            behaviour.GetType().GetMethod("OnCollisionStay", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.Invoke(behaviour, new object[] { collision });
    }

    public void Dispose()
    {
        // Uninstalls the hooks, then clears the written pose bank, then disposes the scene and
        // everything it made.
        ObruchnikDirectorHooks.Uninstall();
        packagedPoses.SetValue(null, null);
        Scene.Dispose();
    }
}
