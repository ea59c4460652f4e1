namespace Server.Networking.Handling;

/// <summary>
/// Handles the opcodes it lists; MessageRouter sends each matching message here.
/// </summary>
public interface IClientMessageHandler
{
    IReadOnlyCollection<int> SupportedOpCodes { get; }
    Task HandleAsync(int opCode, IConnection connection, ReadOnlyMemory<byte> payload, CancellationToken ct);
}
