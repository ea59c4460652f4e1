/*
 * Builds outgoing messages by putting payload bytes in a ServerMessage envelope, serializing that
 * envelope with the same serializer and sending the bytes over the given connection.
 */
using Server.Networking.Messages;

namespace Server.Networking.Handling;

public sealed class HandlerContext
{
    private readonly IMessageSerializer _serializer;
    public HandlerContext(IMessageSerializer serializer) => _serializer = serializer;

    public Task ReplyObjectAsync(IConnection connection, int opCode, object payload, CancellationToken ct)
    {
        // The payload is serialized first, so the envelope carries bytes rather than the object.
        byte[] payloadBytes = _serializer.Serialize(payload);
        var envelope = new ServerMessage(opCode, payloadBytes);
        byte[] bytes = _serializer.Serialize(envelope);
        // AsTask turns the send's ValueTask into a plain Task for callers.
        return connection.SendAsync(bytes, ct).AsTask();
    }

    public Task EchoAsync(IConnection connection, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // ToArray copies the received bytes into a new array for the envelope.
        var envelope = new ServerMessage((int)OpCode.SC_Echo, payload.ToArray());
        byte[] bytes = _serializer.Serialize(envelope);
        return connection.SendAsync(bytes, ct).AsTask();
    }
}
