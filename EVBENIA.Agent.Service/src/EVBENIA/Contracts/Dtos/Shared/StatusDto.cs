/*
 * StatusDto is the shared outcome of an operation, and GeneralDto adds nothing to it.
 */
namespace EVBENIA.Contracts.Dtos.Shared;

public class StatusDto
{
    public bool IsSuccess { get; set; }
    public string ErrorDetails { get; set; }
    public string ErrorCode { get; set; }
}

public class GeneralDto : StatusDto
{
}
