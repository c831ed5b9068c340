using EVBENIA.Agent.Configuration.Helpers;
using EVBENIA.Agent.Service.HubClients;
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Entity.ConfigUtility;
using System.Windows.Forms;

namespace Agent.Tests;

/// <summary>
/// The configuration utility's actions, driven through the entity configuration form's own code
/// (run with DISPLAY set, e.g. under xvfb-run).
/// </summary>
[Collection("agent")]
public class ConfigurationUtilityTests
{
    // The main window, not shown, hosting the form as the utility's does (its tooltips need it).
    private static readonly Configurations Window;
    private readonly AgentFixture _fixture;

    static ConfigurationUtilityTests()
    {
        // Keeps the test threads' context: no message loop runs here for a Windows Forms one, so the
        // fixture's blocking hub calls would wait on it forever.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        Window = new Configurations();
    }

    public ConfigurationUtilityTests(AgentFixture fixture)
    {
        _fixture = fixture;
        _fixture.EnsureConnected();
    }

    [Fact]
    public void StartAndCloseEntriesCarryTheStoredEntity()
    {
        AuditLogHelper.ApplicationStart();
        // false: the disconnect that Program.cs asks for can race the close entry out of the queue.
        AuditLogHelper.ApplicationClosed(false);

        AgentFixture.WaitFor(() => new[] { "ApplicationStarted", "ApplicationClosed" }.All(action => _fixture.Received("audit").Any(a =>
            a.GetProperty("ActionName").GetString() == action && a.GetProperty("EntityGUID").GetString() == _fixture.EntityGUID && a.GetProperty("EntityName").GetString() == "Tests")));
    }

    [Fact]
    public async Task ConnectShowsTheErrorForAnEmptyOrBadTokenAndStoresAGoodOne()
    {
        var form = (EntityConfiguration)Window.Controls[0];
        form.txtToken.Text = " ";
        Assert.Equal("Please enter the auth token.", await form.ConnectEntity());
        form.txtToken.Text = "not a token";
        Assert.Equal("The auth token is not valid.", await form.ConnectEntity());

        var dal = new DataAccessLayer();
        dal.SaveEntity(new() { EntityGUID = _fixture.EntityGUID, AuthToken = "stale" });
        try
        {
            form.txtToken.Text = _fixture.Token;
            Assert.Null(await form.ConnectEntity());
            Assert.True(HubClient.IsConnectedToHub);
            var stored = dal.GetEntityDetailByGUID(_fixture.EntityGUID);
            Assert.Equal((_fixture.Token, "Tests", "test-mediator"), (stored.AuthToken, stored.EntityName, stored.MediationServerName));
            Assert.Equal("Tests", form.lblEntityName.Text);
            Assert.True(_fixture.Received("auth").Last().GetProperty("IsUtility").GetBoolean());
            AgentFixture.WaitFor(() => _fixture.Received("audit").Count(a => a.GetProperty("ActionName").GetString() == "ConnectEntity" && a.GetProperty("Response").GetString() == "Failed") == 2);
        }
        finally
        {
            _fixture.StoreEntity();
        }
    }

    [Fact]
    public async Task DCSettingsTestRedWithAWrongPasswordGreenWithTheRightOneAndAreStored()
    {
        var form = (EntityConfiguration)Window.Controls[0];
        form.txtDomainControllers.Text = "127.0.0.1";
        form.txtAdmin.Text = @"CORP\Administrator";
        form.txtRootOU.Text = AgentFixture.BaseDN;
        form.txtPassword.Text = "wrong" + Guid.NewGuid().ToString("N");
        Assert.Equal("Unable to connect to the domain controllers with these settings.", await form.TestDCSettings());
        form.txtPassword.Text = AgentFixture.AdminPassword;
        Assert.Null(await form.TestDCSettings());

        var group = "CN=UiTest" + Guid.NewGuid().ToString("N") + "," + AgentFixture.BaseDN;
        form.txtSecurityGroup.Text = group;
        try
        {
            Assert.Null(await form.SaveDCSettings());
            var stored = new DataAccessLayer().GetEntityDetailByGUID(_fixture.EntityGUID).DCConfiguration;
            Assert.Equal((AgentFixture.AdminPassword, "LDAP", group), (stored.Password, stored.SecurityType, stored.UniversalSecurityGroup));
        }
        finally
        {
            _fixture.StoreEntity();
        }
    }
}
