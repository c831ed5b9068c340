namespace EVBENIA.Entity.ConfigUtility;

using System.Windows.Forms;

/// <summary>
/// The main window; it hosts the one entity configuration form.
/// </summary>
public class Configurations : Form
{
    /// <summary>
    /// Built, with the entity loaded from the local store, the first time the class is touched,
    /// so audit entries written before the main window opens already carry the entity.
    /// </summary>
    public static EntityConfiguration EntityConfigurationForm { get; }

    static Configurations()
    {
        EntityConfigurationForm = new EntityConfiguration();
    }

    public Configurations()
    {
        Text = "EVBENIA Agent Configuration";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = EntityConfigurationForm.Size;
        EntityConfigurationForm.Dock = DockStyle.Fill;
        Controls.Add(EntityConfigurationForm);
    }
}
