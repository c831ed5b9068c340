using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Dtos.AD;

/// <summary>
/// A null AccountExpiryDate means the account never expires.
/// </summary>
public class ADAccountExpiryDateInputDto
{
    public string ObjectDn { get; set; }
    public DateTime? AccountExpiryDate { get; set; }
}

public class AccountExpiryDateOutputDto : StatusDto
{
    public DateTime? AccountExpiryDate { get; set; }
}
