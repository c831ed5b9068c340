/*
 * Combo box entry whose Text and Value start equal; ToString returns Text, which the box displays.
 */
namespace EVBENIA.Agent.Configuration.Models;

public class ComboBoxItem
{
    public ComboBoxItem(string value)
    {
        Text = value;
        Value = value;
    }
    public string Text { get; set; }
    public string Value { get; set; }

    public override string ToString()
    {
        return Text;
    }
}
