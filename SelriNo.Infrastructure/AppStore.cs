using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelriNo.Core;

namespace SelriNo.Infrastructure;

/// <summary>Keeps the whole AppData as one JSON file, and protects saved passwords.</summary>
public sealed class AppStore(string folder)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string path = Path.Combine(folder, "appdata.json");

    public AppStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelriNo")) { }

    public AppData Load() => File.Exists(path) ? JsonSerializer.Deserialize<AppData>(File.ReadAllText(path)) ?? new AppData() : new AppData();

    /// <summary>Writes a temporary file first, so a failed save leaves the last good file.</summary>
    public void Save(AppData data)
    {
        Directory.CreateDirectory(folder);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(data, Options));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }

    /// <summary>Encrypts a password for the current user; an empty password stays empty.</summary>
    public static string Protect(string password) => password.Length == 0 ? "" :
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string protectedPassword) => protectedPassword.Length == 0 ? "" :
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser));

    /// <summary>The device's own folder below the video root.</summary>
    public static string DeviceFolder(string root, Guid id) => Path.Combine(root, id.ToString("N"));
}
