namespace EVBENIA.Contracts.Helpers;

/// <summary>
/// Writes the agent's messages to the console, which the service host and the utility both keep.
/// </summary>
public static class LoggerHelper
{
    public static void LogClientMessage(string message, bool IsError, bool ClearString, string ActionName)
    {
        Log("Client", message, IsError, ActionName);
    }

    public static void LogHubMessage(string message, bool IsError, bool ClearString, string ActionName)
    {
        Log("Hub", message, IsError, ActionName);
    }

    private static void Log(string source, string message, bool isError, string actionName)
    {
        Console.WriteLine($"{DateTime.Now:u} {source} {(isError ? "ERROR" : "INFO")} [{actionName}] {message}");
    }
}
