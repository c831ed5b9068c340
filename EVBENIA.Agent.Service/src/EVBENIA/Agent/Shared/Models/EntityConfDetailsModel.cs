namespace EVBENIA.Agent.Shared.Models;

/// <summary>
/// One entity as the agent's local store holds it: its token and its domain controller settings.
/// </summary>
public class EntityConfDetailsModel
{
    public bool IsSuccess { get; set; }
    public string EntityName { get; set; }
    public string EntityGUID { get; set; }
    public string MediationServerName { get; set; }
    public string AuthToken { get; set; }
    public bool IsMaster { get; set; }
    public DCConfigurationModel DCConfiguration { get; set; } = new();
}

public class DCConfigurationModel
{
    /// <summary>
    /// Comma-separated domain controller names.
    /// </summary>
    public string DomainControllers { get; set; }
    public List<string> DomainControllersList => (DomainControllers ?? "").Split(',').Select(dc => dc.Trim()).Where(dc => dc.Length > 0).ToList();
    public string Admin { get; set; }
    public string Password { get; set; }
    public string RootOU { get; set; }
    public string SecurityType { get; set; }
    public string UniversalSecurityGroup { get; set; }
}
