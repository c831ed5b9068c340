using System.Security.Cryptography;
using System.Text;

namespace EVBENIA.Contracts.Legacy.Helpers;

/// <summary>
/// Stored secrets: "enc:" + base64(16-byte IV + AES-256-CBC ciphertext of the UTF-8 text, PKCS7),
/// keyed by SHA-256 of the EVBENIA_CRYPTO_KEY setting (environment variable).
/// </summary>
public static class CryptoHelper
{
    private const string Prefix = "enc:";

    public static bool IsEncrypted(string? value) => value?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    /// <summary>Throws for a value that is not encrypted, is malformed, or when the key is missing or wrong.</summary>
    public static string Decrypt(string value)
    {
        if (!IsEncrypted(value))
            throw new FormatException("Value is not encrypted.");
        var key = Environment.GetEnvironmentVariable("EVBENIA_CRYPTO_KEY")
            ?? throw new InvalidOperationException("EVBENIA_CRYPTO_KEY is not set.");
        var data = Convert.FromBase64String(value[Prefix.Length..]);
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
