/*
 * Temporarily suppresses collisions between an actor's movement capsule and hulls and a contact
 * collider plus any tumble colliders. Begin finds or adds this component and registers each
 * own/other pair. FixedUpdate releases a pair once the two no longer penetrate, or after a timeout
 * if either side is inactive, and OnDisable restores every tracked pair.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Obruchnik.Runtime;

/// <summary>
/// The high execution order places this FixedUpdate after scripts with lower order values in the
/// same physics step.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class ObruchnikPlayerContactGrace : MonoBehaviour
{
    internal static void Begin(ObruchnikGameAdapter actor, Collider contact, PlayerTumble tumble)
    {
        var grace = actor.GetComponent<ObruchnikPlayerContactGrace>();
        if (!grace) grace = actor.gameObject.AddComponent<ObruchnikPlayerContactGrace>();
        void AddBody(Collider own)
        {
            grace.Add(own, contact);
            if (tumble && tumble.colliders != null)
                foreach (var collider in tumble.colliders) grace.Add(own, collider);
        }

        AddBody(actor.poses.MovementCapsule);
        foreach (var hull in actor.poses.hulls) AddBody(hull);
        if (ObruchnikDiagnostics.Enabled)
        {
            var layers = new JArray();
            if (tumble && tumble.colliders != null)
                foreach (var collider in tumble.colliders)
                    if (collider)
                        layers.Add(new JObject
                        {
                            ["name"] = collider.name,
                            ["layer"] = LayerMask.LayerToName(collider.gameObject.layer),
                            ["enabled"] = collider.enabled,
                            ["active"] = collider.gameObject.activeInHierarchy
                        });
            ObruchnikDiagnostics.Event(actor, "player-contact-grace", new JObject
            {
                ["pairs"] = grace.pairs.Count,
                ["contactLayer"] = contact ? LayerMask.LayerToName(contact.gameObject.layer) : null,
                ["tumbleColliders"] = layers
            });
        }
    }

    private readonly List<Pair> pairs = [];

    private void Add(Collider own, Collider other)
    {
        if (!own || !other) return;
        // A linear scan keeps each own/other pair at most once, so repeated Begin calls do not
        // reset a pair's start time.
        foreach (var existing in pairs)
            if (existing.Own == own && existing.Other == other) return;
        // Pairs already ignored before this call are never tracked, so the release and OnDisable
        // paths will not turn back on an ignore set elsewhere.
        if (Physics.GetIgnoreCollision(own, other)) return;
        var pair = new Pair { Own = own, Other = other, Start = Time.fixedTimeAsDouble };
        pairs.Add(pair);
        // An inactive pair is recorded without the ignore; FixedUpdate applies it once both
        // objects are active.
        if (own.gameObject.activeInHierarchy && other.gameObject.activeInHierarchy)
            Physics.IgnoreCollision(own, other, true);
    }

    private void FixedUpdate()
    {
        var now = Time.fixedTimeAsDouble;
        for (var i = pairs.Count - 1; i >= 0; i--)
        {
            var pair = pairs[i];
            if (!pair.Own || !pair.Other)
            {
                pairs.RemoveAt(i); continue;
            }

            var activeSeparating = pair.Own.enabled && pair.Other.enabled
                                                    && pair.Own.gameObject.activeInHierarchy && pair.Other.gameObject.activeInHierarchy;
            // && binds tighter than ||. An active pair is released only after at least two fixed
            // steps (0.04 s at a 0.02 s step) and once ComputePenetration finds no overlap at the
            // current transforms. A pair with either side disabled or inactive is released after
            // more than half a second.
            if (activeSeparating && now - pair.Start >= Time.fixedDeltaTime * 2f
                                 && !Physics.ComputePenetration(pair.Own, pair.Own.transform.position, pair.Own.transform.rotation,
                                     pair.Other, pair.Other.transform.position, pair.Other.transform.rotation,
                                     out _, out _)
                                 || !activeSeparating && now - pair.Start > .5)
            {
                Physics.IgnoreCollision(pair.Own, pair.Other, false);
                pairs.RemoveAt(i); continue;
            }

            // An active pair that still overlaps has the ignore re-applied every step.
            if (activeSeparating) Physics.IgnoreCollision(pair.Own, pair.Other, true);
        }
    }

    private void OnDisable()
    {
        foreach (var pair in pairs)
            if (pair.Own && pair.Other) Physics.IgnoreCollision(pair.Own, pair.Other, false);
        pairs.Clear();
    }

    private sealed class Pair { internal Collider Own, Other; internal double Start; }
}
