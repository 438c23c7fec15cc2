/*
 * Carries world snapshots over UDP between one host and its clients. A background receive loop
 * parses each datagram into a concurrent queue, and Pump drains that queue on the caller's thread,
 * so SnapshotReceived is raised only from inside Pump. A client sends Hello every second until
 * disposed. The host registers each sender under an id hashed from its address and port, answers
 * with Welcome, and the client stamps later snapshots with that id. The host forwards each
 * accepted client snapshot to every other registered peer.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LanLab;

/// <summary>
/// Small host-relayed UDP transport for sharing world snapshots between players.
/// </summary>
internal sealed class LanTransport : IDisposable
{
    private readonly UdpClient _udp;
    private readonly bool _isHost;
    private readonly IPEndPoint? _server;
    private readonly ConcurrentDictionary<uint, IPEndPoint> _peers = new();
    /// <summary>
    /// Written by the receive loop's thread and emptied by Pump, so parsing and handling run on
    /// different threads.
    /// </summary>
    private readonly ConcurrentQueue<(IPEndPoint Endpoint, PacketKind Kind, object? Data)> _incoming = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly string _name;
    /// <summary>
    /// Stays 0 on a client until a Welcome arrives, while the host uses 1. Snapshots a client sends
    /// before then carry SenderId 0, and the host drops them because PeerId never returns 0.
    /// </summary>
    private uint _localId;

    public event Action<WorldSnapshot>? SnapshotReceived;
    public uint LocalId => _localId;

    public LanTransport(LanConfig config)
    {
        _name = config.PlayerName;
        _isHost = config.ParsedMode == NetworkMode.Host;
        if (_isHost)
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, config.Port));
        else
        {
            // Port 0 lets the operating system pick a local port, and the host derives this
            // client's id from that address and port.
            _udp = new UdpClient(0);
            _server = new IPEndPoint(IPAddress.Parse(config.HostAddress), config.Port);
        }

        _ = Task.Run(ReceiveLoop);
        if (!_isHost)
        {
            var token = _stop.Token;
            // Hello repeats for the life of the transport, and each one makes the host send
            // another Welcome.
            _ = Task.Run(() => HelloLoop(token));
        }
        else
            _localId = 1;
    }

    public void Pump()
    {
        // Must be called regularly. Nothing is handled and no event fires until it runs.
        while (_incoming.TryDequeue(out var packet))
        {
            if (_isHost) HandleHostPacket(packet.Endpoint, packet.Kind, packet.Data);
            else HandleClientPacket(packet.Kind, packet.Data);
        }
    }

    public void Send(WorldSnapshot snapshot)
    {
        // Both ids are overwritten so the host's check that SenderId matches the source endpoint's
        // id can pass.
        snapshot = snapshot with { SenderId = _localId, Player = snapshot.Player with { Id = _localId } };
        var packet = Protocol.Snapshot(snapshot);
        if (_isHost)
        {
            foreach (var peer in _peers.Values)
                SendTo(packet, peer);
        }
        else if (_server is not null)
        {
            SendTo(packet, _server);
        }
    }

    private async Task ReceiveLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var result = await _udp.ReceiveAsync().ConfigureAwait(false);
                if (Protocol.TryRead(result.Buffer, out var kind, out var data) && data is not null)
                    _incoming.Enqueue((result.RemoteEndPoint, kind, data));
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // A socket error pauses the loop for 20 ms and then retries, unless shutdown has
                // begun.
                if (_stop.IsCancellationRequested) break;
                await Task.Delay(20).ConfigureAwait(false);
            }
            catch
            {
                await Task.Delay(20).ConfigureAwait(false);
            }
        }
    }

    private async Task HelloLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (_server is not null) SendTo(Protocol.Hello(_name), _server);
            try { await Task.Delay(1000, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void HandleHostPacket(IPEndPoint from, PacketKind kind, object? data)
    {
        if (kind == PacketKind.Hello)
        {
            // The same endpoint always hashes to the same id, so repeated Hellos overwrite one
            // entry rather than adding peers.
            var peerId = PeerId(from);
            _peers[peerId] = from;
            SendTo(Protocol.Welcome(peerId), from);
            return;
        }

        var fromId = PeerId(from);

        // A snapshot is accepted only when its claimed sender id equals the id hashed from the
        // datagram's source and that peer has already said Hello.
        if (kind == PacketKind.Snapshot && data is WorldSnapshot s && s.SenderId == fromId && _peers.ContainsKey(s.SenderId))
        {
            // The host relays each peer snapshot to the other peers, never back to its sender.
            SnapshotReceived?.Invoke(s);
            var packet = Protocol.Snapshot(s);
            foreach (var pair in _peers)
            {
                if (pair.Key != s.SenderId) SendTo(packet, pair.Value);
            }
            return;
        }

        // A peer can remove only its own entry, because the id must match its source endpoint.
        if (kind == PacketKind.Leave && data is uint leaving && leaving == fromId)
            _peers.TryRemove(leaving, out _);
    }

    private void HandleClientPacket(PacketKind kind, object? data)
    {
        if (kind == PacketKind.Welcome && data is uint id) _localId = id;
        // Drops snapshots carrying the client's own id.
        if (kind == PacketKind.Snapshot && data is WorldSnapshot s && s.SenderId != _localId)
            SnapshotReceived?.Invoke(s);
    }

    private static uint PeerId(IPEndPoint endpoint)
    {
        unchecked
        {
            var text = endpoint.Address?.ToString() + ":" + endpoint.Port;
            var hash = 2166136261;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
                hash = (hash ^ b) * 16777619u;
            return hash == 0 ? 2u : hash;
        }
    }

    private void SendTo(byte[] data, IPEndPoint endpoint)
    {
        // The send is not awaited. Only exceptions thrown synchronously are caught here, and the
        // outcome of the returned task is never observed.
        try { _ = _udp.SendAsync(data, data.Length, endpoint); }
        catch { }
    }

    public void Dispose()
    {
        // Only a client that has received an id sends Leave, and the cancellation check stops a
        // second Dispose from sending it again.
        if (!_stop.IsCancellationRequested && _localId != 0 && !_isHost && _server is not null)
            SendTo(Protocol.Leave(_localId), _server);
        _stop.Cancel();
        _udp.Dispose();
        _stop.Dispose();
    }
}
