using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// Defines a type of damage for the resistance system.
/// Stored in database instead of hardcoded enum.
/// </summary>
[Table("damage_resistance_types")]
public class DamageResistanceType
{
    /// <summary>
    /// These rows stand in for an enum, so code refers to a type by its Key string (32 characters
    /// at most) rather than by Id.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>Unique key name (e.g., "physical", "fire") - used in code</summary>
    [Required, MaxLength(32)]
    public string Key { get; set; } = "";

    /// <summary>Display name for UI</summary>
    [Required, MaxLength(64)]
    public string DisplayName { get; set; } = "";

    /// <summary>Description of what this resistance type does</summary>
    [MaxLength(256)]
    public string Description { get; set; } = "";

    /// <summary>Icon path relative to public/images</summary>
    [MaxLength(256)]
    public string? IconPath { get; set; }

    /// <summary>Color for UI display (hex code)</summary>
    [MaxLength(16)]
    public string Color { get; set; } = "#888888";

    /// <summary>Sort order in UI</summary>
    public int SortOrder { get; set; } = 0;

    /// <summary>Is this resistance type enabled in the game?</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Filled in UTC when the object is built, not by the database.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
