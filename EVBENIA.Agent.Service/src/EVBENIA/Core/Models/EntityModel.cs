namespace EVBENIA.Core.Models;

/// <summary>
/// Names an entity the portal knows.
/// </summary>
public class EntityModel
{
    public string EntityGUID { get; set; }
    public string EntityName { get; set; }
}
