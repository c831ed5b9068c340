/*
 * Tags each exception record with a fixed origin and forwards it to the hub publisher, swallowing
 * any failure.
 */
namespace EVBENIA.Agent.Configuration.Helpers
{
    using EVBENIA.Agent.Service.HubClients;
    using EVBENIA.Contracts.Dtos.ErrorLogs;

    public static class EntityExceptionHelper
    {
        public static void CommitLog(ExceptionLogDto exceptionDto)
        {
            try
            {
                // This changes the caller's own DTO.
                exceptionDto.Origin = "ConfUtility";
                ClientPublisher.LogException(exceptionDto);
            }
            catch
            {
                // ignored
            }
        }
    }
}
