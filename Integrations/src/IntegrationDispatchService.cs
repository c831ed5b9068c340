/*
 * Hands an event name and its field data to the Wolverine message bus as an IntegrationEventQueued
 * message after logging it. The actual delivery work happens in whichever handler consumes that
 * message.
 */
using Microsoft.Extensions.Logging;
using Wolverine;

namespace Integrations;

public sealed class IntegrationDispatchService : IIntegrationDispatchService
{
    private readonly IMessageBus _bus;
    private readonly ILogger<IntegrationDispatchService> _logger;

    public IntegrationDispatchService(IMessageBus bus, ILogger<IntegrationDispatchService> logger)
    {
        _bus = bus;
        _logger = logger;
    }

    public async Task DispatchEventAsync(string eventName, Dictionary<string, string> adData, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Queuing integration event '{EventName}'.", eventName);
        await _bus.PublishAsync(new IntegrationEventQueued(eventName, adData));
    }
}
