/*
 * Entity for one row of tblintegrations, read by IntegrationsRepository.GetIntegrationByIdAsync;
 * IntegrationsDbContext turns each property name into its lower-case column name.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace EVBENIA.Data.Entities;

/// <summary>A webhook: where and how an event is delivered.</summary>
[Table("tblintegrations")]
public class tblIntegration
{
    /// <summary>
    /// Key found by EF convention; other tables refer to it as WebhookId.
    /// </summary>
    public int Id { get; set; }
    public string TargetUrl { get; set; } = "";
    public string? HttpMethod { get; set; }
    public string SendAs { get; set; } = "";
    public string Token { get; set; } = "";
    public string? CustomHeaders { get; set; }
    public bool IsSigningEnabled { get; set; }
    public string? SigningSecret { get; set; }
    public string? SigningHeaderName { get; set; }
    public string? SigningHashMechanism { get; set; }
}
