/*
 * Lets an operator connect the agent to its hub with an entity token and enter the domain
 * controller settings that the agent service reads from the local store. On construction it lays
 * out two group boxes and loads the first stored entity into the fields. The Connect, Test and
 * Save buttons each run an async action. Each action marks its status icon as in progress, does
 * the slow work on a pool thread, shows an icon and message, writes an audit entry with the
 * outcome and returns the error text. Saving the settings needs a connected entity, since they are
 * stored against its GUID.
 */
namespace EVBENIA.Entity.ConfigUtility;

using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVBENIA.Agent.Configuration.Helpers;
using EVBENIA.Agent.Configuration.Models;
using EVBENIA.Agent.Service.Helpers;
using EVBENIA.Agent.Service.HubClients;
using EVBENIA.Agent.Shared.Models;
using EVBENIA.Agent.Shared.SQlite;
using EVBENIA.Contracts.Dtos.AD;
using EVBENIA.Contracts.Dtos.ErrorLogs;
using EVBENIA.Contracts.Helpers;

/// <summary>
/// The entity (its auth token) and its domain controller settings, as the agent service reads them
/// from the local store.
/// </summary>
public class EntityConfiguration : UserControl
{
    /// <summary>
    /// Positions are relative to the group box that holds each control, so the token box and the
    /// domain controllers box can both sit at (130, 25).
    /// </summary>
    internal readonly TextBox txtToken = new() { Location = new Point(130, 25), Width = 300 };
    internal readonly Button btnConnect = new() { Text = "Connect", Location = new Point(440, 23), Width = 75 };
    internal readonly PictureBox pbEntity = new() { Location = new Point(520, 25), Size = new Size(20, 20) };
    internal readonly Label lblEntityError = new() { Location = new Point(130, 52), AutoSize = true };
    internal readonly Label lblEntityName = new() { Location = new Point(130, 60), AutoSize = true };
    internal readonly Label lblMediationServer = new() { Location = new Point(130, 85), AutoSize = true };

    internal readonly TextBox txtDomainControllers = new() { Location = new Point(130, 25), Width = 300 };
    internal readonly TextBox txtAdmin = new() { Location = new Point(130, 55), Width = 300 };
    internal readonly TextBox txtPassword = new() { Location = new Point(130, 85), Width = 300, UseSystemPasswordChar = true };
    internal readonly ComboBox cmbSecurityType = new() { Location = new Point(130, 115), Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly TextBox txtRootOU = new() { Location = new Point(130, 145), Width = 300 };
    internal readonly TextBox txtSecurityGroup = new() { Location = new Point(130, 175), Width = 300 };
    internal readonly Button btnTest = new() { Text = "Test", Location = new Point(130, 210), Width = 75 };
    internal readonly Button btnSave = new() { Text = "Save", Location = new Point(215, 210), Width = 75 };
    internal readonly PictureBox pbDC = new() { Location = new Point(300, 212), Size = new Size(20, 20) };
    internal readonly Label lblDCError = new() { Location = new Point(130, 245), AutoSize = true };

    /// <summary>
    /// Owner drawn, with the drawing left to UtilityHelper.ToolTipDraw; it is handed to
    /// DisplayError with every result message.
    /// </summary>
    private readonly ToolTip toolTip = new() { OwnerDraw = true };

    /// <summary>
    /// The stored entity (an empty model until a token is connected).
    /// </summary>
    public EntityConfDetailsModel EntityDetails { get; private set; } = new();

    public EntityConfiguration()
    {
        // The main window sizes its client area to this, so both group boxes, the lower one
        // reaching y 405, must fit inside 560 by 420.
        Size = new Size(560, 420);
        toolTip.Draw += (sender, e) => UtilityHelper.ToolTipDraw(e);

        var entityBox = new GroupBox { Text = "Entity", Location = new Point(10, 10), Size = new Size(540, 115) };
        entityBox.Controls.AddRange(new Control[]
        {
            FieldLabel("Auth token", 28), txtToken, btnConnect, pbEntity, lblEntityError,
            FieldLabel("Entity name", 60), lblEntityName, FieldLabel("Mediation server", 85), lblMediationServer
        });

        cmbSecurityType.Items.AddRange(new object[] { new ComboBoxItem("LDAP"), new ComboBoxItem("LDAPS") });
        var dcBox = new GroupBox { Text = "Domain controller settings", Location = new Point(10, 135), Size = new Size(540, 270) };
        dcBox.Controls.AddRange(new Control[]
        {
            FieldLabel("Domain controllers", 28), txtDomainControllers, FieldLabel("Admin", 58), txtAdmin,
            FieldLabel("Password", 88), txtPassword, FieldLabel("Security type", 118), cmbSecurityType,
            FieldLabel("Root OU", 148), txtRootOU, FieldLabel("Security group", 178), txtSecurityGroup,
            btnTest, btnSave, pbDC, lblDCError
        });
        Controls.AddRange(new Control[] { entityBox, dcBox });

        // Each handler awaits its action, and the action catches its own exceptions, so a failure
        // shows in the form instead of escaping the click event.
        btnConnect.Click += async (sender, e) => await ConnectEntity();
        btnTest.Click += async (sender, e) => await TestDCSettings();
        btnSave.Click += async (sender, e) => await SaveDCSettings();

        // Runs during construction, so the stored entity is already in place when the form is
        // first shown.
        LoadEntity();
    }

    /// <summary>
    /// Decodes the token and connects with it as the utility; once the hub accepts it, the entity
    /// and the token are stored for the service. Each action gives the error it showed, or null.
    /// </summary>
    internal async Task<string> ConnectEntity()
    {
        UtilityHelper.SetIcon(pbEntity, isInit: true);
        string error = null;
        try
        {
            var token = txtToken.Text.Trim();
            var decoded = TokenHelper.DecodeEntityToken(token);
            // The blank case is tested first, so an empty box gets its own message rather than the
            // invalid-token one.
            if (token.Length == 0)
            {
                error = "Please enter the auth token.";
            }
            else if (!decoded.IsSuccess)
            {
                error = "The auth token is not valid.";
            }
            else
            {
                // A connection opened with the stored token is replaced by one with this token.
                if (HubClient.IsConnectedToHub)
                {
                    HubClient.DisconnectFromHUB();
                }
                // ConnectToHub and Authenticate run on a pool thread to keep the window
                // responsive, and the code after each await resumes on the UI thread, where it
                // updates controls. Authentication is tried only after the connection succeeds.
                var status = await Task.Run(() => HubClient.ConnectToHub(token, false));
                if (status.IsSuccess)
                {
                    status = await Task.Run(() => HubClient.Authenticate(token, false));
                }
                // Falls back to a generic message when the failed status carries no details.
                error = status.IsSuccess ? null : status.ErrorDetails ?? "Unable to connect to hub server.";
                if (status.IsSuccess)
                {
                    // Keeps the domain controller settings already stored for this entity.
                    var dal = new DataAccessLayer(false);
                    // For a GUID not yet stored this returns an empty model, so the save below
                    // inserts a new row with blank domain controller settings.
                    var entity = dal.GetEntityDetailByGUID(decoded.EntityGUID);
                    entity.EntityGUID = decoded.EntityGUID;
                    entity.EntityName = decoded.EntityName;
                    entity.MediationServerName = decoded.MediationServerName;
                    entity.AuthToken = token;
                    dal.SaveEntity(entity);
                    // From here on, SaveDCSettings has a GUID to store settings against.
                    EntityDetails = entity;
                    ShowEntity();
                }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            ReportException(ex, "ConnectEntity");
        }

        // Reached on every path, including after an exception, so the icon never stays in its
        // in-progress state.
        ShowResult(pbEntity, lblEntityError, error, "Connected.");
        // The audit entry records success exactly when no error was set.
        AuditLogHelper.CommitLog("ConnectEntity", error == null);
        return error;
    }

    /// <summary>
    /// Green when a search with these credentials answers on one of the domain controllers.
    /// </summary>
    internal async Task<string> TestDCSettings()
    {
        UtilityHelper.SetIcon(pbDC, isInit: true);
        string error = null;
        try
        {
            var dc = ReadDCSettings();
            if (string.IsNullOrEmpty(dc.DomainControllers) || string.IsNullOrEmpty(dc.Admin) || string.IsNullOrEmpty(dc.Password))
            {
                error = "Please enter the domain controllers, admin and password.";
            }
            else
            {
                var connectivity = new ConnectivityDto
                {
                    DomainControllers = dc.DomainControllers,
                    Admin = dc.Admin,
                    Password = dc.Password,
                    RootOU = dc.RootOU,
                    IsSSL = dc.SecurityType == "LDAPS"
                };
                // Tries the controllers in list order and stops at the first that passes
                // CheckDCConnectivity. For "dc1, ,dc2" the list is dc1 then dc2, and if dc1
                // answers, dc2 is never tried. A value such as "," passes the empty check above
                // but yields no controllers, so Any returns false and the settings are reported as
                // failing.
                var connected = await Task.Run(() =>
                {
                    var manager = new AgentADManager(connectivity);
                    return dc.DomainControllersList.Any(manager.CheckDCConnectivity);
                });
                error = connected ? null : "Unable to connect to the domain controllers with these settings.";
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            ReportException(ex, "TestDCSettings");
        }

        ShowResult(pbDC, lblDCError, error, "Connection successful.");
        AuditLogHelper.CommitLog("TestDCSettings", error == null);
        return error;
    }

    /// <summary>
    /// Stores the settings with the connected entity.
    /// </summary>
    internal async Task<string> SaveDCSettings()
    {
        UtilityHelper.SetIcon(pbDC, isInit: true);
        string error = null;
        try
        {
            // EntityDetails has a GUID only after LoadEntity found a stored entity or
            // ConnectEntity succeeded.
            if (string.IsNullOrEmpty(EntityDetails.EntityGUID))
            {
                error = "Please connect the entity first.";
            }
            else
            {
                // The settings go into the in-memory entity before the write, so they stay there
                // even when the store write throws.
                EntityDetails.DCConfiguration = ReadDCSettings();
                // SaveEntity overwrites the whole row, so the name and token stored are the ones
                // held in EntityDetails.
                await Task.Run(() => new DataAccessLayer(false).SaveEntity(EntityDetails));
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            ReportException(ex, "SaveDCSettings");
        }

        ShowResult(pbDC, lblDCError, error, "Saved.");
        AuditLogHelper.CommitLog("SaveDCSettings", error == null);
        return error;
    }

    /// <summary>
    /// The entity of the first stored token, with its domain controller settings.
    /// </summary>
    private void LoadEntity()
    {
        try
        {
            var dal = new DataAccessLayer(false);
            // Only the first stored token is read; if it does not decode, EntityDetails stays the
            // empty model and the fields below show its blank settings.
            var token = TokenHelper.DecodeEntityToken(dal.GetEntityToken(0));
            if (token.IsSuccess)
            {
                EntityDetails = dal.GetEntityDetailByGUID(token.EntityGUID);
            }
        }
        catch (Exception ex)
        {
            // The error is logged and the form still fills its fields from whatever EntityDetails
            // holds.
            ReportException(ex, "LoadEntity");
        }

        var dc = EntityDetails.DCConfiguration;
        txtDomainControllers.Text = dc.DomainControllers;
        txtAdmin.Text = dc.Admin;
        txtPassword.Text = dc.Password;
        // Any value other than LDAPS, including null, selects LDAP, so the combo box always has a
        // selection for ReadDCSettings to cast.
        cmbSecurityType.SelectedIndex = dc.SecurityType == "LDAPS" ? 1 : 0;
        txtRootOU.Text = dc.RootOU;
        txtSecurityGroup.Text = dc.UniversalSecurityGroup;
        ShowEntity();
    }

    private void ShowEntity()
    {
        lblEntityName.Text = EntityDetails.EntityName;
        lblMediationServer.Text = EntityDetails.MediationServerName;
    }

    private DCConfigurationModel ReadDCSettings()
    {
        // Text fields are trimmed, but the password is taken as typed, so leading or trailing
        // spaces stay part of it.
        return new DCConfigurationModel
        {
            DomainControllers = txtDomainControllers.Text.Trim(),
            Admin = txtAdmin.Text.Trim(),
            Password = txtPassword.Text,
            SecurityType = ((ComboBoxItem)cmbSecurityType.SelectedItem).Value,
            RootOU = txtRootOU.Text.Trim(),
            UniversalSecurityGroup = txtSecurityGroup.Text.Trim()
        };
    }

    private void ShowResult(PictureBox pb, Label anchor, string error, string success)
    {
        // A null error selects the success icon and shows the given success text; otherwise the
        // error text is shown.
        UtilityHelper.SetIcon(pb, isSuccess: error == null);
        UtilityHelper.DisplayError(anchor, error ?? success, toolTip, error == null);
    }

    private void ReportException(Exception ex, string methodName)
    {
        // EntityName is null until an entity has been loaded or connected.
        EntityExceptionHelper.CommitLog(new ExceptionLogDto { EntityName = EntityDetails.EntityName, ExceptionMsg = ex.Message, ExceptionObj = ex, SourceName = "EntityConfiguration", MethodName = methodName });
    }

    private static Label FieldLabel(string text, int top)
    {
        // Labels sit at x 10 inside their group box, with top a few pixels below the matching
        // input's y so the text lines up with it.
        return new Label { Text = text, Location = new Point(10, top), AutoSize = true };
    }
}
