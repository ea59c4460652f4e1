namespace DataServer.Data;

/// <summary>
/// Stored as int and compared by rank: a higher value holds every right of a lower one.
/// </summary>
public enum AccountRole
{
    Player = 0,
    Vip = 10,
    VipUser = Vip,
    Moderator = 20,
    Admin = 30,
    SuperAdmin = 40,
}
