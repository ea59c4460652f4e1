namespace Server.Game.Dungeon;

// Opcode numbers of the game protocol. A reply that the code sends as a literal N answers the
// request N - 1; the auth opcodes (100-113), echo (1) and the unknown-opcode reply (900) stay free.

/// <summary>Client requests of the hub, dungeon and inventory.</summary>
public static class DungeonOpCodes
{
    public const int HubStateRequest = 200;
    public const int StatAllocate = 202;
    public const int ChatSend = 260;
    public const int DungeonEnter = 300;
    public const int DungeonLeave = 302;
    public const int InputMove = 400;
    public const int InputPickup = 402;
    public const int InputChest = 404;
    public const int PortalUse = 453;
    public const int InventoryRequest = 500;
    public const int EquipItem = 502;
    public const int UnequipItem = 504;
    public const int UseItem = 506;
    public const int HotbarAssign = 508;
}

/// <summary>Client requests of combat, loot containers, the dungeon list, crafting and the stash.</summary>
public static class ServerOpCodes
{
    public const int DungeonListRequest = 310;
    public const int DungeonCreate = 312;
    public const int DungeonJoin = 314;
    public const int AssetManifestRequest = 320;
    public const int CraftingSkillsRequest = 330;
    public const int CraftingRecipesRequest = 332;
    public const int CraftingAttempt = 334;
    public const int PlayerAttack = 406;
    public const int LootContainerOpen = 420;
    public const int LootContainerTakeItem = 422;
    public const int LootContainerTakeAll = 424;
    public const int LootContainerClose = 426;
    public const int StashRequest = 610;
    public const int StashDepositItem = 612;
    public const int StashWithdrawItem = 616;
}

/// <summary>Server messages about entering a dungeon and loot.</summary>
public static class MsgType
{
    public const int S_DungeonEnter = 301;
    public const int S_LootPopup = 430;
}

/// <summary>Server messages of state, inventory and errors.</summary>
public enum GameOpCode
{
    HubState = 200,
    S_DungeonState = 401,
    S_ExtractionStarted = 455,
    InventoryData = 501,
    Error = 999,
}

/// <summary>Server messages about death loot and loot chests.</summary>
public static class MessageOpcode
{
    public const int DungeonDeathLootLost = 440;
    public const int DungeonLootChestAppeared = 441;
    public const int DungeonLootChestOpen = 442;
    public const int DungeonLootChestEmptied = 443;
}

public static class PacketId
{
    public const int UiAlertResponse = 614;
}
