/*
 * Key material: WireGuard (X25519) key pairs as base64, and small secrets kept on disk with DPAPI
 * for the current Windows user, each kind under its own purpose (the DPAPI entropy).
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;

namespace TelroVia.Core;

public static class Keys
{
    /// <summary>A fresh X25519 pair: (private, public), both base64 of 32 bytes.</summary>
    public static (string Private, string Public) NewKeyPair()
    {
        var priv = new X25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        return (Convert.ToBase64String(priv.GetEncoded()), Convert.ToBase64String(priv.GeneratePublicKey().GetEncoded()));
    }

    /// <summary>The base64 public key of a base64 private key.</summary>
    public static string PublicOf(string privateKey) =>
        Convert.ToBase64String(new X25519PrivateKeyParameters(Convert.FromBase64String(privateKey)).GeneratePublicKey().GetEncoded());

    /// <summary>The text stored by WriteProtected, or null when missing or not readable by this user.</summary>
    public static string? ReadProtected(string path, string purpose)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(purpose), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }

    /// <summary>Stores text encrypted for the current user, through a temporary file.</summary>
    public static void WriteProtected(string path, string text, string purpose)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI");
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy(purpose), DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path + ".tmp", data);
        File.Move(path + ".tmp", path, true);
    }

    private static byte[] Entropy(string purpose) => Encoding.UTF8.GetBytes("TelroVia/" + purpose);
}
