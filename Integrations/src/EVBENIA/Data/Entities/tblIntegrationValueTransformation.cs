/*
 * Entity for tblintegrationsvaluetransformation: for one webhook, event and field, pairs a
 * SourceValue with a TargetValue.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace EVBENIA.Data.Entities;

[Table("tblintegrationsvaluetransformation")]
public class tblIntegrationValueTransformation
{
    public int Id { get; set; }
    public int WebhookId { get; set; }
    public int EventId { get; set; }
    public int FieldId { get; set; }
    /// <summary>
    /// Filled by Include in GetValueTransformationsByWebhookAndEventAsync.
    /// </summary>
    public tblIntegrationEventField Field { get; set; } = null!;
    public string SourceValue { get; set; } = "";
    public string TargetValue { get; set; } = "";
}
