using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVBENIA.Agent.Shared.Models;

/// <summary>
/// What travels between the hub and the agent: a payload encrypted with AES under a key from the
/// entity token, and an HMAC-SHA256 of the encrypted text under the same key.
/// </summary>
public class RequestResponseModel
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public string EntityGUID { get; set; }
    public string EntityName { get; set; }
    public string EncryptedData { get; set; }
    public string HashedData { get; set; }

    public RequestResponseModel EncryptPayload(object payload, string key)
    {
        using var aes = Aes.Create();
        aes.Key = DeriveKey(key);
        using var encryptor = aes.CreateEncryptor();
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, payload?.GetType() ?? typeof(object)));
        var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        EncryptedData = Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        HashedData = Hash(EncryptedData, key);
        return this;
    }

    public bool ValidateHashedData(string key)
    {
        return !string.IsNullOrEmpty(EncryptedData) && Hash(EncryptedData, key) == HashedData;
    }

    /// <summary>
    /// Returns default when the key does not fit or the payload is not a T.
    /// </summary>
    public T DecryptPayload<T>(string key)
    {
        try
        {
            var data = Convert.FromBase64String(EncryptedData);
            using var aes = Aes.Create();
            aes.Key = DeriveKey(key);
            aes.IV = data.Take(16).ToArray();
            using var decryptor = aes.CreateDecryptor();
            var plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(plain), JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    private static byte[] DeriveKey(string key)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
    }

    private static string Hash(string data, string key)
    {
        using var hmac = new HMACSHA256(DeriveKey(key));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }
}
