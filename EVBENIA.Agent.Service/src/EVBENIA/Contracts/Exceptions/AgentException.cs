/*
 * The agent's own exception type, built from a message alone.
 */
namespace EVBENIA.Contracts.Exceptions;

public class AgentException : Exception
{
    public AgentException(string message) : base(message)
    {
    }
}
