/*
 * Encodes and decodes the datagrams LanTransport exchanges. Each packet is one PacketKind byte
 * followed by a BinaryWriter body: a length-prefixed UTF-8 string for Hello, a uint for Welcome
 * and Leave, and for Snapshot the ids, tick, player pose, an entity count and the entities.
 * Snapshot and ReadSnapshot must keep the same field order and types, or every later field is read
 * from the wrong bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace LanLab;

internal sealed record PlayerState(uint Id, string Name, Vector3 Position,
    Quaternion Rotation, Vector3 HeadPosition,
    Quaternion HeadRotation, Vector3 LeftHandPosition,
    Quaternion LeftHandRotation, Vector3 RightHandPosition,
    Quaternion RightHandRotation);

internal sealed record EntityState(uint Id, byte Kind, string Name, Vector3 Position,
    Quaternion Rotation, Vector3 Velocity,
    Vector3 AngularVelocity, byte Flags, string Action);

internal sealed record WorldSnapshot(uint SenderId, long Tick, PlayerState Player, EntityState[] Entities);

/// <summary>
/// Values start at 1. A first byte of 0 or above 4 decodes as an unknown kind, and TryRead rejects
/// it.
/// </summary>
internal enum PacketKind : byte { Hello = 1, Welcome, Snapshot, Leave }

/// <summary>
/// LanTransport's wire format: a kind byte, then the fields through BinaryWriter, strings in UTF-8.
/// </summary>
internal static class Protocol {
    public static byte[] Hello(string name) => Write(PacketKind.Hello, w => w.Write(name));
    public static byte[] Welcome(uint id) => Write(PacketKind.Welcome, w => w.Write(id));
    public static byte[] Leave(uint id) => Write(PacketKind.Leave, w => w.Write(id));

    /// <summary>
    /// A snapshot's size is 1 kind byte plus 132 fixed bytes (4 sender, 8 tick, 4 id, four poses of
    /// 12 + 16, and a 4-byte count), plus the name, plus 58 bytes and two strings for each entity.
    /// </summary>
    public static byte[] Snapshot(WorldSnapshot snapshot) => Write(PacketKind.Snapshot, w => {
        w.Write(snapshot.SenderId);
        w.Write(snapshot.Tick);
        var p = snapshot.Player;
        w.Write(p.Id);
        w.Write(p.Name);
        Write(w, p.Position); Write(w, p.Rotation);
        Write(w, p.HeadPosition); Write(w, p.HeadRotation);
        Write(w, p.LeftHandPosition); Write(w, p.LeftHandRotation);
        Write(w, p.RightHandPosition); Write(w, p.RightHandRotation);
        w.Write(snapshot.Entities.Length);
        foreach (var e in snapshot.Entities) {
            w.Write(e.Id);
            w.Write(e.Kind);
            w.Write(e.Name);
            Write(w, e.Position); Write(w, e.Rotation);
            Write(w, e.Velocity); Write(w, e.AngularVelocity);
            w.Write(e.Flags);
            w.Write(e.Action);
        }
    });

    /// <summary>
    /// Data is the name for Hello, the id for Welcome and Leave, and the WorldSnapshot for Snapshot.
    /// Returns false for a datagram that is empty, cut short or of an unknown kind.
    /// </summary>
    public static bool TryRead(byte[] buffer, out PacketKind kind, out object? data) {
        kind = default;
        data = null;
        if (buffer.Length == 0) return false;
        // kind is set before the body is read, so it holds the first byte even when the method
        // returns false.
        kind = (PacketKind)buffer[0];
        using var r = new BinaryReader(new MemoryStream(buffer, 1, buffer.Length - 1), Encoding.UTF8);
        try {
            // Bytes left after the expected fields are ignored.
            data = kind switch {
                PacketKind.Hello => r.ReadString(),
                PacketKind.Welcome or PacketKind.Leave => r.ReadUInt32(),
                PacketKind.Snapshot => ReadSnapshot(r),
                _ => null
            };
        } catch (IOException) {
            // A cut-short datagram runs out of bytes part way through a field, and data stays null.
        }
        return data != null;
    }

    private static WorldSnapshot ReadSnapshot(BinaryReader r) {
        uint senderId = r.ReadUInt32();
        long tick = r.ReadInt64();
        var player = new PlayerState(r.ReadUInt32(), r.ReadString(), ReadVector(r), ReadRotation(r),
            ReadVector(r), ReadRotation(r), ReadVector(r), ReadRotation(r), ReadVector(r), ReadRotation(r));
        var entities = new List<EntityState>();
        // The count comes from the wire. A negative count gives an empty list, and a count larger
        // than the remaining bytes can hold ends in EndOfStreamException, which TryRead's
        // IOException handler catches.
        for (int count = r.ReadInt32(); entities.Count < count;) {
            entities.Add(new EntityState(r.ReadUInt32(), r.ReadByte(), r.ReadString(), ReadVector(r), ReadRotation(r),
                ReadVector(r), ReadVector(r), r.ReadByte(), r.ReadString()));
        }
        return new WorldSnapshot(senderId, tick, player, entities.ToArray());
    }

    private static byte[] Write(PacketKind kind, Action<BinaryWriter> body) {
        using var stream = new MemoryStream();
        // Disposing the writer flushes it before ToArray copies the bytes. ToArray still works on
        // the closed MemoryStream.
        using (var w = new BinaryWriter(stream, Encoding.UTF8)) {
            w.Write((byte)kind);
            body(w);
        }
        return stream.ToArray();
    }

    private static void Write(BinaryWriter w, Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
    /// <summary>
    /// Writes X, Y, Z, then W, the same order ReadRotation passes them to the Quaternion
    /// constructor.
    /// </summary>
    private static void Write(BinaryWriter w, Quaternion q) { w.Write(q.X); w.Write(q.Y); w.Write(q.Z); w.Write(q.W); }
    private static Vector3 ReadVector(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Quaternion ReadRotation(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
