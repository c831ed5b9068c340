using System.Security.Cryptography;
using System.Text;
using EVBENIA.Contracts.Legacy.Helpers;

namespace Integrations;

/// <summary>
/// Outbound webhook request signing.
/// </summary>
/// <remarks>
/// Every mechanism produces the same lowercase hex HMAC-SHA256 over the exact JSON body sent.
/// A blank secret means no signature.
/// </remarks>
public static class PayloadSignature
{
    /// <summary>
    /// Compute the webhook signature over the exact serialized JSON body.
    /// </summary>
    public static string Compute(string? mechanism, string payloadUtf8, string? secret)
        => HmacSha256Hex(payloadUtf8, secret);

    /// <summary>
    /// Lowercase hex HMAC-SHA256 over <paramref name="payloadUtf8"/> keyed by <paramref name="secret"/>.
    /// Returns <see cref="string.Empty"/> when <paramref name="secret"/> is blank (no signing).
    /// </summary>
    public static string HmacSha256Hex(string? payloadUtf8, string? secret)
    {
        // A stored secret is decrypted if possible, otherwise used literally, so both encrypted
        // and plain secrets sign.
        secret = ResolveSecret(secret);

        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        var keyBytes = Encoding.UTF8.GetBytes(secret);
        // Callers must pass a non-null payload whenever the secret is non-blank.
        var dataBytes = Encoding.UTF8.GetBytes(payloadUtf8!);
        using var hmac = new HMACSHA256(keyBytes);
        var hash = hmac.ComputeHash(dataBytes);
        // Lowercase hex gives 64 characters for the 32-byte hash, e.g. byte 0x0A becomes "0a".
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Resolve the effective signing secret: decrypt when possible, otherwise treat the value as a literal secret.
    /// </summary>
    private static string? ResolveSecret(string? secret)
    {
        if (string.IsNullOrEmpty(secret))
            return secret;

        try
        {
            // Any decrypt failure, including a malformed value, falls back to the raw string.
            return CryptoHelper.Decrypt(secret);
        }
        catch
        {
            return secret;
        }
    }
}
