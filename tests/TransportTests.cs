/*
 * Runs a host and two clients over loopback in one process, pumping each one by hand. It checks
 * that the clients receive distinct ids and that the host takes and relays a client's snapshot
 * under that client's id. It also checks that the host's own snapshots carry id 1 and that the
 * host stops sending to a client once it leaves.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace LanLab.Tests;

public class TransportTests {
    internal static int FreePort() {
        // Binding port 0 lets the system choose a free port, which is released again when the
        // probe is disposed.
        using var probe = new UdpClient(0);
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Pumps every given transport every 10 ms until the condition holds or 5 seconds pass. The
    /// final assertion turns a timeout into a failure.
    /// </summary>
    private static void PumpUntil(Func<bool> done, params LanTransport[] transports) {
        for (var start = DateTime.UtcNow; !done() && DateTime.UtcNow - start < TimeSpan.FromSeconds(5); Thread.Sleep(10))
            foreach (var transport in transports) transport.Pump();
        Assert.True(done());
    }

    [Fact]
    public void TheHostRelaysSnapshotsBetweenItsClientsUntilOneLeaves() {
        int port = FreePort();
        LanTransport Client(string name) => new(new LanConfig { Mode = "Client", HostAddress = "127.0.0.1", Port = port, PlayerName = name });
        using var host = new LanTransport(new LanConfig { Mode = "Host", Port = port });
        // Client a is not under using because the test disposes it partway through.
        var a = Client("a");
        using var b = Client("b");
        List<WorldSnapshot> atHost = new(), atA = new(), atB = new();
        host.SnapshotReceived += atHost.Add;
        a.SnapshotReceived += atA.Add;
        b.SnapshotReceived += atB.Add;

        PumpUntil(() => a.LocalId != 0 && b.LocalId != 0, host, a, b);
        Assert.NotEqual(a.LocalId, b.LocalId);

        // The snapshot is sent with sender 0; both the relay to b and the host's copy must carry
        // a's assigned id instead.
        a.Send(ProtocolTests.Snapshot(0, "a", 1));
        PumpUntil(() => atHost.Count == 1 && atB.Count == 1, host, a, b);
        Assert.Equal(a.LocalId, atB[0].SenderId);
        Assert.Equal(a.LocalId, atHost[0].Player.Id);

        host.Send(ProtocolTests.Snapshot(0, "host", 2));
        PumpUntil(() => atA.Count == 1 && atB.Count == 2, host, a, b);
        Assert.Equal(1u, atA[0].SenderId);

        // Once a has left, the host must stop relaying to its endpoint, so a socket bound there
        // hears nothing of b's next snapshot.
        var endpoint = (IPEndPoint)((UdpClient)typeof(LanTransport).GetField("_udp", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(a)!).Client.LocalEndPoint!;
        a.Dispose();
        // The pause and the pump let the host process a's leave before anything is bound to its
        // old port.
        Thread.Sleep(200);
        host.Pump();
        using var listener = new UdpClient(endpoint.Port);
        b.Send(ProtocolTests.Snapshot(0, "b", 3));
        PumpUntil(() => atHost.Count == 2, host, b);
        // Poll waits 500,000 microseconds, that is half a second, for anything to arrive on a's
        // old port.
        Assert.False(listener.Client.Poll(500_000, SelectMode.SelectRead));
    }
}
