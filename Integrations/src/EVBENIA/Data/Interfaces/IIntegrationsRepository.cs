/*
 * Data access used for webhook dispatch, registered as scoped with IntegrationsRepository in the
 * example host. The lookups are asynchronous, and AddDeliveryLog is synchronous.
 */
using EVBENIA.Data.Entities;

namespace EVBENIA.Data.Interfaces;

public interface IIntegrationsRepository
{
    Task<tblIntegrationEvent?> GetEventByNameAsync(string eventName);
    Task<List<tblIntegrationWebhookEvent>> GetWebhooksByEventNameAsync(string eventName);
    Task<List<tblIntegrationSourceTargetMapping>> GetMappingsByWebhookAndEventAsync(int webhookId, int eventId);
    Task<List<tblIntegrationValueTransformation>> GetValueTransformationsByWebhookAndEventAsync(int webhookId, int eventId);
    Task<tblIntegration?> GetIntegrationByIdAsync(int webhookId);
    void AddDeliveryLog(tblIntegrationDeliveryLog log);
}
