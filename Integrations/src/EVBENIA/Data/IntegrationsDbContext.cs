/*
 * EF Core context over the integration tables, registered with Npgsql in the example host. Each
 * DbSet property returns Set<T>(). Table names come from each entity's [Table] attribute.
 * OnModelCreating lower-cases the column names.
 */
using EVBENIA.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace EVBENIA.Data;

/// <summary>Maps the tables of schema.sql; table and column names are lower case.</summary>
public class IntegrationsDbContext(DbContextOptions<IntegrationsDbContext> options) : DbContext(options)
{
    public DbSet<tblIntegration> Integrations => Set<tblIntegration>();
    public DbSet<tblIntegrationEvent> Events => Set<tblIntegrationEvent>();
    public DbSet<tblIntegrationWebhookEvent> WebhookEvents => Set<tblIntegrationWebhookEvent>();
    public DbSet<tblIntegrationEventField> Fields => Set<tblIntegrationEventField>();
    public DbSet<tblIntegrationSourceTargetMapping> Mappings => Set<tblIntegrationSourceTargetMapping>();
    public DbSet<tblIntegrationValueTransformation> ValueTransformations => Set<tblIntegrationValueTransformation>();
    public DbSet<tblIntegrationDeliveryLog> DeliveryLogs => Set<tblIntegrationDeliveryLog>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Covers every property of every entity, keys and foreign keys included. For example,
        // WebhookId maps to webhookid and FieldId maps to fieldid, so the properties keep their C#
        // casing.
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()))
            property.SetColumnName(property.Name.ToLowerInvariant());
    }
}
