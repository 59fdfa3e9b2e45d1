/*
 * Stores the sign-in token encrypted with Windows DPAPI for the current user, plus fixed extra
 * entropy, so only the same Windows account can read it back. Load returns null when the file is
 * missing or cannot be read or decrypted.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalvaRo.Windows.Services;

public static class TokenStore
{
    static readonly byte[] Entropy = "VoiceType.Windows.Token"u8.ToArray();

    public static string? Load()
    {
        try
        {
            if (!File.Exists(AppPaths.TokenFile)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.TokenFile), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Save(string token)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        // Unlike Load and Clear, Save lets its errors propagate.
        File.WriteAllBytes(AppPaths.TokenFile, cipher);
    }

    public static void Clear()
    {
        try
        {
            // File.Delete does not throw when the file is absent, so clearing while already signed
            // out is harmless.
            File.Delete(AppPaths.TokenFile);
        }
        catch (IOException)
        {
        }
    }
}
