/*
 * Maps rows of the tblintegrationswebhookevents table, each pairing one WebhookId with one
 * EventId.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace EVBENIA.Data.Entities;

/// <summary>Subscribes a webhook to an event.</summary>
[Table("tblintegrationswebhookevents")]
public class tblIntegrationWebhookEvent
{
    public int Id { get; set; }
    public int WebhookId { get; set; }
    public int EventId { get; set; }
}
