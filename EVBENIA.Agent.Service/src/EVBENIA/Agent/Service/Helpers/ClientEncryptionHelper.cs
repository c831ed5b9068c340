/*
 * Checks and decrypts payloads that arrive on the client using a per-entity key. It finds an
 * entity's keys either in the in-memory cache, under the entity GUID, or on a miss by decoding the
 * auth token stored with the entity's local details. VerifyAndDecrypt gets its key through
 * GetEntityPublicKey.
 */
using EVBENIA.Contracts.Dtos.AD;
using EVBENIA.Contracts.Dtos.Hub;
using EVBENIA.Contracts.Enums;
using System;
using EVBENIA.Agent.Shared.Models;
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Contracts.Dtos.ErrorLogs;
using EVBENIA.Contracts.Helpers;
using EVBENIA.Agent.Service.HubClients;

namespace EVBENIA.Agent.Service.Helpers
{
    public static class ClientEncryptionHelper
    {
        /// <summary>
        /// Each failure (a missing key, a failed hash check or an empty decryption) is thrown
        /// inside the try, caught here, reported through ClientPublisher and turned into default.
        /// Callers must therefore test the result for default rather than catch an exception.
        /// </summary>
        public static T VerifyAndDecrypt<T>(RequestResponseModel requestModel)
        {
            try
            {
                // The same key is used both for the hash check and for the decryption below.
                var pubKey = GetEntityPublicKey(requestModel.EntityGUID);
                if (string.IsNullOrEmpty(pubKey))
                {
                    LoggerHelper.LogHubMessage("Unable to find key to verify and decrypt data on client.", false, true, "VerifyAndDecrypt");
                    throw new Exception("Unable to find key to verify and decrypt data on client.");
                }

                // Decryption is tried only after the hash check passes. A failed check falls
                // through to the log and throw below.
                if (requestModel.ValidateHashedData(pubKey))
                {
                    var genericResponse = requestModel.DecryptPayload<T>(pubKey);
                    if (genericResponse == null)
                    {
                        LoggerHelper.LogHubMessage("Unable to decrypt data on client, keys might be invalid.", false, true, "VerifyAndDecrypt");
                        throw new Exception("Unable to decrypt data on client, keys might be invalid.");
                    }
                    else
                    {
                        return genericResponse;
                    }
                }

                LoggerHelper.LogHubMessage("Unable to verify data on client.", false, true, "VerifyAndDecrypt");
                throw new Exception("Unable to verify data on client.");
            }
            catch (Exception ex)
            {
                ClientPublisher.LogException(new ExceptionLogDto { EntityName = requestModel.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, InputParams = "", SourceName = "ClientEncryptionHelper", MethodName = "VerifyAndDecrypt" });
            }

            return default;
        }

        public static string GetEntityPrivateKey(string entityGUID)
        {
            // A cached entry skips the database read. A miss does not write the decoded key back
            // to the cache, so each miss reads the entity again.
            var cacheObj = CacheHelper.GetCacheValue<EncryptionCacheDto>(entityGUID);
            if (cacheObj != null)
            {
                return cacheObj.PrivateKey;
            }

            var dal = new DataAccessLayer(false);
            var entity = dal.GetEntityDetailByGUID(entityGUID);
            // The private key is the token's SenderKey, while GetEntityPublicKey reads ReceiverKey
            // from the same decoded token.
            var tokenDetail = TokenHelper.DecodeEntityToken(entity.AuthToken);
            return tokenDetail.SenderKey;
        }

        public static string GetEntityPublicKey(string entityGUID)
        {
            var cacheObj = CacheHelper.GetCacheValue<EncryptionCacheDto>(entityGUID);
            if (cacheObj != null)
            {
                return cacheObj.PublicKey;
            }

            var dal = new DataAccessLayer(false);
            var entity = dal.GetEntityDetailByGUID(entityGUID);
            var tokenDetail = TokenHelper.DecodeEntityToken(entity.AuthToken);
            return tokenDetail.ReceiverKey;
        }
    }
}
