/*
 * Entity for rows of tblintegrationsdeliverylog, added through
 * IntegrationsRepository.AddDeliveryLog.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EVBENIA.Data.Entities;

[Table("tblintegrationsdeliverylog")]
public class tblIntegrationDeliveryLog
{
    /// <summary>
    /// Required because EF's key convention only picks Id or tblIntegrationDeliveryLogId.
    /// </summary>
    [Key]
    public int LogId { get; set; }
    public int WebhookId { get; set; }
    public string EventName { get; set; } = "";
    public string Status { get; set; } = "";
    public int AttemptCount { get; set; }
    public int? Latency { get; set; }
    public DateTime TimeStamp { get; set; }
    public string PayLoad { get; set; } = "";
    public string? Username { get; set; }
}
