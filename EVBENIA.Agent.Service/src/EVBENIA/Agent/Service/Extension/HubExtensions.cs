using EVBENIA.Agent.Service.Helpers;
using EVBENIA.Agent.Service.HubClients;
using EVBENIA.Agent.Shared.Models;
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Contracts.Helpers;
using Microsoft.AspNetCore.SignalR.Client;

namespace EVBENIA.Agent.Service.Extension;

public static class HubExtensions
{
    /// <summary>
    /// Invokes a hub method with the DTO, or with the DTO encrypted for the stored entity when
    /// encrypt is set.
    /// </summary>
    public static Task<T> InvokeCoreEx<T>(this HubConnection connection, string methodName, object dto, bool encrypt, CancellationToken cancellationToken)
    {
        return connection.InvokeCoreAsync<T>(methodName, new[] { encrypt ? Encrypt(dto) : dto }, cancellationToken);
    }

    public static Task SendEx(this HubConnection connection, string methodName, object dto, bool encrypt, CancellationToken cancellationToken)
    {
        return connection.SendCoreAsync(methodName, new[] { encrypt ? Encrypt(dto) : dto }, cancellationToken);
    }

    /// <summary>
    /// A handler's result, encrypted with the entity's private key for the hub.
    /// </summary>
    public static RequestResponseModel ReturnResponse(this object result, string entityGUID)
    {
        return new RequestResponseModel { EntityGUID = entityGUID, EntityName = HubClient.EntityName }
            .EncryptPayload(result, ClientEncryptionHelper.GetEntityPrivateKey(entityGUID));
    }

    /// <summary>
    /// A new T with the values of the source's properties of the same name and type.
    /// </summary>
    public static T Map<T>(this object source) where T : new()
    {
        var target = new T();
        foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
        {
            var sourceProperty = source.GetType().GetProperty(property.Name);
            if (sourceProperty != null && sourceProperty.CanRead && property.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
            {
                property.SetValue(target, sourceProperty.GetValue(source));
            }
        }
        return target;
    }

    public static bool ContainsEx(this string value, string part)
    {
        return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static RequestResponseModel Encrypt(object dto)
    {
        var token = TokenHelper.DecodeEntityToken(new DataAccessLayer(false).GetEntityToken(0));
        return new RequestResponseModel { EntityGUID = token.EntityGUID, EntityName = token.EntityName }
            .EncryptPayload(dto, ClientEncryptionHelper.GetEntityPrivateKey(token.EntityGUID));
    }
}
