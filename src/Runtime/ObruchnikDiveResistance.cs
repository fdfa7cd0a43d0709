/*
 * Rewrites the native HurtCollider.EnemyHurt instruction list. When this enemy is hit by a
 * tumbling player's hurt collider, it reads as VeryHeavy for stun, and its freeze time is reported
 * to the game adapter before the unchanged Freeze runs. Other enemies and sources keep their
 * native type.
 */
namespace Obruchnik.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Updates one native HurtCollider without forking player-harm semantics.
/// If this cannot be proven, installation fails and the peer stays native-only.
/// </summary>
internal static class ObruchnikDiveResistance {
	private static readonly Func<Enemy, EnemyRigidbody> body =
		ObruchnikNativeFields.Reader<Enemy, EnemyRigidbody>("Rigidbody");

	internal static void Install(Harmony harmony) {
		harmony.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt",
			new[] { typeof(Enemy) }), transpiler:
			new HarmonyMethod(typeof(ObruchnikDiveResistance),
			nameof(UseDiveStunType)));
	}

	private static IEnumerable<CodeInstruction> UseDiveStunType(
		IEnumerable<CodeInstruction> instructions) {
		var code = instructions.ToList();
		var type = AccessTools.Field(typeof(Enemy), nameof(Enemy.Type));
		var stun = AccessTools.Field(typeof(HurtCollider), nameof(
			HurtCollider.enemyStunType));
		var hitStopTime = AccessTools.Field(typeof(HurtCollider), nameof(
			HurtCollider.enemyFreezeTime));
		var freeze = AccessTools.Method(typeof(Enemy), nameof(Enemy.Freeze));
		int typeLoad = code.FindIndex(i => i.LoadsField(type));
		int hitStop = code.FindIndex(1, i => i.Calls(freeze) &&
			code[code.IndexOf(i) - 1].LoadsField(hitStopTime));
		// The rewrite requires Enemy.Type to be loaded exactly once and followed by
		// this.enemyStunType, plus a later Freeze call fed by enemyFreezeTime; otherwise it
		// throws.
		if (typeLoad < 0 || typeLoad + 2 >= code.Count ||
			code[typeLoad + 1].opcode != OpCodes.Ldarg_0 ||
			!code[typeLoad + 2].LoadsField(stun) ||
			code.FindLastIndex(i => i.LoadsField(type)) != typeLoad ||
			hitStop <= typeLoad + 2)
			throw new InvalidOperationException("Native enemy hit reaction unavailable");
		// The later Freeze site is edited first so that inserting there leaves typeLoad's index
		// unchanged; the stack then holds enemy, seconds and this for FreezeForHit.
		code[hitStop].opcode = OpCodes.Ldarg_0;
		code[hitStop].operand = null;
		code.Insert(hitStop + 1, new CodeInstruction(OpCodes.Call, AccessTools
			.Method(typeof(ObruchnikDiveResistance),
			nameof(FreezeForHit))));
		// The enemy already on the stack, plus this, becomes StunType's arguments in place of the
		// plain field load.
		code[typeLoad].opcode = OpCodes.Ldarg_0;
		code[typeLoad].operand = null;
		code.Insert(typeLoad + 1, new CodeInstruction(OpCodes.Call, AccessTools
			.Method(typeof(ObruchnikDiveResistance), nameof(
			StunType))));
		return code;
	}

	/// <summary>
	/// Matches only a non-fixture game adapter on the enemy's rigidbody that is hit by the hurt
	/// collider of a PlayerTumble above the source.
	/// </summary>
	private static ObruchnikGameAdapter DiveTarget(Enemy target, HurtCollider source) {
		var enemyBody = body(target);
		if (enemyBody && enemyBody.TryGetComponent<ObruchnikGameAdapter>(out var adapter) &&
			!adapter.fixtureMode) {
			var tumble = source.GetComponentInParent<PlayerTumble>();
			if (tumble && tumble.hurtCollider == source) return adapter;
		}
		return null;
	}

	private static EnemyType StunType(Enemy target, HurtCollider source) =>
		DiveTarget(target, source) ? EnemyType.VeryHeavy : target.Type;

	private static void FreezeForHit(Enemy target, float seconds, HurtCollider source) {
		var adapter = DiveTarget(target, source);
		if (adapter) adapter.NoteDiveHitStop(seconds);
		target.Freeze(seconds); // unchanged native reaction to unchanged harm
	}
}
