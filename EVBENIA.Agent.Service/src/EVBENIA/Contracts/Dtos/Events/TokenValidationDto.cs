namespace EVBENIA.Contracts.Dtos.Events;

/// <summary>
/// The hub's last token verdict, shared by the whole agent.
/// </summary>
public static class TokenValidationDto
{
    public static bool IsUpdated { get; set; }
    public static bool IsSuccess { get; set; }
    public static bool IsDisabled { get; set; }
    public static string ErrorDetails { get; set; }
}
