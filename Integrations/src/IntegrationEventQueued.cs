using System.Collections.Generic;

namespace Integrations;

/// <summary>
/// Local bus message published by the webhook dispatch service when a portal event is raised.
/// </summary>
public sealed record IntegrationEventQueued(string EventName, Dictionary<string, string> AdData);
