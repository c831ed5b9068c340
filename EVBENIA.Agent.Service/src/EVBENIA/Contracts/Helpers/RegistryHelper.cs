/*
 * Reads the agent's install path, version and release date from a registry key under
 * HKEY_LOCAL_MACHINE into a RegistryDataDto. GetRegData returns the DTO in every case, and any
 * exception while opening or reading is written to the console through LoggerHelper instead of
 * thrown, leaving whatever fields were already filled.
 */
using Microsoft.Win32;

namespace EVBENIA.Contracts.Helpers;

public class RegistryDataDto
{
    public bool IsSuccess { get; set; }
    public string InstallPath { get; set; }
    public string AppVersion { get; set; }
    public string ReleaseDate { get; set; }
}

public static class RegistryHelper
{
    /// <summary>
    /// Reads the agent's install key under HKEY_LOCAL_MACHINE; IsSuccess is false when the key is
    /// missing or unreadable.
    /// </summary>
    public static RegistryDataDto GetRegData(string keyPath)
    {
        var data = new RegistryDataDto();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            if (key == null)
            {
                return data;
            }
            // A missing value leaves its field null without failing the read.
            data.InstallPath = key.GetValue("InstallPath")?.ToString();
            data.AppVersion = key.GetValue("AppVersion")?.ToString();
            data.ReleaseDate = key.GetValue("ReleaseDate")?.ToString();
            data.IsSuccess = true;
        }
        catch (Exception ex)
        {
            LoggerHelper.LogClientMessage("Unable to read registry key " + keyPath + ": " + ex.Message, true, true, "GetRegData");
        }
        return data;
    }
}
