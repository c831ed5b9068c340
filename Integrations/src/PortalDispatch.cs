/*
 * Message for one webhook delivery; TaskCanceledException failures are retried after 60000 ms,
 * then 180000 ms.
 */
using Wolverine.Attributes;

namespace Integrations;

[RetryNow(typeof(TaskCanceledException), 60000, 180000)]
public sealed record PortalDispatch(
    string ActionType,
    int WebhookId,
    int EventId,
    Dictionary<string, string> AdData,
    string? Username);
