// Stand-in for the portal's SignalR hub, not the portal itself: it issues entity tokens, serves the
// hub methods the agent calls (keeping what it receives for GET /received/{kind}), and calls a
// connected agent's handler with an encrypted request, showing the reply it decrypts.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using EVBENIA.Agent.Shared.Models;
using EVBENIA.Contracts.Dtos.ErrorLogs;
using EVBENIA.Contracts.Dtos.Hub;
using EVBENIA.Contracts.Dtos.Hub.Entity;
using EVBENIA.Contracts.Dtos.Shared;
using EVBENIA.Contracts.Helpers;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
// Issued tokens are kept in the TokensFile setting, when given, so they outlive a restart.
var tokensFile = app.Configuration["TokensFile"];
if (File.Exists(tokensFile))
{
    foreach (var issued in JsonSerializer.Deserialize<Dictionary<string, EntityTokenDto>>(File.ReadAllText(tokensFile)))
    {
        Store.Tokens[issued.Key] = Store.Entities[issued.Value.EntityGUID] = issued.Value;
        Store.Masters[issued.Value.EntityGUID] = false;
    }
}
app.MapHub<EntityHub>("/hub");

// GET /token?entityName=..&entityGuid=..&mediationServer=..&isMaster=true gives a new token.
app.MapGet("/token", (HttpRequest request, string entityName, string entityGuid, string mediationServer, bool? isMaster) =>
{
    var token = new EntityTokenDto
    {
        HubURL = $"{request.Scheme}://{request.Host}/hub",
        EntityName = entityName,
        EntityGUID = entityGuid,
        MediationServerName = mediationServer,
        SenderKey = Guid.NewGuid().ToString("N"),
        ReceiverKey = Guid.NewGuid().ToString("N")
    };
    var text = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(token)));
    Store.Tokens[text] = token;
    Store.Entities[entityGuid] = token;
    Store.Masters[entityGuid] = isMaster ?? false;
    if (!string.IsNullOrEmpty(tokensFile))
    {
        File.WriteAllText(tokensFile, JsonSerializer.Serialize(Store.Tokens));
    }
    return text;
});

app.MapGet("/received/{kind}", (string kind) => Results.Json(Store.Received.GetOrAdd(kind, _ => new ConcurrentQueue<JsonElement>())));

// POST /agents/{entityGuid}/{method} with the handler's input as JSON; answers the decrypted reply.
app.MapPost("/agents/{entityGuid}/{method}", async (string entityGuid, string method, HttpRequest request, IHubContext<EntityHub> hub) =>
{
    if (!Store.Entities.TryGetValue(entityGuid, out var token) || !Store.Connections.TryGetValue(entityGuid, out var connectionId))
    {
        return Results.NotFound("The entity's agent is not connected.");
    }
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    var input = JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(body) ? "{}" : body);
    var agent = hub.Clients.Client(connectionId);
    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
    if (method == "Ping")
    {
        return Results.Json(await agent.InvokeAsync<StatusDto>(method, timeout.Token));
    }
    var model = new RequestResponseModel { EntityGUID = entityGuid, EntityName = token.EntityName }.EncryptPayload(input, token.ReceiverKey);
    if (EntityHub.HandlersWithoutReply.Contains(method))
    {
        await agent.SendAsync(method, model, timeout.Token);
        return Results.Accepted();
    }
    var reply = await agent.InvokeAsync<RequestResponseModel>(method, model, timeout.Token);
    return reply.ValidateHashedData(token.SenderKey)
        ? Results.Json(reply.DecryptPayload<JsonElement>(token.SenderKey))
        : Results.Problem("The agent's reply does not verify with the entity's key.");
});

app.Run();

public static class Store
{
    public static readonly ConcurrentDictionary<string, EntityTokenDto> Tokens = new();
    public static readonly ConcurrentDictionary<string, EntityTokenDto> Entities = new();
    public static readonly ConcurrentDictionary<string, bool> Masters = new();
    public static readonly ConcurrentDictionary<string, string> Connections = new();
    public static readonly ConcurrentDictionary<string, ConcurrentQueue<JsonElement>> Received = new();

    public static void Keep(string kind, object item)
    {
        Received.GetOrAdd(kind, _ => new ConcurrentQueue<JsonElement>()).Enqueue(JsonSerializer.SerializeToElement(item));
    }
}

public class EntityHub : Hub
{
    public static readonly string[] HandlersWithoutReply = { "DisconnectMediator", "DisconnectAndRevokeMediator", "RestartAgentService", "SetEntityIsMaster" };

    public override Task OnConnectedAsync()
    {
        if (Store.Tokens.TryGetValue(Context.GetHttpContext().Request.Query["ACCESS_TOKEN"].ToString(), out var token))
        {
            Store.Connections[token.EntityGUID] = Context.ConnectionId;
        }
        return base.OnConnectedAsync();
    }

    public EntityHubDto AuthenticateToken(AuthenticationDto authDto)
    {
        Store.Keep("auth", authDto);
        var issued = authDto.AuthToken != null && Store.Tokens.TryGetValue(authDto.AuthToken, out var token) && token.EntityGUID == authDto.EntityGUID;
        return new EntityHubDto
        {
            IsSuccess = issued,
            EntityGUID = authDto.EntityGUID,
            IsMaster = issued && Store.Masters[authDto.EntityGUID],
            ErrorDetails = issued ? null : "The token was not issued by this hub."
        };
    }

    public StatusDto UpdateAuthSuffixes(RequestResponseModel model)
    {
        if (model.EntityGUID == null || !Store.Entities.TryGetValue(model.EntityGUID, out var token) || !model.ValidateHashedData(token.SenderKey))
        {
            return new StatusDto { ErrorDetails = "The request does not verify with an issued entity's key." };
        }
        Store.Keep("suffixes", model.DecryptPayload<JsonElement>(token.SenderKey));
        return new StatusDto { IsSuccess = true };
    }

    public void LogEntityException(ExceptionLogDto exceptionLog) => Store.Keep("exceptions", exceptionLog);

    public void AddEntityAuditLog(EntityAuditLogDto auditLog) => Store.Keep("audit", auditLog);
}
