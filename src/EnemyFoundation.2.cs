/*
 * Checks that the enemy components form the expected hierarchy, then writes fixed name,
 * difficulty, spawn timing and health settings onto them.
 */
using REPOLib.Objects.Sdk;
using UnityEngine;
namespace Obruchnik;
public static class EnemyFoundation
{
    public const int StartingHealth = 300;
    public static void Configure(EnemyParent parent,Enemy enemy,EnemyHealth health,Transform center,Transform presentation)
    {
        // Unity's object truth test treats destroyed components as missing, not only null ones.
        if(!parent||!enemy||!health||!center||!presentation)throw new System.ArgumentException("All foundation references are required.");
        if(enemy.transform.parent!=parent.transform||health.gameObject!=enemy.gameObject)throw new System.ArgumentException("Expected Enemy child of EnemyParent, with EnemyHealth on Enemy.");
        parent.enemyName="Обручник";parent.EnableObject=enemy.gameObject;parent.difficulty=EnemyParent.Difficulty.Difficulty3;parent.SpawnedTimeMin=20;parent.SpawnedTimeMax=40;parent.DespawnedTimeMin=240;parent.DespawnedTimeMax=300;
        enemy.CenterTransform=center;enemy.KillLookAtTransform=center;
        // Light and medium impacts deal no damage, so only heavy impacts hurt, for 25 each.
        health.meshParent=presentation;health.health=StartingHealth;health.deathFreezeTime=.1f;health.impactHurt=true;health.impactLightDamage=health.impactMediumDamage=0;health.impactHeavyDamage=25;health.objectHurt=health.objectHurtStun=true;health.objectHurtMultiplier=1;health.spawnValuable=true;health.spawnValuableMax=3;
        // Null events are replaced with empty instances, so later code has an object to add
        // listeners to.
        health.onHurt??=new UnityEngine.Events.UnityEvent();health.onDeathStart??=new UnityEngine.Events.UnityEvent();health.onDeath??=new UnityEngine.Events.UnityEvent();health.onObjectHurt??=new UnityEngine.Events.UnityEvent();
    }
}
