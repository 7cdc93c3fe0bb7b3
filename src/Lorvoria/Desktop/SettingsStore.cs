/*
 * Keeps the page's settings as one JSON object in settings.json under ApplicationData/QuaviTor, and
 * the launch-at-sign-in choice as the "QuaviTor" value of the user's Run key, which starts the
 * program hidden in the tray.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Lorvoria.Desktop;

internal static class SettingsStore
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "QuaviTor";

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaviTor");

    static string FilePath => Path.Combine(Folder, "settings.json");

    /// A missing or unreadable file, or one that holds no object, gives empty settings.
    public static JsonObject Load()
    {
        try { return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    public static void Save(JsonObject settings)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, settings.ToJsonString());
    }

    public static bool LaunchAtSignIn
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" --hidden");
            else key.DeleteValue(RunValue, false);
        }
    }
}
