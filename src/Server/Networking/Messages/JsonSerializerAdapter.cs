/*
 * Implements the message serializer with System.Text.Json through one shared options instance:
 * camelCase names, case-insensitive reads, compact output, fields included, and the flexible
 * byte-array converter registered.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Server.Networking.Messages
{
    public sealed class JsonSerializerAdapter : IMessageSerializer
    {
        private static JsonSerializerOptions CreateOptions()
        {
            var o = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                WriteIndented = false,
                IncludeFields = true
            };
            // חשוב: להוסיף את ה-Converter הגמיש
            o.Converters.Add(new FlexibleByteArrayConverter());
            return o;
        }

        /// <summary>
        /// Built once and shared by every call; options lock after first use, so converters must be
        /// added inside CreateOptions.
        /// </summary>
        private static readonly JsonSerializerOptions Options = CreateOptions();

        public byte[] Serialize<T>(T message) => JsonSerializer.SerializeToUtf8Bytes(message, Options);
        public T Deserialize<T>(ReadOnlyMemory<byte> bytes) => JsonSerializer.Deserialize<T>(bytes.Span, Options)!;
    }
}
