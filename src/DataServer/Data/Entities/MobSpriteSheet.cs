/*
 * Entity classes mapped to database tables through data annotations. A sprite sheet owns its
 * animation definitions through Animations, and each definition points back to its sheet by
 * SpriteSheetId. An assignment links a mob definition id to one animation, with an optional
 * replacement key and a priority. The mapping and dungeon template classes declare only their key
 * column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// A mob sprite sheet on the CDN, cut into FrameWidth x FrameHeight frames.
/// </summary>
[Table("mob_sprite_sheets")]
public class MobSpriteSheet
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(128)]
    public string Name { get; set; } = "";

    [MaxLength(512)]
    public string CdnPath { get; set; } = "";

    public int SheetWidth { get; set; }
    public int SheetHeight { get; set; }
    /// <summary>
    /// Frames default to 32 by 32 pixels. The sheet's own width and height start at 0 until they
    /// are set.
    /// </summary>
    public int FrameWidth { get; set; } = 32;
    public int FrameHeight { get; set; } = 32;

    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public List<MobAnimationDefinition> Animations { get; set; } = new();
}

/// <summary>
/// A named frame sequence on a sprite sheet (idle, walk, attack ...).
/// </summary>
[Table("mob_animation_definitions")]
public class MobAnimationDefinition
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// This foreign key value and the SpriteSheet navigation describe the same link, so they must
    /// refer to the same sheet.
    /// </summary>
    public int SpriteSheetId { get; set; }
    [ForeignKey(nameof(SpriteSheetId))]
    public MobSpriteSheet? SpriteSheet { get; set; }

    [Required, MaxLength(64)]
    public string Key { get; set; } = "";

    [MaxLength(128)]
    public string? Name { get; set; }

    /// <summary>Frame indices, comma separated.</summary>
    [MaxLength(1024)]
    public string FrameSequence { get; set; } = "";

    /// <summary>
    /// Playback defaults to 8 frames per second, looping, with no flipping on either axis.
    /// </summary>
    public float Fps { get; set; } = 8f;
    public bool Loop { get; set; } = true;
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// Gives a mob an animation, optionally under another key.
/// </summary>
[Table("mob_animation_assignments")]
public class MobAnimationAssignment
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// This is a plain integer with no navigation property, so the class itself does not link it to
    /// any entity.
    /// </summary>
    public int MobDefinitionId { get; set; }

    public int AnimationDefinitionId { get; set; }
    [ForeignKey(nameof(AnimationDefinitionId))]
    public MobAnimationDefinition? AnimationDefinition { get; set; }

    /// <summary>
    /// When this is null, the animation is used under its own Key.
    /// </summary>
    [MaxLength(64)]
    public string? OverrideKey { get; set; }

    public int Priority { get; set; }
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// Only the key column is declared, so this class maps nothing else from its table.
/// </summary>
[Table("mob_ability_animation_mappings")]
public class MobAbilityAnimationMapping
{
    [Key]
    public int Id { get; set; }
}

[Table("dungeon_templates")]
public class DungeonTemplate
{
    [Key]
    public int Id { get; set; }
}
