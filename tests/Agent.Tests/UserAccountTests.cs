/*
 * Each test builds its own directory objects, calls the agent's handlers through the fixture and
 * checks the results against the directory itself. The constructor binds as the domain
 * administrator to create the OU. It then uses ADManager, with a ConnectivityDto from
 * Connectivity, to create the user and set its known password. Dispose deletes the user and then
 * the whole OU subtree. Read inspects attributes through the administrator bind, while Binds
 * proves a password by binding as the user. Password, lock and disable effects are therefore
 * checked from the directory side, not from handler replies.
 */
using System.DirectoryServices;
using System.Text.Json;
using EVBENIA.Agent.Service.Extension;
using EVBENIA.Agent.Service.Helpers;
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Contracts.Dtos.AD;
using EVBENIA.Core.Services;

namespace Agent.Tests;

/// <summary>
/// Connect, users, authentication, profile, passwords, account state and expiry through
/// ClientChannel's handlers, against the Samba DC. Each test gets its own OU holding one user with
/// a known password, removed afterwards.
/// </summary>
[Collection("agent")]
public class UserAccountTests : IDisposable
{
    private readonly AgentFixture _fixture;
    /// <summary>
    /// Eight hex characters of a fresh GUID per test instance keep OU and user names from colliding
    /// between tests or with leftovers.
    /// </summary>
    private readonly string _name = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly string _ouDn;
    private readonly string _userDn;
    private readonly string _dc;
    private const string Password = "Start1!pass";

    public UserAccountTests(AgentFixture fixture)
    {
        _fixture = fixture;
        // The stored DomainControllers value becomes the host part of every LDAP path this class
        // builds.
        _dc = new DataAccessLayer().GetEntityDetailByGUID(fixture.EntityGUID).DCConfiguration.DomainControllers;
        _ouDn = $"OU={_name},{AgentFixture.BaseDN}";
        _userDn = $"CN={_name},{_ouDn}";
        using (var root = Entry(AgentFixture.BaseDN))
        using (var ou = root.Children.Add("OU=" + _name, "organizationalUnit"))
        {
            // The object class is also set explicitly before CommitChanges saves the new child.
            ou.Properties["objectClass"].Value = "organizationalUnit";
            ou.CommitChanges();
        }
        var connectivity = Connectivity();
        // Connectivity sets Username to the generated name and RootOU to the new OU, which is
        // where _userDn expects AddUser to place the account.
        Assert.True(new ADManager(connectivity).AddUser(connectivity).IsSuccess);
        // The known password lets the bind checks and EndUserAuthenticate log in as this user.
        Assert.True(new ADManager(connectivity).UpdateUserPassword(new() { UserDN = _userDn, NewPassword = Password }).IsSuccess);
    }

    public void Dispose()
    {
        var connectivity = Connectivity();
        // The user is deleted first through ADManager; DeleteTree then removes the OU together
        // with anything a test left inside it.
        new ADManager(connectivity).DeleteUser(connectivity);
        using var ou = Entry(_ouDn);
        ou.DeleteTree();
    }

    [Fact]
    public void Connect_and_VerifyDCCredential_follow_the_stored_admin_password()
    {
        var unreachable = Connectivity();
        // The connectivity is pointed at a loopback address that nothing in the test serves, so
        // IsDCConnected must report false.
        unreachable.DomainControllers = "127.0.0.1:1";
        Assert.False(new AgentADManager(unreachable).IsDCConnected());
        // With the stored admin password, both handlers succeed.
        Assert.True(_fixture.Call("Connect").GetProperty("IsSuccess").GetBoolean());
        Assert.True(_fixture.Call("VerifyDCCredential").GetProperty("IsSuccess").GetBoolean());
        var dal = new DataAccessLayer();
        var entity = dal.GetEntityDetailByGUID(_fixture.EntityGUID);
        // After a wrong admin password is saved, both handlers must fail, so they read the stored
        // entity on each call.
        entity.DCConfiguration.Password = "Wrong1!pass";
        dal.SaveEntity(entity);
        try
        {
            Assert.False(_fixture.Call("Connect").GetProperty("IsSuccess").GetBoolean());
            Assert.False(_fixture.Call("VerifyDCCredential").GetProperty("IsSuccess").GetBoolean());
        }
        finally
        {
            // Runs in finally so the wrong password saved above does not outlive this test,
            // whatever the asserts do.
            _fixture.StoreEntity();
        }
    }

    [Fact]
    public void AddUser_and_DeleteUser_show_in_CheckUserExistance()
    {
        // The "x" suffix keeps this account apart from the constructor's user while the name stays
        // unique.
        var user = new { Username = _name + "x" };
        Assert.True(_fixture.Call("AddUser", user).GetProperty("IsSuccess").GetBoolean());
        try
        {
            // A second add of the same name must fail.
            Assert.False(_fixture.Call("AddUser", user).GetProperty("IsSuccess").GetBoolean());
            Assert.True(_fixture.Call("CheckUserExistance", user).GetProperty("IsSuccess").GetBoolean());
        }
        finally
        {
            // Deleted in finally so the account is removed even when the checks above fail.
            Assert.True(_fixture.Call("DeleteUser", user).GetProperty("IsSuccess").GetBoolean());
        }
        // After deletion, the existence check reports failure with its own error code.
        var missing = _fixture.Call("CheckUserExistance", user);
        Assert.False(missing.GetProperty("IsSuccess").GetBoolean());
        Assert.Equal("20100122", missing.GetProperty("ErrorCode").GetString());
        // A directory error reaches ClientChannel, which sets the handler's code.
        Assert.Equal("20100121", _fixture.Call("DeleteUser", user).GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public void EndUserAuthenticate_and_AuthenticateOUAdmin_bind_as_the_user()
    {
        // The down-level DOMAIN\name form is used, with OUDN naming the OU the user lives in.
        var good = _fixture.Call("EndUserAuthenticate", new { Username = @"CORP\" + _name, Password, OUDN = _ouDn });
        Assert.True(good.GetProperty("IsSuccess").GetBoolean());
        var wrong = _fixture.Call("EndUserAuthenticate", new { Username = @"CORP\" + _name, Password = "Wrong1!pass", OUDN = _ouDn });
        Assert.False(wrong.GetProperty("IsSuccess").GetBoolean());
        // A wrong password is a plain failure with no error code.
        Assert.Equal(JsonValueKind.Null, wrong.GetProperty("ErrorCode").ValueKind);

        var admin = _fixture.Call("AuthenticateOUAdmin", new { Username = @"CORP\" + _name, Password });
        Assert.True(admin.GetProperty("IsSuccess").GetBoolean());
        // UserDetails keys attributes in lower case, and the DN returned must be the constructor's
        // user.
        Assert.Equal(_userDn, admin.GetProperty("UserDetails").GetProperty("distinguishedname").GetString());
    }

    [Fact]
    public void Profile_written_is_read_back()
    {
        var mail = _name + "@mail.example";
        // Both attributes are written in one UpdateProfile call.
        Assert.True(_fixture.Call("UpdateProfile", new { UserDN = _userDn, Attributes = new Dictionary<string, string> { ["displayName"] = "Ad One", ["mail"] = mail } }).GetProperty("IsSuccess").GetBoolean());

        // The request lists the wanted attributes as keys with null values, and the reply fills in
        // the values.
        var profile = _fixture.Call("GetADUserProfileValues", new { UserDN = _userDn, Attributes = new Dictionary<string, string> { ["displayName"] = null } });
        Assert.Equal("Ad One", profile.GetProperty("Attributes").GetProperty("displayName").GetString());
        // GetUserDetails looks the user up by plain name and must return the DN and the mail
        // written above.
        var details = _fixture.Call("GetUserDetails", new { Username = _name });
        Assert.Equal(_userDn, details.GetProperty("UserDN").GetString());
        Assert.Equal(mail, details.GetProperty("Email").GetString());
    }

    [Fact]
    public void UpdateUserPassword_and_ChangeADUserPassword_set_the_bind_password()
    {
        // Binds confirms from the directory that the new password works and the old one no longer
        // does.
        Assert.True(_fixture.Call("UpdateUserPassword", new { UserDN = _userDn, NewPassword = "Second2!pass" }).GetProperty("IsSuccess").GetBoolean());
        Assert.True(Binds("Second2!pass"));
        Assert.False(Binds(Password));
        // ChangeADUserPassword is sent the DN as UserDn and must give the same bind result for its
        // new password.
        Assert.True(_fixture.Call("ChangeADUserPassword", new { UserDn = _userDn, NewPassword = "Third3!pass" }).GetProperty("IsSuccess").GetBoolean());
        Assert.True(Binds("Third3!pass"));
    }

    [Fact]
    public void UnlockUser_clears_lockoutTime_and_ToggleADUserState_flips_disabled()
    {
        using (var user = Entry(_userDn))
        {
            // Writing the current time as a FILETIME into lockoutTime makes the account look
            // locked before UnlockUser runs.
            user.Properties["lockoutTime"].Value = DateTime.UtcNow.ToFileTimeUtc().ToString();
            user.CommitChanges();
        }
        Assert.True(_fixture.Call("UnlockUser", new { UserDN = _userDn }).GetProperty("IsSuccess").GetBoolean());
        // Unlocking must write lockoutTime back to "0".
        Assert.Equal("0", Read("lockoutTime"));

        Assert.True(_fixture.Call("ToggleADUserState", new { ObjectDn = _userDn }).GetProperty("IsSuccess").GetBoolean());
        // Bit value 2 of userAccountControl is the account-disabled flag; after one toggle it must
        // be set, and the password can no longer bind.
        Assert.Equal(2, Convert.ToInt32(Read("userAccountControl")) & 2);
        Assert.False(Binds(Password));
        // A second toggle clears the bit again, leaving the account as the constructor made it.
        Assert.True(_fixture.Call("ToggleADUserState", new { ObjectDn = _userDn }).GetProperty("IsSuccess").GetBoolean());
        Assert.Equal(0, Convert.ToInt32(Read("userAccountControl")) & 2);
    }

    [Fact]
    public void AccountExpiryDate_is_written_and_read_back_and_never_reads_as_null()
    {
        // The DN holds "OU=", so ClientChannel makes it the root for these requests.
        Assert.Equal(JsonValueKind.Null, _fixture.Call("GetAccountExpiryDate", new { ObjectDn = _userDn }).GetProperty("AccountExpiryDate").ValueKind);
        // A UTC midnight value keeps the FILETIME comparison exact.
        var date = new DateTime(2031, 5, 6, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(_fixture.Call("UpdateAccountExpiryDate", new { ObjectDn = _userDn, AccountExpiryDate = date }).GetProperty("IsSuccess").GetBoolean());
        // accountExpires holds the UTC FILETIME of the date as decimal text.
        Assert.Equal(date.ToFileTimeUtc().ToString(), Read("accountExpires"));
        var read = _fixture.Call("GetAccountExpiryDate", new { ObjectDn = _userDn });
        // The read-back value is converted to UTC before comparing, so the check does not depend
        // on the DateTimeKind it comes back with.
        Assert.Equal(date, read.GetProperty("AccountExpiryDate").GetDateTime().ToUniversalTime());
    }

    /// <summary>
    /// The stored DC settings with this test's OU as root and its user as Username.
    /// </summary>
    private ConnectivityDto Connectivity()
    {
        // Each call reads the stored DC settings anew, then points RootOU and Username at this
        // test's OU and user.
        var connectivity = new DataAccessLayer().GetEntityDetailByGUID(_fixture.EntityGUID).DCConfiguration.Map<ConnectivityDto>();
        connectivity.RootOU = _ouDn;
        connectivity.Username = _name;
        return connectivity;
    }

    /// <summary>
    /// Binds as the domain administrator with the fixture's password, for setup, teardown and
    /// attribute reads.
    /// </summary>
    private DirectoryEntry Entry(string dn) => new AgentDirectoryEntry($"LDAP://{_dc}/{dn}", @"CORP\Administrator", AgentFixture.AdminPassword);

    private string Read(string attribute)
    {
        using var user = Entry(_userDn);
        // Returns null when the attribute has no value.
        return user.Properties[attribute].Value?.ToString();
    }

    private bool Binds(string password)
    {
        try
        {
            using var user = new AgentDirectoryEntry($"LDAP://{_dc}/{_userDn}", @"CORP\" + _name, password);
            // DirectoryEntry binds lazily, so reading Name forces the bind with the given
            // password; any exception counts as not binding.
            return user.Name != null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
