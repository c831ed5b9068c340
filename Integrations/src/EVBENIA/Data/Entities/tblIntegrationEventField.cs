using System.ComponentModel.DataAnnotations.Schema;

namespace EVBENIA.Data.Entities;

/// <summary>A payload field; FieldName is one of the lower-case IntegrationFieldKeys.</summary>
[Table("tblintegrationsfields")]
public class tblIntegrationEventField
{
    public int Id { get; set; }
    public string FieldName { get; set; } = "";
}
