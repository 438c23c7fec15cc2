/*
 * Writes each packet kind with Protocol and reads it back with TryRead, checking that the kind and
 * data survive unchanged. It also checks that empty, truncated or unknown datagrams are refused.
 * The Snapshot helper builds a fixed WorldSnapshot that the transport and replicator tests also
 * use.
 */
using System.Numerics;
using Xunit;

namespace LanLab.Tests;

public class ProtocolTests {
    /// <summary>
    /// The sender is used as both the snapshot's SenderId and the player's Id, and x moves only the
    /// player's position, so callers can tell snapshots apart. The second entity has an empty
    /// action and zero velocities to cover the empty cases.
    /// </summary>
    internal static WorldSnapshot Snapshot(uint sender, string name, float x) => new(sender, 42,
        new PlayerState(sender, name, new Vector3(x, 2, 3), new Quaternion(0, 0.6f, 0, 0.8f), new Vector3(4, 5, 6),
            Quaternion.Identity, new Vector3(7, 8, 9), new Quaternion(1, 0, 0, 0), new Vector3(-1, -2, -3), new Quaternion(0, 0, 1, 0)),
        new[] {
            new EntityState(11, 1, "Pistol", new Vector3(1, 1, 1), Quaternion.Identity, new Vector3(0, -9, 0), new Vector3(0, 1, 0), 3, "held=none;ammo=7"),
            new EntityState(12, 2, "Nullbody", new Vector3(2, 0, 2), new Quaternion(0, 1, 0, 0), Vector3.Zero, Vector3.Zero, 0, "")
        });

    [Fact]
    public void EachKindOfPacketReadsBackEqual() {
        // The non-ASCII name checks that text survives encoding.
        var snapshot = Snapshot(7, "Åsa", 1.5f);

        Assert.True(Protocol.TryRead(Protocol.Snapshot(snapshot), out var kind, out var data));
        var read = Assert.IsType<WorldSnapshot>(data);
        Assert.Equal(PacketKind.Snapshot, kind);
        // Record equality compares the Entities array by reference, so the arrays are compared
        // element by element first. The with expression then swaps in the read array so the
        // remaining fields compare by value.
        Assert.Equal(snapshot.Entities, read.Entities);
        Assert.Equal(snapshot with { Entities = read.Entities }, read);

        Assert.True(Protocol.TryRead(Protocol.Hello("Åsa"), out kind, out data));
        // The data is cast to object? so that both tuples have the same type and the boxed values
        // compare with Equals.
        Assert.Equal((PacketKind.Hello, (object?)"Åsa"), (kind, data));
        Assert.True(Protocol.TryRead(Protocol.Welcome(0xDEADBEEF), out kind, out data));
        Assert.Equal((PacketKind.Welcome, (object?)0xDEADBEEF), (kind, data));
        Assert.True(Protocol.TryRead(Protocol.Leave(9), out kind, out data));
        // 9u is used because a boxed int would not equal the boxed uint that Leave reads back.
        Assert.Equal((PacketKind.Leave, (object?)9u), (kind, data));
    }

    [Fact]
    public void AnEmptyCutShortOrUnknownDatagramIsRefused() {
        Assert.False(Protocol.TryRead(Array.Empty<byte>(), out _, out _));
        // Removing just the last byte must be enough for a snapshot or a welcome to be refused.
        Assert.False(Protocol.TryRead(Protocol.Snapshot(Snapshot(7, "Åsa", 1))[..^1], out _, out _));
        Assert.False(Protocol.TryRead(Protocol.Welcome(5)[..^1], out _, out _));
        Assert.False(Protocol.TryRead(new byte[] { 99, 1, 0, 0, 0 }, out _, out _));
    }
}
