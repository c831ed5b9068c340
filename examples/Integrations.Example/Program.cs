// The portal's part: hosts Wolverine with the library's handlers and fires one event.
// Usage: dotnet run -- --event ADSSP.USER.PASSWORD.UPDATE --userupn alice@corp.example [--userdn ..]
//        [--entityname ..] [--ouname ..] [--objectcn ..] [--objecttype ..]; Ctrl+C stops it.
// Settings (appsettings.json or environment): ConnectionStrings:Integrations, HttpTimeoutSeconds;
// EVBENIA_CRYPTO_KEY (environment) is CryptoHelper's key for "enc:" tokens and secrets.
using EVBENIA.Data;
using EVBENIA.Data.Interfaces;
using Integrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Wolverine;

// The content root is the build output folder, so appsettings.json is found from any working
// directory. Args become configuration keys, so --event is read below as cfg["event"].
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
var cfg = builder.Configuration;
// Adds the library's assembly, found through PortalDispatchHandler, to Wolverine's handler
// discovery.
builder.UseWolverine(opts => opts.Discovery.IncludeAssembly(typeof(PortalDispatchHandler).Assembly));
builder.Services.AddDbContext<IntegrationsDbContext>(o => o.UseNpgsql(cfg.GetConnectionString("Integrations")));
builder.Services.AddScoped<IIntegrationsRepository, IntegrationsRepository>();
builder.Services.AddScoped<IIntegrationDispatchService, IntegrationDispatchService>();
// A singleton, so every resolve gets this one client. Its timeout comes from HttpTimeoutSeconds
// and is 30 seconds when the setting is absent.
builder.Services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromSeconds(cfg.GetValue("HttpTimeoutSeconds", 30)) });

using var host = builder.Build();
// Started rather than run, so the code below can fire an event while the host handles messages in
// the background.
await host.StartAsync();

var sp = host.Services;
// A missing --event throws here, after the host has already started.
var name = cfg["event"] ?? throw new ArgumentException("--event NAME is required");
// Fills the four common fields of any event data type; a missing option becomes an empty string,
// not null.
T Data<T>() where T : BaseEventData, new() => new()
{
    UserUPN = cfg["userupn"] ?? "", UserDn = cfg["userdn"] ?? "", EntityName = cfg["entityname"] ?? "", OuName = cfg["ouname"] ?? ""
};
// Only the three object events use these two options.
string cn = cfg["objectcn"] ?? "", type = cfg["objecttype"] ?? "";
// Each known name goes to its Fire* method with the matching data class. For example,
// IntegrationEvents.CreateObject builds CreateObjectEventData and then sets ObjectCn and
// ObjectType.
switch (name)
{
    case IntegrationEvents.UserChangePassword: IntegrationFireService.FireUserChangePassword(sp, Data<UserChangePasswordEventData>()); break;
    case IntegrationEvents.UserResetPassword: IntegrationFireService.FireUserResetPassword(sp, Data<UserResetPasswordEventData>()); break;
    case IntegrationEvents.UserUpdateProfile: IntegrationFireService.FireUserUpdateProfile(sp, Data<UserUpdateProfileEventData>()); break;
    case IntegrationEvents.UserAccountUnlock: IntegrationFireService.FireUserAccountUnlock(sp, Data<UserAccountUnlockEventData>()); break;
    case IntegrationEvents.UserNewEnrollment: IntegrationFireService.FireNewEnrollment(sp, Data<UserNewEnrollmentEventData>()); break;
    case IntegrationEvents.UserUpdateEnrollment: IntegrationFireService.FireUpdateEnrollment(sp, Data<UserUpdateEnrollmentEventData>()); break;
    case IntegrationEvents.CreateObject:
        var c = Data<CreateObjectEventData>(); c.ObjectCn = cn; c.ObjectType = type;
        IntegrationFireService.FireCreateObject(sp, c); break;
    case IntegrationEvents.UpdateObject:
        var u = Data<UpdateObjectEventData>(); u.ObjectCn = cn; u.ObjectType = type;
        IntegrationFireService.FireUpdateObject(sp, u); break;
    case IntegrationEvents.DeleteObject:
        var d = Data<DeleteObjectEventData>(); d.ObjectCn = cn; d.ObjectType = type;
        IntegrationFireService.FireDeleteObject(sp, d); break;
    default: // not one of the Fire* events: queued as is, e.g. to see the "not found" warning
        // The payload holds only the keys action and userupn.
        await sp.GetRequiredService<IIntegrationDispatchService>().DispatchEventAsync(name, new() { ["action"] = name, ["userupn"] = cfg["userupn"] ?? "" });
        break;
}

Console.WriteLine($"Fired {name}; deliveries are logged here and in tblintegrationsdeliverylog. Ctrl+C stops.");
// Keeps the process alive until Ctrl+C, so the background handlers can finish and log deliveries.
await host.WaitForShutdownAsync();
