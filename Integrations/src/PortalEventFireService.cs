namespace Integrations;

/// <summary>
/// Common AD-context fields populated from the current principal at each call site.
/// </summary>
public class BaseEventData
{
    public string UserUPN { get; set; } = "";
    public string UserDn { get; set; } = "";
    /// <summary>
    /// Every field defaults to empty, so unset values reach the payload as "" rather than null.
    /// </summary>
    public string EntityName { get; set; } = ""; // UID or CN of the account being acted on
    public string OuName { get; set; } = "";
}

// ---- User self-service events ----

public class UserChangePasswordEventData : BaseEventData { }
/// <summary>
/// These types add no fields; the type alone picks which Fire method and event name are used.
/// </summary>
public class UserUpdateProfileEventData : BaseEventData { }
public class UserAccountUnlockEventData : BaseEventData { }
public class UserResetPasswordEventData : BaseEventData { }
public class UserNewEnrollmentEventData : BaseEventData { }
public class UserUpdateEnrollmentEventData : BaseEventData { }

// ---- Object management events (Helpdesk) ----

public class CreateObjectEventData : BaseEventData
{
    /// <summary>New object CN.</summary>
    public string ObjectCn { get; set; } = "";

    /// <summary>ADSSP object type key (e.g. user, group, contact, computer).</summary>
    public string ObjectType { get; set; } = "";
}

/// <summary>
/// ObjectCn and ObjectType are emitted as the "objectcn" and "objecttype" payload keys.
/// </summary>
public class UpdateObjectEventData : BaseEventData
{
    public string ObjectCn { get; set; } = "";
    public string ObjectType { get; set; } = "";
}

public class DeleteObjectEventData : BaseEventData
{
    public string ObjectCn { get; set; } = "";
    public string ObjectType { get; set; } = "";
}
