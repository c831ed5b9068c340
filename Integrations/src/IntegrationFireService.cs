/*
 * Static entry points turn a helpdesk or self-service action into a string dictionary of event
 * fields and queue it as a named integration event, without making the caller wait. Each public
 * method builds the shared base fields, and object events also add the object name and type. The
 * private Fire then opens a scope on a background task, resolves IIntegrationDispatchService and
 * passes it the event name and fields.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Integrations;

/// <summary>
/// Direct static entry point used by the Helpdesk and User Self-Service layers (which are not DI-injected).
/// Fires are queued onto the Wolverine bus via <see cref="IIntegrationDispatchService"/> — async and non-blocking.
/// </summary>
public static class IntegrationFireService
{
    /// <summary>
    /// Keys are lower-case and null properties become empty strings. The action key repeats the
    /// event name, which IntegrationPayloadBuilder's fallback path emits as the payload action.
    /// </summary>
    private static Dictionary<string, string> BuildBasePayload(string eventName, BaseEventData data)
    {
        return new Dictionary<string, string>
        {
            ["action"] = eventName,
            ["userupn"] = data.UserUPN ?? "",
            ["userdn"] = data.UserDn ?? "",
            ["entityname"] = data.EntityName ?? "",
            ["ouname"] = data.OuName ?? ""
        };
    }

    /// <summary>
    /// Task.Run moves scope creation and dispatch off the caller's thread and the task is
    /// discarded, so this returns before the event is queued. The scope stays open until
    /// DispatchEventAsync completes because the await sits inside it.
    /// </summary>
    private static void Fire(IServiceProvider services, string eventName, Dictionary<string, string> adData)
    {
        _ = Task.Run(async () =>
        {
            using var scope = services.CreateScope();
            var dispatch = scope.ServiceProvider.GetRequiredService<IIntegrationDispatchService>();
            await dispatch.DispatchEventAsync(eventName, adData);
        });
    }

    /// <summary>
    /// The event name is passed twice, and both copies must match so that the action field equals
    /// the dispatched event name.
    /// </summary>
    public static void FireUserChangePassword(IServiceProvider services, UserChangePasswordEventData data)
        => Fire(services, "ADSSP.USER.PASSWORD.UPDATE", BuildBasePayload("ADSSP.USER.PASSWORD.UPDATE", data));

    public static void FireUserUpdateProfile(IServiceProvider services, UserUpdateProfileEventData data)
        => Fire(services, "ADSSP.USER.PROFILE.UPDATE", BuildBasePayload("ADSSP.USER.PROFILE.UPDATE", data));

    public static void FireUserAccountUnlock(IServiceProvider services, UserAccountUnlockEventData data)
        => Fire(services, "ADSSP.USER.ACCOUNT.UNLOCK", BuildBasePayload("ADSSP.USER.ACCOUNT.UNLOCK", data));

    public static void FireUserResetPassword(IServiceProvider services, UserResetPasswordEventData data)
        => Fire(services, "ADSSP.USER.PASSWORD.RESET", BuildBasePayload("ADSSP.USER.PASSWORD.RESET", data));

    public static void FireNewEnrollment(IServiceProvider services, UserNewEnrollmentEventData data)
        => Fire(services, "ADSSP.USER.ENROLLMENT.NEW", BuildBasePayload("ADSSP.USER.ENROLLMENT.NEW", data));

    public static void FireUpdateEnrollment(IServiceProvider services, UserUpdateEnrollmentEventData data)
        => Fire(services, "ADSSP.USER.ENROLLMENT.UPDATE", BuildBasePayload("ADSSP.USER.ENROLLMENT.UPDATE", data));

    /// <summary>
    /// Object events add objectcn and objecttype to the base fields, again reading null as empty.
    /// </summary>
    public static void FireCreateObject(IServiceProvider services, CreateObjectEventData data)
    {
        var d = BuildBasePayload("ADSSP.OBJECT.CREATE", data);
        d["objectcn"] = data.ObjectCn ?? "";
        d["objecttype"] = data.ObjectType ?? "";
        Fire(services, "ADSSP.OBJECT.CREATE", d);
    }

    public static void FireUpdateObject(IServiceProvider services, UpdateObjectEventData data)
    {
        var d = BuildBasePayload("ADSSP.OBJECT.UPDATE", data);
        d["objectcn"] = data.ObjectCn ?? "";
        d["objecttype"] = data.ObjectType ?? "";
        Fire(services, "ADSSP.OBJECT.UPDATE", d);
    }

    public static void FireDeleteObject(IServiceProvider services, DeleteObjectEventData data)
    {
        var d = BuildBasePayload("ADSSP.OBJECT.DELETE", data);
        d["objectcn"] = data.ObjectCn ?? "";
        d["objecttype"] = data.ObjectType ?? "";
        Fire(services, "ADSSP.OBJECT.DELETE", d);
    }
}
