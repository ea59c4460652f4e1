namespace DataServer.Data.Entities;

/// <summary>
/// Single animation state within an object template's animation map.
/// Defines frame range, speed, and loop behavior for one state (e.g., "idle", "open").
/// Stored as JSON array in ObjectTemplate.AnimationStatesJson column.
/// </summary>
public class AnimationState
{
    /// <summary>
    /// Frames run from StartFrame to StartFrame + FrameCount - 1. For example, start 4 with count 3
    /// plays frames 4, 5 and 6, and at 8 fps one pass lasts 3/8 of a second. A state with Loop
    /// false moves to NextState when it ends.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>Starting frame index in the sprite sheet</summary>
    public int StartFrame { get; set; } = 0;

    /// <summary>How many consecutive frames this animation spans</summary>
    public int FrameCount { get; set; } = 1;

    /// <summary>Playback speed in frames per second</summary>
    public float Fps { get; set; } = 8.0f;

    /// <summary>Whether the animation loops or plays once</summary>
    public bool Loop { get; set; } = true;

    /// <summary>State to transition to after non-looping animation completes</summary>
    public string? NextState { get; set; }
}

/// <summary>
/// Defines a single blocked grid cell within a multi-tile object.
/// Allows objects to only block certain cells (e.g., a wall block only blocks its
/// center cell so players can pass around edges).
/// Stored as JSON array of {x, y, ...} in ObjectTemplate.BlockedCellsJson column.
/// </summary>
public class BlockedCell
{
    /// <summary>X offset within the object's grid (0 = left edge)</summary>
    public int X { get; set; }

    /// <summary>Y offset within the object's grid (0 = top edge)</summary>
    public int Y { get; set; }

    /// <summary>Whether this cell blocks movement</summary>
    public bool BlocksMovement { get; set; } = true;

    /// <summary>Whether this cell blocks projectiles</summary>
    public bool BlocksProjectiles { get; set; } = false;

    /// <summary>Whether this cell blocks line of sight</summary>
    public bool BlocksLineOfSight { get; set; } = false;
}
