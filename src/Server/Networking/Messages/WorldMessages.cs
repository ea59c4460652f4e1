/*
 * Immutable world message records: a character's spawn and despawn, client input with a sequence
 * number, and a zone snapshot listing entity states at a tick.
 */
namespace Server.Networking.Messages;

public sealed record WorldSpawn(ulong CharacterId, string Name, int ZoneId, float X, float Y, float Z, float Facing, float Speed);
public sealed record WorldDespawn(ulong CharacterId);
public sealed record WorldInput(int ZoneId, float Dx, float Dy, float Facing, uint ClientSeq);
public sealed record WorldEntityState(ulong CharacterId, float X, float Y, float Z, float Facing, float Speed);
public sealed record WorldState(int ZoneId, long Tick, WorldEntityState[] Entities);
