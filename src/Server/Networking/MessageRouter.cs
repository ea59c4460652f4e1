/*
 * Decodes each incoming client frame into a message and passes it to the handler registered for
 * its opcode. An opcode with no handler gets an echo reply if it is the echo opcode, or otherwise
 * a warning log and an error message sent back on the same connection. The opcode table is built
 * once in the constructor and only read after that.
 */
using Server.Networking.Handling;
using Server.Networking.Messages;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Server.Networking
{
    public sealed class MessageRouter
    {
        private readonly ILogger<MessageRouter> _logger;
        private readonly IMessageSerializer _serializer;
        /// <summary>
        /// Maps each opcode to one handler; when two handlers list the same opcode, the one
        /// enumerated later overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<int, IClientMessageHandler> _handlersByOpcode;

        public MessageRouter(ILogger<MessageRouter> logger, IMessageSerializer serializer, IEnumerable<IClientMessageHandler> handlers)
        {
            _logger = logger;
            _serializer = serializer;
            _handlersByOpcode = new Dictionary<int, IClientMessageHandler>();
            foreach (var h in handlers)
            {
                foreach (var op in h.SupportedOpCodes)
                    _handlersByOpcode[op] = h;
            }
        }

        public async Task OnMessageAsync(IConnection connection, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            var message = _serializer.Deserialize<ClientMessage>(data);
            // A registered handler takes precedence, so the echo fallback below runs only when no
            // handler claims the echo opcode.
            if (_handlersByOpcode.TryGetValue(message.OpCode, out var handler))
            {
                await handler.HandleAsync(message.OpCode, connection, message.Payload, cancellationToken);
                return;
            }
            
            // Fallback for ECHO testing only
            if (message.OpCode == (int)OpCode.SC_Echo)
            {
                _logger.LogDebug("ECHO from {ConnectionId}", connection.Id);
                var echo = new ServerMessage((int)OpCode.SC_Echo, message.Payload);
                var bytes = _serializer.Serialize(echo);
                await connection.SendAsync(bytes, cancellationToken);
                return;
            }
            
            _logger.LogWarning("Unknown opcode {OpCode} from {ConnectionId}", message.OpCode, connection.Id);
            // The error body is serialized on its own first, then wrapped as the payload of a
            // ServerMessage with opcode 900 and serialized again for the wire.
            var errPayload = _serializer.Serialize(new { error = "unknown_opcode", op = message.OpCode });
            var errMsg = new ServerMessage(900, errPayload);
            var errBytes = _serializer.Serialize(errMsg);
            await connection.SendAsync(errBytes, cancellationToken);
        }
    }
}
