using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BarakatCounter;

/// <summary>
/// Settings and state as JSON files in the program's own folder under the user's application data.
/// </summary>
public static class Store
{
    static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BarakatCounter");

    public static Settings LoadSettings() => Load<Settings>("settings.json");
    public static State LoadState() => Load<State>("state.json");
    public static void Save(Settings settings) => Write("settings.json", settings);
    public static void Save(State state) => Write("state.json", state);

    static T Load<T>(string name) where T : new()
    {
        var path = Path.Combine(Folder, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
    }

    static void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, name), JsonSerializer.Serialize(value));
    }

    /// <summary>Encrypts the secret for the current Windows user alone.</summary>
    public static string Protect(string secret) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));

    /// <summary>The secret back, or null when the text is missing or can't be read back.</summary>
    public static string? Unprotect(string? protectedText)
    {
        if (protectedText == null) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
