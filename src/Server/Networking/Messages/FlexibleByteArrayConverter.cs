/*
 * Lets JSON byte arrays arrive either as a Base64 string or as an array of numbers 0..255, and
 * always writes them back as Base64.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Server.Networking.Messages
{
    public sealed class FlexibleByteArrayConverter : JsonConverter<byte[]>
    {
        public override byte[]? Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // A string token is decoded as Base64, and a string that is not valid Base64 makes the
            // reader throw.
            if (reader.TokenType == JsonTokenType.String)
            {
                // מחרוזת → Base64
                return reader.GetBytesFromBase64();
            }

            if (reader.TokenType == JsonTokenType.StartArray)
            {
                List<byte> buffer = new List<byte>(64);
                // Each Read moves one element forward until the matching EndArray, so [1,2,255]
                // yields three bytes and [] yields an empty array.
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray) break;
                    if (reader.TokenType != JsonTokenType.Number)
                        throw new JsonException("Payload array must contain only numbers.");
                    // Non-integers such as 1.5 fail TryGetInt32 and are rejected with the same
                    // error as 256 or -1.
                    if (!reader.TryGetInt32(out var val) || val < 0 || val > 255)
                        throw new JsonException("Payload numbers must be 0..255.");
                    buffer.Add((byte)val);
                }
                return buffer.ToArray();
            }

            throw new JsonException($"Unsupported token for byte[]: {reader.TokenType}");
        }

        /// <summary>
        /// Output is Base64 whatever form was read, so a number array input comes back as a string.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
        {
            // נכתוב Base64 כברירת מחדל
            writer.WriteBase64StringValue(value);
        }
    }
}
