/*
 * Entity for tblintegrationsevents, looked up by its EventName.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace EVBENIA.Data.Entities;

[Table("tblintegrationsevents")]
public class tblIntegrationEvent
{
    public int Id { get; set; }
    public string EventName { get; set; } = "";
}
