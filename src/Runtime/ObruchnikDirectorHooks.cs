/*
 * Installs the Harmony patches that route game events into the Obruchnik adapters. Enemy spawns
 * are gated by the budget on the master client or in single player, and despawns release it. A
 * player death that names an enemy index confirms the kill on that enemy's game adapter. Grabs of
 * enemy-tagged objects report the first grabber's avatar to navigation. Impact detectors on
 * game-adapter objects get their not-valuable flag cleared. Uninstall must follow Install: it
 * disables navigation, releases every registered adapter, removes the patches and clears the
 * budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Obruchnik.Runtime;

public static class ObruchnikDirectorHooks
{
    public const string Id = "branemex.obruchnik.director";
    private static readonly Action<PhysGrabObjectImpactDetector, bool> notValuable = ObruchnikNativeFields.Writer<PhysGrabObjectImpactDetector, bool>("isNotValuable");
    private static readonly Func<PhysGrabber, PlayerAvatar> grabAvatar = ObruchnikNativeFields.Reader<PhysGrabber, PlayerAvatar>("playerAvatar");
    private static readonly Func<PlayerAvatar, bool> playerDead = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("deadSet");
    private static Harmony? harmony;

    public static void Install()
    {
        // A second Install is a no-op until Uninstall resets the field.
        if (harmony != null) return;
        harmony = new(Id);
        ObruchnikDiveResistance.Install(harmony);
        harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC), new[] { typeof(int), typeof(PhotonMessageInfo) }),
            prefix: new(typeof(ObruchnikDirectorHooks), nameof(BeforePlayerDeath)),
            postfix: new(typeof(ObruchnikDirectorHooks), nameof(AfterPlayerDeath)));
        harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStarted)),
            postfix: new(typeof(ObruchnikDirectorHooks), nameof(AfterGrabLinked)));
        harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabPlayerAddRPC)),
            postfix: new(typeof(ObruchnikDirectorHooks), nameof(AfterGrabLinked)));
        // The positional argument is a prefix. When BeforeSpawn returns false, Harmony skips the
        // original Spawn.
        harmony.Patch(AccessTools.Method(typeof(EnemyParent), nameof(EnemyParent.Spawn)),
            new(typeof(ObruchnikDirectorHooks), nameof(BeforeSpawn)));
        harmony.Patch(AccessTools.Method(typeof(EnemyParent), nameof(EnemyParent.Despawn)),
            postfix: new(typeof(ObruchnikDirectorHooks), nameof(AfterDespawn)));
        harmony.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "Start"),
            postfix: new(typeof(ObruchnikDirectorHooks), nameof(AfterImpactStart)));
    }

    private static bool BeforeSpawn(EnemyParent __instance)
    {
        var adapter = __instance.GetComponent<ObruchnikDirectorAdapter>();
        // Non-master clients bypass the budget and spawn unchanged. Fixture mode reserves
        // regardless of network role.
        if (adapter && (adapter.fixtureMode || SemiFunc.IsMasterClientOrSingleplayer())) return adapter.TryReserve();
        return true;
    }

    private static void AfterDespawn(EnemyParent __instance)
    {
        var adapter = __instance.GetComponent<ObruchnikDirectorAdapter>();
        if (adapter) adapter.Release();
    }

    private static void BeforePlayerDeath(PlayerAvatar __instance, out bool __state)
    {
        // Records whether this authority saw the player alive before the RPC, so the postfix acts
        // only on an alive-to-dead transition.
        __state = SemiFunc.IsMasterClientOrSingleplayer() && !playerDead(__instance);
    }

    private static void AfterPlayerDeath(PlayerAvatar __instance, int __0, bool __state)
    {
        // __0 is the RPC's first argument, the killer enemy index. Negative indices are ignored.
        if (!__state || __0 < 0 || !EnemyDirector.instance || !playerDead(__instance)) return;
        var enemy = SemiFunc.EnemyGetFromIndex(__0);
        if (!enemy) return;
        var adapter = enemy.GetComponentInChildren<ObruchnikGameAdapter>();
        // The identity check stops an adapter that belongs to a different enemy from receiving the
        // kill.
        if (adapter && adapter.enemy == enemy) adapter.ConfirmPlayerKill(__instance);
    }

    private static void AfterGrabLinked(PhysGrabObject __instance)
    {
        if (!__instance.CompareTag("Enemy") || !SemiFunc.IsMasterClientOrSingleplayer()
            || !__instance.TryGetComponent<ObruchnikNavigationAdapter>(out var navigation)) return;
        var grabbers = __instance.playerGrabbing;
        // Only the first entry in the grabber list is reported.
        if (grabbers is { Count: > 0 } && grabbers[0]) navigation.ObserveGrabber(grabAvatar(grabbers[0]));
    }

    private static void AfterImpactStart(PhysGrabObjectImpactDetector __instance)
    {
        // Objects that carry a NotValuableObject keep the flag as set.
        if (__instance.GetComponent<ObruchnikGameAdapter>() && !__instance.GetComponent<NotValuableObject>())
            notValuable(__instance, false);
    }

    public static void Uninstall()
    {
        if (harmony == null) return;
        foreach (var adapter in ObruchnikDirectorAdapter.Instances)
        {
            // Unity's null check skips adapters already destroyed but still in the registry.
            if (!adapter) continue;
            foreach (var navigation in adapter.GetComponentsInChildren<ObruchnikNavigationAdapter>(true)) navigation.enabled = false;
            adapter.Release();
        }
        harmony.UnpatchSelf();
        harmony = null;
        ObruchnikDirectorAdapter.Budget.Clear();
    }
}

internal static class ObruchnikDiveResistance
{
    private static readonly Func<Enemy, EnemyRigidbody> body = ObruchnikNativeFields.Reader<Enemy, EnemyRigidbody>("Rigidbody");

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(HurtCollider), nameof(HurtCollider.EnemyHurt), new[] { typeof(Enemy) }),
            transpiler: new(typeof(ObruchnikDiveResistance), nameof(UseDiveStunType)));
    }

    /// <summary>
    /// Rewrites HurtCollider.EnemyHurt(Enemy) at two places. The sole load of Enemy.Type, which
    /// must be followed by ldarg.0 and enemyStunType, becomes ldarg.0 plus a call to
    /// StunType(enemy, this). The call to Enemy.Freeze, which must follow a load of
    /// enemyFreezeTime, becomes ldarg.0 plus a call to FreezeForHit(enemy, seconds, this). The
    /// stack shapes match the replaced instructions.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseDiveStunType(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var type = AccessTools.Field(typeof(Enemy), nameof(Enemy.Type));
        var stunType = AccessTools.Field(typeof(HurtCollider), nameof(HurtCollider.enemyStunType));
        var hitStopTime = AccessTools.Field(typeof(HurtCollider), nameof(HurtCollider.enemyFreezeTime));
        var freeze = AccessTools.Method(typeof(Enemy), nameof(Enemy.Freeze));
        var loadedType = code.FindIndex(i => i.LoadsField(type));
        // Searching from index 1 keeps the preceding-instruction lookup in range.
        var freezeAt = code.FindIndex(1, i => i.Calls(freeze) && code[code.IndexOf(i) - 1].LoadsField(hitStopTime));
        // Any mismatch in the expected instruction shape throws, which aborts this patch instead
        // of editing unknown IL.
        if (loadedType < 0 || loadedType + 2 >= code.Count || code[loadedType + 1].opcode != OpCodes.Ldarg_0
            || !code[loadedType + 2].LoadsField(stunType) || code.FindLastIndex(i => i.LoadsField(type)) != loadedType
            || freezeAt <= loadedType + 2) throw new InvalidOperationException("Native enemy hit reaction unavailable");

        // The Freeze site is edited first because it lies after loadedType, so its insertion does
        // not shift loadedType's index.
        code[freezeAt].opcode = OpCodes.Ldarg_0;
        code[freezeAt].operand = null;
        code.Insert(freezeAt + 1, new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(ObruchnikDiveResistance), nameof(FreezeForHit))));

        code[loadedType].opcode = OpCodes.Ldarg_0;
        code[loadedType].operand = null;
        code.Insert(loadedType + 1, new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(ObruchnikDiveResistance), nameof(StunType))));
        return code;
    }

    private static ObruchnikGameAdapter? DiveTarget(Enemy target, HurtCollider source)
    {
        var movement = body(target);
        // Matches only hits from the hurt collider of a PlayerTumble above the source, landing on
        // an enemy whose rigidbody carries a non-fixture game adapter.
        if (movement && movement.TryGetComponent<ObruchnikGameAdapter>(out var adapter)
            && !adapter.fixtureMode
            && source.GetComponentInParent<PlayerTumble>() is var tumble && tumble
            && tumble.hurtCollider == source) return adapter;
        return null;
    }

    private static EnemyType StunType(Enemy target, HurtCollider source)
        => DiveTarget(target, source) == null ? target.Type : EnemyType.VeryHeavy;

    private static void FreezeForHit(Enemy target, float seconds, HurtCollider source)
    {
        var adapter = DiveTarget(target, source);
        if (adapter) adapter.NoteDiveHitStop(seconds);
        // The native freeze still runs with the same duration after the adapter has noted it.
        target.Freeze(seconds);
    }
}
