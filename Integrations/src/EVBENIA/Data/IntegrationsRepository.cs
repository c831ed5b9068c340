/*
 * EF Core implementation of IIntegrationsRepository over one scoped IntegrationsDbContext. It
 * looks up events and webhook links by event name, and it loads the mappings and value
 * transformations of one webhook and event with their Field. It reads a webhook's settings without
 * tracking and saves delivery logs synchronously. Every list comes back sorted by ascending Id.
 */
using EVBENIA.Data.Entities;
using EVBENIA.Data.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace EVBENIA.Data;

public class IntegrationsRepository(IntegrationsDbContext db) : IIntegrationsRepository
{
    public Task<tblIntegrationEvent?> GetEventByNameAsync(string eventName)
        => db.Events.FirstOrDefaultAsync(e => e.EventName == eventName);

    /// <summary>
    /// The Any subquery keeps only links whose event has exactly this name; an unknown name gives
    /// an empty list.
    /// </summary>
    public Task<List<tblIntegrationWebhookEvent>> GetWebhooksByEventNameAsync(string eventName)
        => db.WebhookEvents.Where(w => db.Events.Any(e => e.Id == w.EventId && e.EventName == eventName))
            .OrderBy(w => w.Id).ToListAsync();

    public Task<List<tblIntegrationSourceTargetMapping>> GetMappingsByWebhookAndEventAsync(int webhookId, int eventId)
        => db.Mappings.Include(m => m.Field).Where(m => m.WebhookId == webhookId && m.EventId == eventId)
            .OrderBy(m => m.Id).ToListAsync();

    public Task<List<tblIntegrationValueTransformation>> GetValueTransformationsByWebhookAndEventAsync(int webhookId, int eventId)
        => db.ValueTransformations.Include(t => t.Field).Where(t => t.WebhookId == webhookId && t.EventId == eventId)
            .OrderBy(t => t.Id).ToListAsync();

    public Task<tblIntegration?> GetIntegrationByIdAsync(int webhookId)
        => db.Integrations.AsNoTracking().FirstOrDefaultAsync(i => i.Id == webhookId);

    public void AddDeliveryLog(tblIntegrationDeliveryLog log)
    {
        db.DeliveryLogs.Add(log);
        // Saves at once, which also commits any other change tracked on this scoped context.
        db.SaveChanges();
    }
}
