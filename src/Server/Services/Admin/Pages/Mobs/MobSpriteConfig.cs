namespace Server.Services.Admin.Pages.Mobs;

/// <summary>
/// Configuration for rendering a mob's animated sprite.
/// </summary>
public class MobSpriteConfig
{
    /// <summary>
    /// Maps animation state to sprite ID.
    /// </summary>
    public Dictionary<string, string> Sprites { get; set; } = new();

    /// <summary>
    /// Per-animation frame count and looping.
    /// </summary>
    public Dictionary<string, SpriteAnimation> Animations { get; set; } = new();

    /// <summary>
    /// Gets the frame count for a state, defaulting to 8 if not configured.
    /// </summary>
    public int GetFrameCount(string key) => Animations.TryGetValue(key, out var anim) ? anim.Frames : 8;

    /// <summary>
    /// Gets whether a state should loop, defaulting to true.
    /// </summary>
    public bool IsLooping(string key) => !Animations.TryGetValue(key, out var anim) || anim.Loop;

    /// <summary>Width of one frame. Defaults to 64.</summary>
    public int FrameWidth { get; set; } = 64;

    /// <summary>Height of one frame. Defaults to 64.</summary>
    public int FrameHeight { get; set; } = 64;

    /// <summary>Playback speed. Defaults to 8.</summary>
    public int Fps { get; set; } = 8;

    /// <summary>
    /// These defaults (8 frames, looping) match the fallbacks in GetFrameCount and IsLooping. An
    /// entry with no fields set therefore behaves the same as a state that has no entry.
    /// </summary>
    public class SpriteAnimation
    {
        /// <summary>Number of frames in this animation.</summary>
        public int Frames { get; set; } = 8;

        /// <summary>Whether this animation should loop continuously.</summary>
        public bool Loop { get; set; } = true;
    }
}
