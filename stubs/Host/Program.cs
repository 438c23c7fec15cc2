// Stand-in for the game and MelonLoader, which can't be had here: builds a small scene, finds the
// mod through its assembly's MelonInfo attribute, runs its frames about 60 times a second and
// takes a player's actions from standard input, one line at a time, between frames.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

var rig = Place(new GameObject("RigManager"), new Vector3(0, 0, 0));
foreach (var (part, at) in new[] { ("Head", new Vector3(0, 1.7f, 0)), ("Left Hand", new Vector3(-0.3f, 1.2f, 0.3f)), ("Right Hand", new Vector3(0.3f, 1.2f, 0.3f)) })
    Place(new GameObject(part), at).transform.SetParent(rig.transform);
Body("Crate", new Vector3(1, 0.5f, 2));
var gun = Body("Pistol", new Vector3(-1, 1, 2)).AddComponent<Gun>();
gun.isLoaded = true;
gun.ammo = 12;
Body("Nullbody", new Vector3(0, 1, 4)).AddComponent<Animator>();

// Only the one assembly named LanLab is loaded, whereas MelonLoader loads every mod assembly it
// finds in its Mods folder.
var info = Assembly.Load("LanLab").GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
Console.WriteLine($"Loaded {info.Name} {info.Version} by {info.Author}.");
mod.OnInitializeMelon();
mod.OnLateInitializeMelon();

// The reader thread only queues lines; a null marks the end of the input.
var lines = new ConcurrentQueue<string?>();
new Thread(() => {
    string? line;
    while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
    lines.Enqueue(null);
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
while (true) {
    while (lines.TryDequeue(out var read)) {
        string? line = read?.Trim();
        if (line == null || line == "quit") {
            mod.OnDeinitializeMelon();
            return;
        }
        try {
            Handle(line);
        } catch (Exception e) {
            Console.WriteLine($"Could not use \"{line}\": {e.Message}");
        }
    }
    Time.unscaledDeltaTime = (float)clock.Elapsed.TotalSeconds;
    clock.Restart();
    // Only OnUpdate runs each frame here, whereas MelonLoader also raises OnFixedUpdate,
    // OnLateUpdate and the scene-load callbacks, none of which this loop calls.
    mod.OnUpdate();
    Thread.Sleep(16);
}

static void Handle(string line) {
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var page = Page.Root.Pages["LANLab"];
    int separator = line.IndexOf('=');
    if (separator > 0) {
        page.Elements[line[..separator].Trim()].Set(line[(separator + 1)..].Trim());
    } else if (page.Elements.TryGetValue(line, out var element)) {
        element.Press();
    } else if (words is ["scene"]) {
        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>()) Console.WriteLine($"{t.name} {t.position}");
    } else if (words.Length >= 5 && words[0] is "spawn" or "move") {
        string name = string.Join(' ', words[1..^3]);
        var at = new Vector3(Number(words[^3]), Number(words[^2]), Number(words[^1]));
        if (words[0] == "spawn") Body(name, at);
        else UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.name == name).position = at;
    } else {
        throw new ArgumentException("not a setting, function or command.");
    }
}

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static GameObject Place(GameObject go, Vector3 at) {
    go.transform.position = at;
    return go;
}

static GameObject Body(string name, Vector3 at) {
    var go = Place(new GameObject(name), at);
    go.AddComponent<Rigidbody>();
    return go;
}
