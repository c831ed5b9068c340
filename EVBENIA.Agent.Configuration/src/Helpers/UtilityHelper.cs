/*
 * WinForms helpers for the configuration forms: status icons in PictureBoxes, tooltip messages and
 * fixed colours. Icons load from a Resources folder under the install path read from the registry.
 * Each icon swap assigns the new image before disposing the old one, so a failed load leaves the
 * old image shown and returns false or is ignored.
 */
namespace EVBENIA.Agent.Configuration.Helpers;

using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EVBENIA.Contracts.Helpers;

public static class UtilityHelper
{
    public static Color DisabledColor => Color.LightGray;
    public static Color ControlColor => SystemColors.Control;

    public static bool SetIcon(PictureBox pb, bool isInit = false, bool isSuccess = true)
    {
        try
        {
            // A registry or path failure also lands in the catch and returns false.
            var path = GetImagesFolderPath();
            var previous = pb.Image;
            if (isInit)
            {
                // The spinner is centred at its own size, while the tick and cross below are
                // zoomed to fit.
                pb.Image = Image.FromFile(path + "\\spin.gif");
                pb.SizeMode = PictureBoxSizeMode.CenterImage;
            }
            else
            {
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                if (isSuccess)
                {
                    pb.Image = Image.FromFile(path + "\\tick.PNG");
                }
                else
                {
                    pb.Image = Image.FromFile(path + "\\cross.png");
                }
            }

            // The replaced image is released only once the new one has loaded.
            previous?.Dispose();
        }
        catch
        {
            return false;
        }

        return true;
    }

    public static void SetLoadingImage(PictureBox pb)
    {
        try
        {
            var path = GetImagesFolderPath();
            var previous = pb.Image;
            pb.Image = Image.FromFile(path + "\\spin.gif");
            previous?.Dispose();
        }
        catch
        {
            // ignored
        }
    }

    public static void ClearIcon(PictureBox pb)
    {
        try
        {
            // The image is detached before disposal so the PictureBox never holds a disposed
            // image.
            var previous = pb.Image;
            pb.Image = null;
            previous?.Dispose();
        }
        catch
        {
            // ignored
        }
    }

    public static void DisplayError(Label window, string msg, ToolTip toolTip, bool isSuccess = true, int delay = 5000)
    {
        // Hides the label and shows the message as a tooltip anchored to it, styled green on white
        // text for success and red for failure.
        window.Visible = false;
        toolTip.UseFading = true;
        toolTip.UseAnimation = true;
        toolTip.AutoPopDelay = delay;
        toolTip.InitialDelay = 500;
        toolTip.ReshowDelay = 500;
        toolTip.BackColor = isSuccess ? Color.Green : Color.Red;
        toolTip.ForeColor = isSuccess ? Color.White : Color.Snow;
        // A null or empty message only applies the styling and shows nothing.
        if (!string.IsNullOrEmpty(msg))
        {
            if (msg.Contains("\n"))
            {
                // Newlines become spaces so the tip shows one line, e.g. "a\nb" becomes "a b".
                msg = msg.Replace("\n", " ");
            }

            // Offset 5, -10 from the label, kept for delay milliseconds (5000 by default).
            toolTip.Show(msg, window, 5, -10, delay);
        }
    }

    /// <summary>
    /// Paints an owner-drawn tooltip with its default background, border and text.
    /// </summary>
    public static void ToolTipDraw(DrawToolTipEventArgs e)
    {
        e.DrawBackground();
        e.DrawBorder();
        e.DrawText();
    }

    private static string GetImagesFolderPath()
    {
        var key = RegistryHelper.GetRegData("SOFTWARE\\EVBENIA Portal\\Agent");
        // For example, InstallPath "C:\App" yields "C:\App\Utility\Resources".
        return Path.Combine(key.InstallPath, "Utility") + "\\Resources";
    }

    /// <summary>
    /// Null and empty count as equal: (null, "") gives true, ("a", null) false, and ("Abc", "aBC")
    /// true through invariant lowercasing.
    /// </summary>
    private static bool CISComparison(string string1, string string2)
    {
        if (string.IsNullOrEmpty(string1) && string.IsNullOrEmpty(string2))
        {
            return true;
        }
        else if (string.IsNullOrEmpty(string1) || string.IsNullOrEmpty(string2))
        {
            return false;
        }
        else
        {
            return string1.ToLowerInvariant().Equals(string2.ToLowerInvariant());
        }
    }

    private static Color GetButtonBackColor()
    {
        return ColorTranslator.FromHtml("#1d1d1d");
    }

    private static Color GetButtonForeColor()
    {
        return Color.FromArgb(255, 255, 255);
    }

    private static Color GetHeadingForeColor()
    {
        return ColorTranslator.FromHtml("#050505cc");
    }

    private static Color GetLabelForeColor()
    {
        return ColorTranslator.FromHtml("#898989 ");
    }

}
