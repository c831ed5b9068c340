/*
 * Plain data carriers with no logic, covering webhook settings, delivery log rows, events and
 * event fields, plus the per-webhook mapping and transformation rows that link them by integer
 * Ids.
 */
namespace Integrations;

public class IntegrationDto
{
    public int WebhookId { get; set; }
    public string TargetUrl { get; set; } = "";
    public string SendAs { get; set; } = "";
    public string SigningSecret { get; set; } = "";
    public string CustomHeaders { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>
    /// Timeout and Retries are held as text, so callers must parse them before use.
    /// </summary>
    public string Timeout { get; set; } = "";
    public string Retries { get; set; } = "";
    /// <summary>
    /// HttpMethod is POST unless a value is assigned.
    /// </summary>
    public string HttpMethod { get; set; } = "POST";
}

public class DeliveryLogDto
{
    public int LogId { get; set; }
    public int WebhookId { get; set; }
    public string EventName { get; set; } = "";
    public string Username { get; set; } = "";
    public string Status { get; set; } = "";
    public int AttemptCount { get; set; }
    /// <summary>
    /// Latency is nullable, so a log row can exist without a measured time.
    /// </summary>
    public int? Latency { get; set; }
    public DateTime TimeStamp { get; set; }
    public string PayLoad { get; set; } = "";
}

public class IntegrationEventDto
{
    public int Id { get; set; }
    public string EventName { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public class IntegrationEventFieldDto
{
    public int Id { get; set; }
    public string FieldName { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

/// <summary>
/// Links an event to one of its fields by their row Ids.
/// </summary>
public class EventFieldMappingDto
{
    public int Id { get; set; }
    public int EventId { get; set; }
    public int FieldId { get; set; }
}

/// <summary>
/// Each row pairs a SourceValue with the TargetValue that replaces it, scoped to one webhook, event
/// and field.
/// </summary>
public class IntegrationValueTransformationDto
{
    public int Id { get; set; }
    public int WebhookId { get; set; }
    public int EventId { get; set; }
    public int FieldId { get; set; }
    public string SourceValue { get; set; } = "";
    public string TargetValue { get; set; } = "";
}

/// <summary>
/// TargetFieldName is the name that a field carries in one webhook's outbound payload for one
/// event.
/// </summary>
public class SourceTargetMappingDto
{
    public int Id { get; set; }
    public int WebhookId { get; set; }
    public int EventId { get; set; }
    public int FieldId { get; set; }
    public string TargetFieldName { get; set; } = "";
}

public class WebhookEventDto
{
    public int Id { get; set; }
    public int WebhookId { get; set; }
    public int EventId { get; set; }
}

public class CustomRequestHeadersDto
{
    public string HeaderName { get; set; } = "";
    public string Value { get; set; } = "";
}
