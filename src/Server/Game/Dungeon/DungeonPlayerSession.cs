/*
 * Holds per-connection player state from the hub through a dungeon run and escape, plus a plain
 * integer grid point.
 */
using System;
using DataServer.Data.Entities; using DataServer.Data.Enums;
namespace Server.Game.Dungeon;
/// <summary>
/// Connection and Character are typed non-null but hold null until assigned.
/// </summary>
public class DungeonPlayerSession { public Guid ConnectionId { get; set; } public ulong AccountId { get; set; } public ulong CharacterId { get; set; } public Server.Networking.IConnection Connection { get; set; } = null!; public DungeonCharacter Character { get; set; } = null!; public PlayerState State { get; set; } = PlayerState.InHub; public Guid? CurrentDungeonId { get; set; } public PlayerInstance? PlayerInstance { get; set; } public bool IsEscaping { get; set; } public long EscapeStartTick { get; set; } }
public struct DungeonPoint { public int X { get; set; } public int Y { get; set; } public DungeonPoint(int x, int y) { X = x; Y = y; } }
