/*
 * Keeps the remembered session (token and email) in session.json under ApplicationData/QuaviTor,
 * so ApiClient can restore it on the next start. An unreadable or incomplete file counts as none.
 */
using System.Text.Json.Nodes;

namespace Lorvoria.Desktop;

internal static class SessionStore
{
    public sealed record Session(string Token, string Email);

    static string FilePath => Path.Combine(SettingsStore.Folder, "session.json");

    public static Session? Load()
    {
        try
        {
            var o = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
            var token = o?["token"]?.ToString();
            var email = o?["email"]?.ToString();
            return string.IsNullOrEmpty(token) || email is null ? null : new Session(token!, email);
        }
        catch { return null; }
    }

    public static void Save(string token, string email)
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        File.WriteAllText(FilePath, new JsonObject { ["token"] = token, ["email"] = email }.ToJsonString());
    }

    public static void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
