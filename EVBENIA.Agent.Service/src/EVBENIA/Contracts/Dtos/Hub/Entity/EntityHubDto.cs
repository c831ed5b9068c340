/*
 * EntityHubDto adds an entity GUID and a master flag to StatusDto's outcome fields.
 * EntityAuditLogDto records one action: the session, address and user behind it, when it happened,
 * the entity and mediator it concerned, and its response and data.
 */
using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.Hub.Entity;

public class EntityHubDto : StatusDto
{
    public string EntityGUID { get; set; }
    public bool IsMaster { get; set; }
}

public class EntityAuditLogDto
{
    public string SessionId { get; set; }
    public string IPAddress { get; set; }
    public string Username { get; set; }
    public string ActionName { get; set; }
    public DateTime Timestamp { get; set; }
    public string EntityName { get; set; }
    public string EntityGUID { get; set; }
    public string Mediator { get; set; }
    public string Response { get; set; }
    public object Data { get; set; }
}
