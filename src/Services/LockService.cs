/*
 * Hashes an app-lock password with a fresh random 16-byte salt and checks a typed password against
 * a stored hash and salt. Hash and Verify both go through Derive, so they always use the same
 * PBKDF2 settings. IsEnabled counts any non-empty stored hash as the lock being on.
 */
using System.Security.Cryptography;

namespace StickyMemo.Services;

/// <summary>The app lock: a password kept only as a salted PBKDF2 hash in AppSettings.</summary>
public static class LockService
{
    /// <summary>
    /// The count is not stored with the hash, so changing it makes every existing hash fail Verify.
    /// </summary>
    private const int Iterations = 100_000;

    public static bool IsEnabled() => !string.IsNullOrEmpty(SettingsService.Instance.Load().AppLockHash);

    public static (string hash, string salt) Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Derive(password, salt), Convert.ToBase64String(salt));
    }

    public static bool Verify(string password, string hash, string salt)
    {
        try
        {
            var expected = Convert.FromBase64String(hash);
            var actual = Convert.FromBase64String(Derive(password, Convert.FromBase64String(salt)));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException) { return false; }
    }

    private static string Derive(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32));
}
