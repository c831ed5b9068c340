using System.Text;
using System.Text.Json;

namespace EVBENIA.Contracts.Helpers;

/// <summary>
/// What an entity token carries: the hub to connect to, the entity and its mediation server, and
/// the two keys (SenderKey encrypts what the agent sends, ReceiverKey what it receives).
/// </summary>
public class EntityTokenDto
{
    public bool IsSuccess { get; set; }
    public string ErrorDetails { get; set; }
    public string EntityErrorMessage { get; set; }
    public string HubURL { get; set; }
    public string EntityName { get; set; }
    public string EntityGUID { get; set; }
    public string MediationServerName { get; set; }
    public string SenderKey { get; set; }
    public string ReceiverKey { get; set; }
}

public static class TokenHelper
{
    /// <summary>
    /// A token is the base64 text of the JSON of an EntityTokenDto; it decodes only when it names
    /// a hub, an entity GUID and both keys.
    /// </summary>
    public static EntityTokenDto DecodeEntityToken(string token)
    {
        try
        {
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(token.Trim()));
            var decoded = JsonSerializer.Deserialize<EntityTokenDto>(json);
            decoded.IsSuccess = !string.IsNullOrEmpty(decoded.HubURL) && !string.IsNullOrEmpty(decoded.EntityGUID)
                && !string.IsNullOrEmpty(decoded.SenderKey) && !string.IsNullOrEmpty(decoded.ReceiverKey);
            decoded.ErrorDetails = decoded.IsSuccess ? null : "The token lacks its hub, entity or keys.";
            return decoded;
        }
        catch (Exception ex)
        {
            return new EntityTokenDto { ErrorDetails = "Invalid token. " + ex.Message };
        }
    }
}
