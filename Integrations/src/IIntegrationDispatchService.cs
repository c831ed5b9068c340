/*
 * Contract for sending a named event with its AD data dictionary.
 */
using Wolverine;

namespace Integrations;

public interface IIntegrationDispatchService
{
    Task DispatchEventAsync(string eventName, Dictionary<string, string> adData, CancellationToken cancellationToken = default);
}
