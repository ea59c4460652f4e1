using System.Net;
using System.Net.Sockets;

namespace Server.Networking
{
    /// <summary>
    /// TCP client connection with length-prefixed frames.
    /// Wire format: [len: uint32][payload: <len> bytes].
    /// </summary>
    public sealed class TcpConnection : IConnection, IAsyncDisposable
    {
        private readonly TcpClient _tcpClient;
        private readonly NetworkStream _networkStream;
        private volatile bool _isClosed;
        // The game sends from several tasks at once (state ticks, loot, chat), so frames are
        // written one at a time.
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        
        public Guid Id { get; } = Guid.NewGuid();
        public EndPoint? RemoteEndPoint => _tcpClient.Client.RemoteEndPoint;
        /// <summary>
        /// Connected reflects the last socket operation, so a vanished peer can read as alive until
        /// a read or write fails.
        /// </summary>
        public bool IsAlive => !_isClosed && _tcpClient.Connected;
        public DateTime LastSeenUtc { get; private set; } = DateTime.UtcNow;

        public TcpConnection(TcpClient tcpClient)
        {
            _tcpClient = tcpClient;
            // Nagle is disabled so that small frames go out without delay.
            _tcpClient.NoDelay = true;
            _networkStream = tcpClient.GetStream();
        }

        public async ValueTask<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken cancellationToken = default)
        {
            // Read 4-byte big-endian length header
            var headerBuffer = new byte[4];
            // ReadExactlyAsync throws EndOfStreamException when the peer closes, so this method
            // never returns null. The caller's catch ends the loop.
            await _networkStream.ReadExactlyAsync(headerBuffer.AsMemory(0, 4), cancellationToken);
            // The length is big-endian: bytes 00 00 01 00 give 256.
            var payloadLength = (headerBuffer[0] << 24) | (headerBuffer[1] << 16) | (headerBuffer[2] << 8) | headerBuffer[3];
            // A length that is zero, negative (top bit set) or above 4 MiB throws, which ends the
            // receive loop.
            if (payloadLength <= 0 || payloadLength > (4 * 1024 * 1024)) throw new InvalidOperationException("Invalid frame length.");

            // Rent buffer to avoid allocations
            var payloadBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(payloadLength);
            await _networkStream.ReadExactlyAsync(payloadBuffer.AsMemory(0, payloadLength), cancellationToken);

            LastSeenUtc = DateTime.UtcNow;
            return new ReadOnlyMemory<byte>(payloadBuffer, 0, payloadLength);
        }

        public async ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
        {
            var messageLength = payload.Length;
            var header = new byte[]
            {
                (byte)((messageLength >> 24) & 0xFF),
                (byte)((messageLength >> 16) & 0xFF),
                (byte)((messageLength >> 8) & 0xFF),
                (byte)(messageLength & 0xFF)
            };
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                await _networkStream.WriteAsync(header, cancellationToken);
                await _networkStream.WriteAsync(payload, cancellationToken);
                // The flush follows both writes so that header and payload leave together.
                await _networkStream.FlushAsync(cancellationToken);
            }
            finally { _sendLock.Release(); }
        }

        public ValueTask CloseAsync(string reason, CancellationToken cancellationToken = default)
        {
            _isClosed = true;
            try { _tcpClient.Close(); } catch { }
            return ValueTask.CompletedTask;
        }
        public ValueTask DisposeAsync()
        {
            _tcpClient.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
