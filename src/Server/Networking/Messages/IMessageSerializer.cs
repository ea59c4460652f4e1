/*
 * Converts a typed message to a byte array, and reads one back from a read-only memory slice.
 */
namespace Server.Networking.Messages
{
    public interface IMessageSerializer
    {
        byte[] Serialize<T>(T message);
        T Deserialize<T>(ReadOnlyMemory<byte> bytes);
    }
}
