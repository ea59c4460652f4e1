/*
 * Sorts tile definitions by their free-form tag text and picks the best-matching tile for floors,
 * walls and doors. TagParser splits a tag string into plain tokens and key:value pairs, both
 * compared case-insensitively. TileTagIndex parses each tile once and gives it a single TileKind
 * by a fixed priority. It then files the tile into kind lists, which the FindBest methods score.
 * Each FindBest method may skip tiles whose "biome" value differs from the one requested, then
 * keeps the highest score, with ties going to the earlier tile. PlacedTile records one chosen tile
 * at integer X/Y with its sheet, frame, layer and orientation.
 */
using Microsoft.EntityFrameworkCore;
using DataServer.Data;
using DataServer.Data.Entities;

namespace Server.Game.Dungeon;

public class PlacedTile
{
    public int X { get; set; }
    public int Y { get; set; }
    public int TileDefinitionId { get; set; }
    public int SheetId { get; set; }
    public int FrameIndex { get; set; }
    public int Layer { get; set; }
    public int Rotation { get; set; }
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
}

/// <summary>
/// Has checks plain tokens only. A "key:value" entry lives in KV alone, so Has("biome") is false
/// for a tile tagged "biome:cave".
/// </summary>
internal sealed class TagInfo
{
    public readonly HashSet<string> Tokens;
    public readonly Dictionary<string, string> KV;

    public TagInfo(HashSet<string> tokens, Dictionary<string, string> kv)
    {
        Tokens = tokens;
        KV = kv;
    }

    public bool Has(string token) => Tokens.Contains(token);
    public bool TryGet(string key, out string? value) => KV.TryGetValue(key, out value);
}

internal static class TagParser
{
    /// <summary>
    /// Commas and whitespace both separate entries, so "floor, stone" and "floor stone" yield the
    /// same tokens.
    /// </summary>
    private static readonly char[] _seps = new[] { ',', ' ', '\t', '\r', '\n' };

    public static TagInfo Parse(string? tags)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Blank or null input gives an empty TagInfo on which every Has and TryGet fails.
        if (string.IsNullOrWhiteSpace(tags)) return new TagInfo(tokens, kv);

        var parts = tags.Split(_seps, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var p in parts)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            var t = p.Trim();

            // An entry becomes a key:value pair only when the colon is neither first nor last. For
            // example, "biome:cave" gives key biome and value cave, while ":cave" or "biome:" is
            // kept whole as a token. "a:b:c" gives key a and value "b:c". A repeated key keeps its
            // last value.
            var idx = t.IndexOf(':');
            if (idx > 0 && idx < t.Length - 1)
            {
                var k = t[..idx].Trim();
                var v = t[(idx + 1)..].Trim();
                if (k.Length > 0 && v.Length > 0)
                    kv[k] = v;
            }
            else
            {
                tokens.Add(t);
            }
        }
        return new TagInfo(tokens, kv);
    }
}

internal sealed class TileTagIndex
{
    public readonly Dictionary<int, TagInfo> TagById = new();
    public readonly Dictionary<int, TileKind> KindById = new();

    public readonly List<TileDefinition> Floors = new();
    public readonly List<TileDefinition> Walls = new();
    public readonly List<TileDefinition> Doors = new();
    public readonly List<TileDefinition> Decorative = new();

    private readonly List<TileDefinition> _solidWalls = new();
    private readonly List<TileDefinition> _trimWalls  = new();
    private readonly List<TileDefinition> _voidWalls  = new();

    /// <summary>
    /// If two tiles share an Id, the later one wins in TagById and KindById, but both are still
    /// appended to the kind lists.
    /// </summary>
    public TileTagIndex(IEnumerable<TileDefinition> tiles)
    {
        foreach (var t in tiles)
        {
            var ti = TagParser.Parse(t.Tags);
            TagById[t.Id] = ti;

            var kind = Classify(t, ti);
            KindById[t.Id] = kind;

            switch (kind)
            {
                case TileKind.Floor:
                    Floors.Add(t);
                    break;
                case TileKind.Wall:
                    Walls.Add(t);
                    // A wall goes to the trim list if tagged trim, otherwise to the solid list.
                    // Classify returns Void first for "void" and "empty", so only "boundary" walls
                    // reach _voidWalls here, and such a wall also sits in one of the other two
                    // lists.
                    if (ti.Has("trim")) _trimWalls.Add(t);
                    else _solidWalls.Add(t);

                    if (ti.Has("void") || ti.Has("boundary") || ti.Has("empty"))
                        _voidWalls.Add(t);
                    break;
                case TileKind.Door:
                    Doors.Add(t);
                    break;
                case TileKind.Decorative:
                    Decorative.Add(t);
                    break;
            }
        }
    }

    /// <summary>
    /// The first match wins. For example, "wall door" becomes Door, "floor trim" becomes Floor, and
    /// an untagged tile with IsWalkable becomes Floor. Void and Unknown tiles join no list.
    /// </summary>
    private static TileKind Classify(TileDefinition t, TagInfo info)
    {
        if (info.Has("door") || info.Has("doorway") || info.Has("connector")) return TileKind.Door;
        if (info.Has("void") || info.Has("empty")) return TileKind.Void;
        if (info.Has("decorative") || info.Has("decor")) return TileKind.Decorative;
        if (info.Has("floor") || info.Has("walkable") || t.IsWalkable) return TileKind.Floor;
        if (info.Has("wall") || info.Has("solid") || info.Has("boundary") || info.Has("trim")) return TileKind.Wall;
        return TileKind.Unknown;
    }

    /// <summary>
    /// Falls back to a fresh parse for a tile that was not in the constructor's input.
    /// </summary>
    public TagInfo Tags(TileDefinition t) => TagById.TryGetValue(t.Id, out var ti) ? ti : TagParser.Parse(t.Tags);

    public bool IsKind(int tileId, TileKind kind) => KindById.TryGetValue(tileId, out var k) && k == kind;

    /// <summary>
    /// Builds a new list on each call in the order solid, trim, void. Because ties keep the first
    /// tile, that order decides between equal scores, and a boundary wall can appear twice.
    /// </summary>
    public IEnumerable<TileDefinition> WallCandidates(bool allowTrim, bool allowVoidBoundary)
    {
        var outList = new List<TileDefinition>(_solidWalls);
        if (allowTrim) outList.AddRange(_trimWalls);
        if (allowVoidBoundary) outList.AddRange(_voidWalls);
        return outList;
    }

    /// <summary>
    /// Each required token scores +100 if present and -50 if absent; "frame:", "sheet:" and
    /// "biome:" entries are skipped. For example, with required {"stone"}, a walkable floor tagged
    /// "floor stone" scores 100 + 2 (no edge) + 5 = 107.
    /// </summary>
    public TileDefinition? FindBestFloor(
        HashSet<string> requiredTokens,
        string? biome = null)
    {
        if (Floors.Count == 0) return null;

        TileDefinition? best = null;
        var bestScore = int.MinValue;

        foreach (var f in Floors)
        {
            var fi = Tags(f);

            // A floor with no biome key always passes this filter; only a tile with a differing
            // biome value is skipped.
            if (biome != null && fi.TryGet("biome", out var b) && !b.Equals(biome, StringComparison.OrdinalIgnoreCase))
                continue;

            // This can reject a tile classified as Floor, such as one tagged "floor wall".
            if (IsNotFloor(fi))
                continue;

            var score = 0;
            foreach (var req in requiredTokens)
            {
                if (req.StartsWith("frame:", StringComparison.OrdinalIgnoreCase)) continue;
                if (req.StartsWith("sheet:", StringComparison.OrdinalIgnoreCase)) continue;
                if (req.StartsWith("biome:", StringComparison.OrdinalIgnoreCase)) continue;
                score += fi.Has(req) ? 100 : -50;
            }

            if (!requiredTokens.Contains("edge"))
                score += fi.Has("edge") ? -5 : +2;

            if (f.IsWalkable) score += 5;

            if (score > bestScore)
            {
                bestScore = score;
                best = f;
            }
        }

        // When every floor was filtered out, this returns the first floor anyway, even if its
        // biome differs or IsNotFloor rejects it.
        return best ?? Floors[0];
    }

    /// <summary>
    /// Tiles carrying any forbidden tag are dropped. Each required tag adds 200 if present and
    /// subtracts 200 if absent, each preferred tag adds 20, and "solid" adds 10. Unlike
    /// FindBestFloor, this returns null when no candidate survives.
    /// </summary>
    public TileDefinition? FindBestWall(
        IEnumerable<string> required,
        IEnumerable<string>? prefer = null,
        IEnumerable<string>? forbid = null,
        bool allowTrim = false,
        bool allowVoidBoundary = false,
        string? biome = null)
    {
        var req = (required ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();
        var pref = (prefer ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();
        var bad = (forbid ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();

        var candidates = WallCandidates(allowTrim, allowVoidBoundary);

        TileDefinition? best = null;
        var bestScore = int.MinValue;

        foreach (var w in candidates)
        {
            var wi = Tags(w);

            if (biome != null && wi.TryGet("biome", out var b) && !b.Equals(biome, StringComparison.OrdinalIgnoreCase))
                continue;

            if (wi.Has("door") || wi.Has("doorway") || wi.Has("connector"))
                continue;

            if (wi.Has("decorative")) continue;

            var forbidden = false;
            foreach (var f in bad)
            {
                if (wi.Has(f))
                {
                    forbidden = true;
                    break;
                }
            }
            if (forbidden) continue;

            var score = 0;

            foreach (var r in req)
            {
                if (wi.Has(r)) score += 200;
                else score -= 200;
            }

            foreach (var p in pref)
            {
                if (wi.Has(p)) score += 20;
            }

            // Trim walls can still arrive without allowTrim through the boundary list; this
            // applies -50 to them and +10 to other walls.
            if (!allowTrim)
                score += wi.Has("trim") ? -50 : +10;

            score += wi.Has("solid") ? +10 : 0;

            if (score > bestScore)
            {
                bestScore = score;
                best = w;
            }
        }

        return best;
    }

    /// <summary>
    /// For direction "north", a tile tagged "door north" scores 50 + 40 = 90 and beats "connector
    /// north" at 40. The result is null only when no doors exist or the biome filter removes them
    /// all.
    /// </summary>
    public TileDefinition? FindBestDoor(string direction, string? biome = null)
    {
        if (Doors.Count == 0) return null;

        var dir = direction.Trim().ToLowerInvariant();

        TileDefinition? best = null;
        var bestScore = int.MinValue;

        foreach (var d in Doors)
        {
            var di = Tags(d);

            if (biome != null && di.TryGet("biome", out var b) && !b.Equals(biome, StringComparison.OrdinalIgnoreCase))
                continue;

            var score = 0;
            if (di.Has("door")) score += 50;
            if (di.Has("doorway")) score += 20;

            if (di.Has(dir)) score += 40;

            if (score > bestScore)
            {
                bestScore = score;
                best = d;
            }
        }

        return best;
    }

    /// <summary>
    /// This rejects tiles carrying any structural, connector, trim or decorative tag, whatever
    /// their TileKind.
    /// </summary>
    internal static bool IsNotFloor(TagInfo ti) =>
        ti.Has("void") || ti.Has("boundary") || ti.Has("door") || ti.Has("doorway") || ti.Has("connector") || ti.Has("decorative") || ti.Has("trim")
        || ti.Has("wall");
}
