namespace EVBENIA.Contracts.Dtos.AD;

public class ADAccountExpiryDateInputDto
{
    public string ObjectDn { get; set; }
}
