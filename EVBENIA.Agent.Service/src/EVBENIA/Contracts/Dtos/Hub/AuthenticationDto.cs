/*
 * Plain data carriers: AuthenticationDto adds an entity's identity, mediator, auth token, utility
 * and disabled flags, and its build and machine details to StatusDto's outcome fields, and
 * EncryptionCacheDto holds a key pair as text.
 */
using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.Hub;

public class AuthenticationDto : StatusDto
{
    public string EntityName { get; set; }
    public string EntityGUID { get; set; }
    public string MediatorName { get; set; }
    public string AuthToken { get; set; }
    public bool IsUtility { get; set; }
    public bool IsDisabled { get; set; }
    public string BuildNo { get; set; }
    public string ReleaseDate { get; set; }
    public string AgentMachine { get; set; }
}

public class EncryptionCacheDto
{
    public string PrivateKey { get; set; }
    public string PublicKey { get; set; }
}
