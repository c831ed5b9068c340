using System.DirectoryServices;

namespace EVBENIA.Agent.Service.Helpers;

// Mono's LDAP client throws a NullReferenceException while closing a connection when its reader
// thread ends at that moment. The directory work is done by then, so closing these ignores it.
public class AgentDirectoryEntry : DirectoryEntry
{
    public AgentDirectoryEntry(string path) : base(path)
    {
    }

    public AgentDirectoryEntry(string path, string username, string password) : base(path, username, password)
    {
    }

    public AgentDirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType) : base(path, username, password, authenticationType)
    {
    }

    protected override void Dispose(bool disposing)
    {
        try { base.Dispose(disposing); } catch (NullReferenceException) { }
    }
}

public class AgentDirectorySearcher : DirectorySearcher
{
    public AgentDirectorySearcher(DirectoryEntry searchRoot) : base(searchRoot)
    {
    }

    public AgentDirectorySearcher(DirectoryEntry searchRoot, string filter) : base(searchRoot, filter)
    {
    }

    public AgentDirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope) : base(searchRoot, filter, propertiesToLoad, scope)
    {
    }

    protected override void Dispose(bool disposing)
    {
        try { base.Dispose(disposing); } catch (NullReferenceException) { }
    }
}
