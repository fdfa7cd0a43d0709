/*
 * Two tests of the prefab's own setup. EnemyFoundation.Configure is first called with an enemy
 * outside the parent and must fail without writing anything; it is then called correctly, and its
 * fixed values and links are checked. The second test builds a schema document in memory with the
 * Ref, Vector and Matrix helpers and writes it to a temp file. It then runs
 * ObruchnikRuntimeData.Initialize over an inactive hierarchy and checks that plain fields, layer
 * masks, matrices and cross-component references arrive on the live components.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Obruchnik.Runtime;
using Obruchnik.Technical;
using UnityEngine;
using Xunit;

namespace Obruchnik.Tests;

// The prefab's own setup: the foundation values, and the field data restored from the shipped JSON.
public class PrefabDataTests
{
    [Fact]
    public void FoundationChecksTheHierarchyBeforeWritingAnyValue()
    {
        using var scene = new Scene();
        var parent = scene.Add<EnemyParent>("Parent");
        var enemy = scene.Add<Enemy>("Enemy", parent.transform);
        var health = enemy.gameObject.AddComponent<EnemyHealth>();
        var stray = scene.Add<Enemy>("Stray");
        var center = scene.Make("Center", enemy.transform).transform;
        // stray is not under parent, so Configure throws; the next two asserts show it threw
        // before writing the name or the health.
        Assert.Throws<ArgumentException>(() => EnemyFoundation.Configure(parent, stray, health, center, center));
        Assert.Null(parent.enemyName);
        Assert.NotEqual(EnemyFoundation.StartingHealth, health.health);
        // Kept to check that Configure leaves the existing onHurt instance in place rather than
        // replacing it.
        var listener = health.onHurt;
        EnemyFoundation.Configure(parent, enemy, health, center, center);
        Assert.Equal((EnemyFoundation.StartingHealth, 25, 0, EnemyParent.Difficulty.Difficulty3), (health.health, health.impactHeavyDamage, health.impactLightDamage, parent.difficulty));
        Assert.Same(enemy.gameObject, parent.EnableObject);
        Assert.Same(center, enemy.CenterTransform);
        Assert.Same(listener, health.onHurt);
    }

    /// <summary>
    /// A reference in the form Unity serializes one; its m_PathID is looked up as a key of refs, so
    /// Ref(2) points at the ObruchnikPhysicalState entry.
    /// </summary>
    static JObject Ref(long id) => new() { ["m_FileID"] = 0, ["m_PathID"] = id };
    static JObject Vector(float x, float y, float z) => new() { ["x"] = x, ["y"] = y, ["z"] = z };
    // A translation by x, stored as Unity serializes a Matrix4x4: e{row}{column}.
    static JObject Matrix(float x)
    {
        var matrix = new JObject();
        // Matrix(2) gives the identity with e03 = 2, which the test reads back as offset.m03.
        for (var row = 0; row < 4; row++) for (var column = 0; column < 4; column++) matrix["e" + row + column] = row == column ? 1 : row == 0 && column == 3 ? x : 0;
        return matrix;
    }

    [Fact]
    public void SchemaOneDataRestoresFieldsAndReferencesOtherVersionsAreRefused()
    {
        using var scene = new Scene();
        var root = scene.Make("Obruchnik");
        root.SetActive(false);
        var body = scene.Make("Body", root.transform);
        var bone = scene.Make("Bone", body.transform);
        var adapter = body.AddComponent<ObruchnikGameAdapter>();
        var state = body.AddComponent<ObruchnikPhysicalState>();
        var physical = body.AddComponent<ObruchnikPhysicalRig>();
        var rig = body.AddComponent<ObruchnikTerrainRig>();
        // The same leg is added four times to give the four legs that rig.legs.Length is checked
        // against.
        var leg = new JObject { ["hip"] = 1, ["foot"] = 0, ["rest"] = Vector(0.4f, 0, 0.6f), ["soleOffsets"] = new JArray(Vector(0.04f, 0, 0)) };
        // In refs, a path lists child indices from the root, [0] being Body and [0,0] its child
        // Bone, and type with ordinal chooses a component there. objects gives each referenced
        // component's fields under the same id.
        var data = new JObject
        {
            ["schemaVersion"] = 1,
            ["refs"] = new JObject
            {
                ["1"] = new JObject { ["path"] = new JArray(0), ["type"] = typeof(ObruchnikGameAdapter).FullName, ["ordinal"] = 0 },
                ["2"] = new JObject { ["path"] = new JArray(0), ["type"] = typeof(ObruchnikPhysicalState).FullName, ["ordinal"] = 0 },
                ["3"] = new JObject { ["path"] = new JArray(0), ["type"] = typeof(ObruchnikPhysicalRig).FullName, ["ordinal"] = 0 },
                ["4"] = new JObject { ["path"] = new JArray(0), ["type"] = typeof(ObruchnikTerrainRig).FullName, ["ordinal"] = 0 },
                ["5"] = new JObject { ["path"] = new JArray(0, 0), ["type"] = "UnityEngine.Transform", ["ordinal"] = 0 },
            },
            ["objects"] = new JArray(
                new JObject { ["id"] = "1", ["type"] = typeof(ObruchnikGameAdapter).FullName, ["fields"] = new JObject { ["poses"] = Ref(2), ["fixtureMode"] = true } },
                new JObject { ["id"] = "2", ["type"] = typeof(ObruchnikPhysicalState).FullName, ["fields"] = new JObject { ["rig"] = Ref(3), ["gravity"] = 12.5, ["supportMask"] = new JObject { ["m_Bits"] = 1 << 20 } } },
                new JObject { ["id"] = "3", ["type"] = typeof(ObruchnikPhysicalRig).FullName, ["fields"] = new JObject { ["source"] = Ref(4) } },
                new JObject { ["id"] = "4", ["type"] = typeof(ObruchnikTerrainRig).FullName, ["fields"] = new JObject
                {
                    ["nodes"] = new JArray(new JObject { ["name"] = "Root", ["parent"] = -1, ["position"] = Vector(0, 1, 0), ["euler"] = Vector(0, 0, 0) }),
                    ["bindings"] = new JArray(new JObject { ["node"] = 0, ["bone"] = Ref(5), ["offset"] = Matrix(2) }),
                    ["legs"] = new JArray(leg, leg, leg, leg),
                } })
        };
        // A fresh name for each run, deleted in finally.
        var path = Path.Combine(Path.GetTempPath(), "obruchnik-data-" + Guid.NewGuid().ToString("N") + ".json");
        var bundle = new AssetBundle("obruchnik-production");
        try
        {
            // Schema 2 is refused and adapter.poses stays null, so the version is checked before
            // any field is written.
            data["schemaVersion"] = 2;
            File.WriteAllText(path, data.ToString());
            Assert.Throws<InvalidDataException>(() => ObruchnikRuntimeData.Initialize(root, path, bundle));
            Assert.Null(adapter.poses);

            data["schemaVersion"] = 1;
            File.WriteAllText(path, data.ToString());
            // Schema 1 fills fields across four components: references resolve to the live
            // components and to Bone's transform, supportMask's m_Bits becomes the mask value, and
            // the matrix arrives as the binding's offset.
            ObruchnikRuntimeData.Initialize(root, path, bundle);
            Assert.Same(state, adapter.poses);
            Assert.True(adapter.fixtureMode);
            Assert.Same(rig, state.rig.source);
            Assert.Equal((12.5f, 1 << 20), (state.gravity, state.supportMask.value));
            Assert.Same(bone.transform, rig.bindings[0].bone);
            Assert.Equal(2f, rig.bindings[0].offset.m03);
            Assert.Equal(4, rig.legs.Length);
            Assert.Equal(new Vector3(0.4f, 0, 0.6f), rig.legs[3].rest);
            Assert.Equal(1, rig.nodes[0].position.y);
        }
        finally { File.Delete(path); bundle.Unload(true); }
    }
}
