/*
 * Builds a small scene for each test, since xUnit creates a new instance per test. It holds a rig
 * with head, hands and a holster body, plus five loose bodies. Capture is checked for the rig's
 * poses, the order in which bodies are rotated through, and each entity's kind and action string.
 * ApplyReceived is checked for peer avatars, replicas of unknown entities, moving a matching local
 * body, and removing everything once the peer falls silent. Dispose destroys every root object so
 * the shared scene starts empty for the next test.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;
using Numerics = System.Numerics;

namespace LanLab.Tests;

public class ReplicatorTests : IDisposable {
    /// <summary>
    /// Field initializers run before the constructor, so the rig exists before its parts are
    /// parented to it.
    /// </summary>
    private readonly GameObject _rig = Place("RigManager", new Vector3(0, 0, 0));
    private readonly GameReplicator _replicator = new();

    public ReplicatorTests() {
        Place("Head", new Vector3(0, 1.7f, 0), _rig);
        Place("Left Hand", new Vector3(-0.3f, 1.2f, 0), _rig);
        Place("Right Hand", new Vector3(0.3f, 1.2f, 0), _rig);
        // The holster has a Rigidbody but sits under the rig, and no capture lists it, which shows
        // that bodies inside the rig are left out.
        Place("Holster", new Vector3(0, 1, 0), _rig).AddComponent<Rigidbody>();
        Place("Crate", new Vector3(1, 0, 0)).AddComponent<Rigidbody>();
        var pistol = Place("Pistol", new Vector3(2, 0, 0));
        pistol.AddComponent<Rigidbody>();
        var gun = pistol.AddComponent<Gun>();
        (gun.ammo, gun.isLoaded) = (7, true);
        var dancer = Place("Dancer", new Vector3(3, 0, 0));
        dancer.AddComponent<Rigidbody>();
        // The Animator is on a child of Dancer, yet Dancer is still captured as an Npc with an
        // anim action.
        Place("Body", new Vector3(3, 1, 0), dancer).AddComponent<Animator>();
        // Nullbody has no Animator here, yet the test expects it to be captured as an Npc.
        Place("Nullbody", new Vector3(4, 0, 0)).AddComponent<Rigidbody>();
        Place("Barrel", new Vector3(5, 0, 0)).AddComponent<Rigidbody>();
    }

    public void Dispose() {
        // Only root objects are destroyed, relying on their children going with them.
        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
            UnityEngine.Object.Destroy(t.gameObject);
    }

    private static GameObject Place(string name, Vector3 at, GameObject? parent = null) {
        var go = new GameObject(name);
        go.transform.position = at;
        go.transform.SetParent(parent?.transform);
        return go;
    }

    private static Transform? Find(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);

    [Fact]
    public void CaptureSendsTheRigAndRotatesThroughAtMostFourBodiesOutsideIt() {
        var first = _replicator.Capture(7, "me");
        var second = _replicator.Capture(7, "me");

        Assert.Equal((7u, "me"), (first.SenderId, first.Player.Name));
        Assert.Equal(new Numerics.Vector3(0, 1.7f, 0), first.Player.HeadPosition);
        Assert.Equal(new Numerics.Vector3(-0.3f, 1.2f, 0), first.Player.LeftHandPosition);
        Assert.Equal(new Numerics.Vector3(0.3f, 1.2f, 0), first.Player.RightHandPosition);
        // There are five bodies outside the rig, in creation order Crate, Pistol, Dancer, Nullbody
        // and Barrel. The first capture takes the first four.
        Assert.Equal(new[] { "Crate", "Pistol", "Dancer", "Nullbody" }, first.Entities.Select(e => e.Name));
        // The second capture continues with Barrel and then wraps around to Crate, Pistol and
        // Dancer.
        Assert.Equal(new[] { "Barrel", "Crate", "Pistol", "Dancer" }, second.Entities.Select(e => e.Name));

        var byName = first.Entities.ToDictionary(e => e.Name);
        Assert.Equal((byte)EntityKind.Prop, byName["Crate"].Kind);
        Assert.Equal((byte)EntityKind.Npc, byName["Dancer"].Kind);
        Assert.Equal("anim=00000000", byName["Dancer"].Action);
        Assert.Equal((byte)EntityKind.Npc, byName["Nullbody"].Kind);
        Assert.Equal((byte)EntityKind.Weapon, byName["Pistol"].Kind);
        // The action text is built from the Gun fields set in the constructor: 7 ammo, loaded, not
        // firing.
        Assert.Equal("held=none;ammo=7;loaded=True;firing=False", byName["Pistol"].Action);

        // A level reload destroys the rig; the next scan must take the new rig's head and hands.
        UnityEngine.Object.Destroy(_rig);
        var rig = Place("RigManager", new Vector3(0, 0, 0));
        Place("Head", new Vector3(0, 1.5f, 0), rig);
        Place("Left Hand", new Vector3(-0.2f, 1, 0), rig);
        Place("Right Hand", new Vector3(0.2f, 1, 0), rig);
        var reloaded = _replicator.Capture(7, "me").Player;
        Assert.Equal(new Numerics.Vector3(0, 1.5f, 0), reloaded.HeadPosition);
        Assert.Equal(new Numerics.Vector3(-0.2f, 1, 0), reloaded.LeftHandPosition);
        Assert.Equal(new Numerics.Vector3(0.2f, 1, 0), reloaded.RightHandPosition);
    }

    [Fact]
    public void ApplyReceivedShowsPeersAndMovesMatchingBodiesUntilThePeerFallsSilent() {
        // The crate's id is taken from a real capture so that a received entity can name the same
        // body.
        uint crateId = _replicator.Capture(1, "me").Entities.Single(e => e.Name == "Crate").Id;
        var snapshot = ProtocolTests.Snapshot(5, "bob", 9);
        var ball = snapshot.Entities[0] with { Name = "Ball" };
        // Ball keeps id 11 from the helper and has no local match, so it should become a replica.
        // The second entry carries the crate's id with a target at x=3.
        _replicator.Receive(snapshot with { Entities = new[] { ball, ball with { Id = crateId, Position = new(3, 0, 0) } } });

        _replicator.ApplyReceived();

        // The avatar root takes the player position, whose x is 9 from the helper call; the head
        // and hands take the helper's other vectors.
        Assert.Equal(new Vector3(9, 2, 3), Find("LANLab Remote Player bob")!.position);
        Assert.Equal(new Vector3(4, 5, 6), Find("LANLab bob head")!.position);
        Assert.Equal(new Vector3(7, 8, 9), Find("LANLab bob left hand")!.position);
        Assert.Equal(new Vector3(-1, -2, -3), Find("LANLab bob right hand")!.position);
        Assert.Equal(new Vector3(1, 1, 1), Find("LANLab Replica Ball")!.position);
        // The crate does not jump to the target: it moves from x=1 to 2.1, which is 55% of the way
        // to 3. It is also not duplicated as a replica.
        Assert.Equal(new Vector3(2.1f, 0, 0), Find("Crate")!.position);
        Assert.Null(Find("LANLab Replica Crate"));

        // 3.2 seconds without a new snapshot must be long enough for the peer to count as silent.
        Thread.Sleep(3200);
        _replicator.ApplyReceived();

        // Every LANLab-named object, both avatars and replicas, is gone, while the local Crate
        // stays.
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("LANLab"));
    }
}
