using EVBENIA.Contracts.Dtos.Shared;

namespace EVBENIA.Contracts.Repositories;

/// <summary>
/// The directory operations the portal drives through ClientChannel.
/// </summary>
public interface IADRepository
{
    StatusDto TestDCConnectivity();
}
