using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Obruchnik.Tests;

// What a test builds in the stand-in engine: every root it makes, and every active root the code made
// meanwhile, is destroyed when the test ends; Console output is captured for reading.
public sealed class Scene : IDisposable
{
    readonly HashSet<Transform> before = new(UnityEngine.Object.FindObjectsOfType<Transform>());
    readonly List<GameObject> made = new();
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new();
    public Scene() => Console.SetOut(log);
    public string Log => log.ToString();
    public GameObject Make(string name, Transform parent = null, Vector3 position = default)
    {
        var made = new GameObject(name);
        if (parent) made.transform.SetParent(parent, false); else this.made.Add(made);
        made.transform.localPosition = position;
        return made;
    }
    public T Add<T>(string name, Transform parent = null) where T : Component => Make(name, parent).AddComponent<T>();
    public void Dispose()
    {
        Console.SetOut(console);
        foreach (var root in made) if (root) UnityEngine.Object.Destroy(root);
        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            if (t && t.parent == null && !before.Contains(t)) UnityEngine.Object.Destroy(t.gameObject);
    }
}
