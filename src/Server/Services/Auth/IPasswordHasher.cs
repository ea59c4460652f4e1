namespace Server.Services.Auth;

/// <summary>
/// Passwort-Hashing mit eigenem Salt.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>
    /// Hasht das Passwort und liefert Hash und Salt.
    /// </summary>
    void Hash(string password, out byte[] hash, out byte[] salt);

    /// <summary>
    /// Verifiziert ein Passwort gegen Hash+Salt.
    /// </summary>
    bool Verify(string password, byte[] hash, byte[] salt);
}
