/*
 * Immutable records for character select, character create and world spawn exchanges, plus
 * opcode-tagged envelopes that carry an already serialized payload as raw bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Server.Networking.Messages
{
    public sealed record CharSelectRequest(ulong CharacterId);

    public sealed record CharSelectResponse(
        bool Ok,
        string? Error,
        ulong CharacterId,
        int ZoneId,
        float X, float Y, float Z
    );

    public sealed record CharCreateRequest(string Name);

    public sealed record CharCreateResponse(
        bool Ok,
        string? Error,
        ulong CharacterId
    );

    public sealed record WorldSpawnRequest(int ZoneId);

    /// <summary>
    /// Under the adapter's options, Payload is written as Base64 and read back from Base64 or a
    /// number array.
    /// </summary>
    public sealed record ServerMessage(int OpCode, byte[] Payload);

    public sealed record ClientMessage(int OpCode, byte[] Payload);
}
