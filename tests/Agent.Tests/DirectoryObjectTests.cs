using System.Text.Json;

namespace Agent.Tests;

/// <summary>
/// OUs, UPN suffixes, objects, profiles and groups through ClientChannel's handlers, against the
/// Samba DC. Each test works in its own OU, deleted at the end with everything in it.
/// </summary>
[Collection("agent")]
public class DirectoryObjectTests
{
    private readonly AgentFixture fixture;
    /// <summary>
    /// The first eight hex digits of a new GUID. xUnit builds a new instance for each test, so each
    /// test gets its own id.
    /// </summary>
    private readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);

    public DirectoryObjectTests(AgentFixture fixture)
    {
        this.fixture = fixture;
    }

    [Fact]
    public void OUsAreCreatedListedAndDeletedWithWhatTheyHold()
    {
        // Created before try, so a failed creation leaves nothing to delete.
        var top = NewOU("t" + id);
        string sub;
        try
        {
            sub = NewOU("s" + id, top);
            Assert.Equal("OU=s" + id + "," + top, sub);
            // Puts an object in the sub-OU, so the cleanup has to delete a non-empty nested OU.
            NewObject(sub, "Contact", "c" + id);

            // With no OUDN, the listing starts at the configured root, AgentFixture.BaseDN.
            var fromRoot = Ok("GetOUTree", new { });
            Assert.Equal(AgentFixture.BaseDN, fromRoot.GetProperty("RootOUDN").GetString());
            var dns = Values(fromRoot, "OUs", "OUDN");
            // The root itself is among the listed OUs. From a given OUDN (below), only the OUs
            // under it are listed, here just sub.
            Assert.Contains(AgentFixture.BaseDN, dns);
            Assert.Contains(top, dns);
            Assert.Contains(sub, dns);

            var fromTop = Ok("GetOUTree", new { OUDN = top });
            Assert.Equal(top, fromTop.GetProperty("RootOUDN").GetString());
            Assert.Equal(new[] { sub }, Values(fromTop, "OUs", "OUDN"));
        }
        finally
        {
            DeleteOU(top);
        }

        // Sub went with its parent, so listing it fails, and the error code is asserted below.
        var gone = fixture.Call("GetOUTree", new { OUDN = sub });
        Assert.False(gone.GetProperty("IsSuccess").GetBoolean());
        Assert.Equal("20201221", gone.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public void UpnSuffixesAreAddedAndRemovedOnAnOUAndOnTheForest()
    {
        var ou = NewOU("u" + id);
        string a = "a" + id + ".test", b = "b" + id + ".test", forest = "f" + id + ".test";
        try
        {
            // Two suffixes are added and one is removed, so the OU's list must be exactly the
            // other one.
            Ok("CreateUpnSuffix", new { OUDN = ou, UPNSuffixes = new[] { a, b } });
            Ok("DeleteUpnSuffix", new { OUDN = ou, UPNSuffixes = new[] { a } });
            Assert.Equal(new[] { b }, Strings(Ok("GetUpnTree", new { OUDN = ou }), "UpnSuffixes"));

            // Without OUDN the suffix goes on the forest. It shows in the forest-wide list but not
            // in the OU's.
            Ok("CreateUpnSuffix", new { UPNSuffixes = new[] { forest } });
            Assert.Contains(forest, Strings(Ok("GetUpnTree", new { }), "UpnSuffixes"));
            Assert.DoesNotContain(forest, Strings(Ok("GetUpnTree", new { OUDN = ou }), "UpnSuffixes"));
        }
        finally
        {
            // Uses Call, not Ok, because a failed IsSuccess here would throw from finally, mask
            // the test's own failure and skip DeleteOU.
            fixture.Call("DeleteUpnSuffix", new { UPNSuffixes = new[] { forest } });
            DeleteOU(ou);
        }
        Assert.DoesNotContain(forest, Strings(Ok("GetUpnTree", new { }), "UpnSuffixes"));
    }

    [Fact]
    public void ObjectsAreCreatedListedRenamedMovedAndDeleted()
    {
        var ou = NewOU("o" + id);
        try
        {
            var sub = NewOU("m" + id, ou);
            var user = Ok("CreateADObject", new { OUDN = ou, ObjectType = "User", Name = "u" + id });
            // The same name in another OU gets 1 appended to its SAMAccountName; for id 1a2b3c4d,
            // that is u1a2b3c4d1.
            var sameName = Ok("CreateADObject", new { OUDN = sub, ObjectType = "User", Name = "u" + id });
            Assert.Equal("u" + id + "1", sameName.GetProperty("SAMAccountName").GetString());
            var computer = Ok("CreateADObject", new { OUDN = ou, ObjectType = "Computer", Name = "pc" + id });
            Assert.Equal("pc" + id + "$", computer.GetProperty("SAMAccountName").GetString());
            var group = NewObject(ou, "Group", "g" + id, "Distribution");
            var contact = NewObject(ou, "Contact", "c" + id);

            // Maps Name to ObjectType. The sub-OU is not among the listed objects, only the four
            // created here.
            var listed = Ok("GetObjectsTree", new { OUDN = ou }).GetProperty("Objects").EnumerateArray()
                .ToDictionary(o => o.GetProperty("Name").GetString(), o => o.GetProperty("ObjectType").GetString());
            Assert.Equal(new[] { "c" + id, "g" + id, "pc" + id, "u" + id }, listed.Keys.OrderBy(k => k));
            // Types come back in lower case, in the order of the sorted names c, g, pc, u.
            Assert.Equal(new[] { "contact", "group", "computer", "user" }, listed.OrderBy(p => p.Key).Select(p => p.Value));
            var groupType = Ok("GetObjectDetails", new { ObjectDn = group }).GetProperty("Properties").GetProperty("grouptype");
            // Distribution was requested, and grouptype reads back as the string 8.
            Assert.Equal("8", groupType.GetString());

            // The new DN keeps the object in the same OU.
            var renamed = Ok("RenameADObject", new { ObjectDn = contact, NewName = "r" + id }).GetProperty("ObjectDn").GetString();
            Assert.Equal("CN=r" + id + "," + ou, renamed);
            // Moves two objects at once. The second user is already in sub, so sub then lists pc,
            // r and u.
            Ok("MoveADObjectToOu", new { ObjectDn = sub, ObjectDns = new[] { renamed, computer.GetProperty("ObjectDn").GetString() } });
            Assert.Equal(new[] { "pc" + id, "r" + id, "u" + id }, Values(Ok("GetObjectsTree", new { OUDN = sub }), "Objects", "Name").OrderBy(n => n));

            // The contact and computer were moved, so after this delete ou has no objects; the
            // sub-OU does not count.
            Ok("DeleteMultipleADObjects", new { ObjectDns = new[] { user.GetProperty("ObjectDn").GetString(), group } });
            Assert.Equal(0, Ok("GetObjectsTree", new { OUDN = ou }).GetProperty("Objects").GetArrayLength());
        }
        finally
        {
            DeleteOU(ou);
        }
    }

    [Fact]
    public void ProfileAndDetailsWrittenAreReadBack()
    {
        var ou = NewOU("p" + id);
        try
        {
            var user = NewObject(ou, "User", "u" + id);
            Ok("UpdateGeneralProfile", new { ObjectDn = user, FirstName = "Ann", LastName = "Lee", Telephone = "555" });
            // Sets only Telephone, to empty. The names stay, and the telephone reads back as JSON
            // null.
            Ok("UpdateGeneralProfile", new { ObjectDn = user, Telephone = "" });
            var profile = Ok("GetGeneralProfile", new { ObjectDn = user });
            Assert.Equal("Ann", profile.GetProperty("FirstName").GetString());
            Assert.Equal("Lee", profile.GetProperty("LastName").GetString());
            Assert.Equal(JsonValueKind.Null, profile.GetProperty("Telephone").ValueKind);

            Ok("UpdateObjectDetails", new { ObjectDn = user, Properties = new Dictionary<string, string> { ["department"] = "Sales", ["title"] = "Boss" } });
            // An empty value removes the attribute: title is missing from Properties while
            // department stays.
            Ok("UpdateObjectDetails", new { ObjectDn = user, Properties = new Dictionary<string, string> { ["title"] = "" } });
            var details = Ok("GetObjectDetails", new { ObjectDn = user }).GetProperty("Properties");
            Assert.Equal("Sales", details.GetProperty("department").GetString());
            Assert.False(details.TryGetProperty("title", out _));
        }
        finally
        {
            DeleteOU(ou);
        }
    }

    [Fact]
    public void GroupMembersAndMemberOfAreSeenFromBothSides()
    {
        var ou = NewOU("g" + id);
        try
        {
            var group = NewObject(ou, "Group", "g" + id, "Security");
            var user = NewObject(ou, "User", "u" + id);
            var contact = NewObject(ou, "Contact", "c" + id);

            // Membership is set from one side and read from the other, both for the members and
            // for memberOf.
            Ok("UpdateGroupMembers", new { ObjectDn = group, ObjectDns = new[] { user } });
            Assert.Equal(new[] { group }, Strings(Ok("GetObjectMemberOf", new { ObjectDn = user }), "ObjectDns"));
            Ok("UpdateObjectMemberOf", new { ObjectDn = contact, ObjectDns = new[] { group } });
            Assert.Equal(new[] { contact, user }.OrderBy(d => d), Strings(Ok("GetGroupMembers", new { ObjectDn = group }), "ObjectDns").OrderBy(d => d));
            // An empty memberOf list takes the user out of the group, leaving only the contact.
            Ok("UpdateObjectMemberOf", new { ObjectDn = user, ObjectDns = new string[0] });
            Assert.Equal(new[] { contact }, Strings(Ok("GetGroupMembers", new { ObjectDn = group }), "ObjectDns"));
            // An empty member list clears the group, as seen from the contact's side.
            Ok("UpdateGroupMembers", new { ObjectDn = group, ObjectDns = new string[0] });
            Assert.Empty(Strings(Ok("GetObjectMemberOf", new { ObjectDn = contact }), "ObjectDns"));

            Ok("UpdateGroupAdmin", new { ObjectDn = group, ManagedBy = user });
            Assert.Equal(user, Ok("GetGroupAdmin", new { ObjectDn = group }).GetProperty("ManagedBy").GetString());
        }
        finally
        {
            DeleteOU(ou);
        }
    }

    /// <summary>
    /// The failure message carries the method and the whole reply.
    /// </summary>
    private JsonElement Ok(string method, object input)
    {
        var reply = fixture.Call(method, input);
        Assert.True(reply.GetProperty("IsSuccess").GetBoolean(), method + ": " + reply);
        return reply;
    }

    /// <summary>
    /// A null parent is still sent, as OUDN null. The reply's OUDN is the new OU's DN, for example
    /// OU=s&lt;id&gt;,&lt;top&gt; as in the first test.
    /// </summary>
    private string NewOU(string name, string parent = null) =>
        Ok("CreateADOrganization", new { OUDN = parent, OUName = name }).GetProperty("OUDN").GetString();

    private string NewObject(string ou, string type, string name, string groupType = null) =>
        Ok("CreateADObject", new { OUDN = ou, ObjectType = type, Name = name, GroupType = groupType }).GetProperty("ObjectDn").GetString();

    /// <summary>
    /// IsOU marks the DN as an OU. The first test shows that this also removes the nested OUs and
    /// objects.
    /// </summary>
    private void DeleteOU(string dn) => Ok("DeleteADObject", new { OUDN = dn, IsOU = true });

    private static List<string> Strings(JsonElement reply, string name) =>
        reply.GetProperty(name).EnumerateArray().Select(v => v.GetString()).ToList();

    private static List<string> Values(JsonElement reply, string list, string name) =>
        reply.GetProperty(list).EnumerateArray().Select(v => v.GetProperty(name).GetString()).ToList();
}
