using System;
using System.Collections.Generic;
using DataServer.Data.Entities;

namespace DataServer.Data;

public sealed class Account
{
    public ulong Id { get; set; }
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    /// <summary>
    /// Both arrays start empty, so a new account has no usable password until they are set.
    /// </summary>
    public byte[] PasswordHash { get; set; } = Array.Empty<byte>();
    public byte[] PasswordSalt { get; set; } = Array.Empty<byte>();

    // ── Admin / Moderation ───────────────────────────────────────────────
    /// <summary>Clearance role.</summary>
    public AccountRole Role { get; set; } = AccountRole.Player;

    /// <summary>True if the account has been banned.</summary>
    public bool IsBanned { get; set; }

    /// <summary>Ban expiry.</summary>
    public DateTime? BannedUntil { get; set; }

    /// <summary>Convenience: true if Role is Admin or SuperAdmin.</summary>
    public bool IsAdmin => Role == AccountRole.Admin || Role == AccountRole.SuperAdmin;

    /// <summary>Convenience: true if Role is Moderator, Admin, or SuperAdmin.</summary>
    public bool IsModerator => Role >= AccountRole.Moderator;

    /// <summary>Convenience: true if Role is SuperAdmin.</summary>
    public bool IsSuperAdmin => Role == AccountRole.SuperAdmin;

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Collections are initialised so navigation properties on a new account are never null.
    /// </summary>
    public ICollection<Session> Sessions { get; set; } = new List<Session>();
    public ICollection<DungeonCharacter> Characters { get; set; } = new List<DungeonCharacter>();
}
