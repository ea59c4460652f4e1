/*
 * Stores and checks passwords with PBKDF2-SHA256 at 150,000 iterations. Hash makes a new random
 * 32-byte salt and derives a 64-byte key. Verify derives the key again from the stored salt and
 * compares the two. Changing any constant makes existing stored hashes fail verification.
 */
using System.Security.Cryptography;

namespace Server.Services.Auth;

public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const int SaltSize = 32;
    private const int HashSize = 64;
    private const int Iterations = 150_000;

    public void Hash(string password, out byte[] hash, out byte[] salt)
    {
        salt = RandomNumberGenerator.GetBytes(SaltSize);
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        hash = pbkdf2.GetBytes(HashSize);
    }

    public bool Verify(string password, byte[] hash, byte[] salt)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        var computed = pbkdf2.GetBytes(HashSize);
        // FixedTimeEquals returns false when the lengths differ, for example for a stored hash
        // that is not 64 bytes.
        return CryptographicOperations.FixedTimeEquals(computed, hash);
    }
}
