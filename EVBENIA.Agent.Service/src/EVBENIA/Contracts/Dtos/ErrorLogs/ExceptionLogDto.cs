using System.Text.Json.Serialization;

namespace EVBENIA.Contracts.Dtos.ErrorLogs;

public class ExceptionLogDto
{
    public string EntityName { get; set; }
    public string ExceptionMsg { get; set; }
    // Exceptions do not serialize; the hub gets the message and this text of the whole exception.
    [JsonIgnore]
    public Exception ExceptionObj { get; set; }
    public string ExceptionDetails => ExceptionObj?.ToString();
    public string InputParams { get; set; }
    public string SourceName { get; set; }
    public string MethodName { get; set; }
    public string Origin { get; set; }
}
