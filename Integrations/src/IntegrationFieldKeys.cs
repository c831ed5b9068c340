namespace Integrations;

/// <summary>Canonical keys for AD fields used in integrations payloads and field mappings.</summary>
public static class IntegrationFieldKeys
{
    /// <summary>
    /// Keys are lowercase, so lookups and mappings must use these exact strings.
    /// </summary>
    public const string UserUPN = "userupn";
    public const string UserDn = "userdn";
    public const string ObjectCn = "objectcn";
    public const string EntityName = "entityname";
    public const string OuName = "ouname";
    public const string ObjectType = "objecttype";
    public const string Action = "action";
}
