/*
 * Fans one queued portal event out into one PortalDispatch message per webhook subscribed to it.
 * Handle opens its own service scope to resolve the repository and the bus, and looks up the event
 * by name. It then publishes a dispatch per subscribed webhook, carrying the event name, webhook
 * Id, event Id, the shared field dictionary and the user name.
 */
using EVBENIA.Data.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Wolverine;

namespace Integrations;

public sealed class IntegrationEventQueuedHandler
{
    private readonly ILogger<IntegrationEventQueuedHandler> _logger;

    public IntegrationEventQueuedHandler(ILogger<IntegrationEventQueuedHandler> logger)
    {
        _logger = logger;
    }

    public async Task Handle(
        IntegrationEventQueued message,
        IServiceScopeFactory scopeFactory,
        CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IIntegrationsRepository>();
        var bus = scope.ServiceProvider.GetRequiredService<IMessageBus>();

        var eventName = message.EventName;

        // An unknown event or an event with no subscribers ends handling with a warning, and
        // nothing is published.
        var ev = await repo.GetEventByNameAsync(eventName);
        if (ev is null)
        {
            _logger.LogWarning("Event '{EventName}' not found in DB.", eventName);
            return;
        }

        var subscribedWebhooks = await repo.GetWebhooksByEventNameAsync(eventName);
        if (!subscribedWebhooks.Any())
        {
            _logger.LogWarning("No webhooks subscribed to event '{EventName}'.", eventName);
            return;
        }

        // Reads the userupn key that IntegrationFireService sets; a missing key gives an empty
        // name.
        var username = message.AdData.GetValueOrDefault("userupn", "");

        foreach (var webhook in subscribedWebhooks)
        {
            _logger.LogInformation(
                "Queuing delivery for event '{EventName}' WebhookId={WebhookId}",
                eventName, webhook.WebhookId);

            await bus.PublishAsync(new PortalDispatch(
                eventName, webhook.WebhookId, ev.Id, message.AdData, username));
        }
    }
}
