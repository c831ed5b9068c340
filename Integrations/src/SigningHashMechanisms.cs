namespace Integrations;

/// <summary>Supported hash mechanisms for integration payload signing.</summary>
public static class SigningHashMechanisms
{
    /// <summary>
    /// Stored in the integration's hash mechanism; HMAC is used when none is set.
    /// </summary>
    public const string Hmac = "HMAC";
    public const string Sha256 = "SHA256";
    public const string DefaultHeaderName = "X-Hash-Header";
}
