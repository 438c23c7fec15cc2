namespace LanLab;

/// <summary>
/// Id is the transport-assigned peer id, not one chosen by the game.
/// </summary>
internal sealed record PlayerState(uint Id, string Name, System.Numerics.Vector3 Position,
    System.Numerics.Quaternion Rotation, System.Numerics.Vector3 HeadPosition,
    System.Numerics.Quaternion HeadRotation, System.Numerics.Vector3 LeftHandPosition,
    System.Numerics.Quaternion LeftHandRotation, System.Numerics.Vector3 RightHandPosition,
    System.Numerics.Quaternion RightHandRotation);

internal sealed record EntityState(uint Id, byte Kind, string Name, System.Numerics.Vector3 Position,
    System.Numerics.Quaternion Rotation, System.Numerics.Vector3 Velocity,
    System.Numerics.Vector3 AngularVelocity, byte Flags, string Action);

/// <summary>
/// Send stamps the same value into SenderId and Player.Id.
/// </summary>
internal sealed record WorldSnapshot(uint SenderId, long Tick, PlayerState Player, EntityState[] Entities);
