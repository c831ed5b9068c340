/*
 * Pairs an entity GUID with its list of authentication suffixes.
 */
namespace EVBENIA.Contracts.Dtos;

public class UpdateAuthSuffixDto
{
    public string EntityGUID { get; set; }
    public List<string> AuthSuffixes { get; set; }
}
