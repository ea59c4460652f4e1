using System.Net;

namespace Server.Networking
{
    /// <summary>
    /// A client connection, TCP or WebSocket, that carries length-prefixed frames.
    /// </summary>
    public interface IConnection : IAsyncDisposable
    {
        Guid Id { get; }
        EndPoint? RemoteEndPoint { get; }
        DateTime LastSeenUtc { get; }
        ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default);
        ValueTask CloseAsync(string reason, CancellationToken cancellationToken = default);
    }

    public enum OpCode
    {
        SC_Echo = 1,
    }
}
