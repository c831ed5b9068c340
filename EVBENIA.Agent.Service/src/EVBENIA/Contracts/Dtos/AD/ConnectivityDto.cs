/*
 * Settings for reaching the domain controllers; the configuration form fills it from its fields
 * and sets IsSSL when the security type is LDAPS.
 */
namespace EVBENIA.Contracts.Dtos.AD;

public class ConnectivityDto
{
    /// <summary>
    /// Comma-separated domain controller names.
    /// </summary>
    public string DomainControllers { get; set; }
    public string Admin { get; set; }
    public string Password { get; set; }
    public string RootOU { get; set; }
    public bool IsSSL { get; set; }
    public string Username { get; set; }
}
