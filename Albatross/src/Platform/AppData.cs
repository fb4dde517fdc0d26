using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Albatross.Core;
using Microsoft.Win32;

namespace Albatross.Platform;

/// <summary>
/// A key that stays the same across restarts, kept encrypted for the user.
/// </summary>
public static class DeviceKey
{
    /// <summary>
    /// Computed once per process on first access; later changes to the file are not seen until
    /// restart.
    /// </summary>
    public static string Value { get; } = LoadOrCreate();

    private static string LoadOrCreate()
    {
        var path = AppPaths.File("device.key");
        // Any failure here, including a missing file or one encrypted under another Windows
        // account, falls through and replaces the stored key.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)); }
        catch { /* first launch, or corrupted file: a new key */ }
        // 32 random bytes give a 44-character Base64 string.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(AppPaths.Folder);
        // CurrentUser scope means only this Windows account can decrypt the file.
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        return key;
    }
}

/// <summary>
/// Starts with Windows.
/// </summary>
public static class LaunchAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Albatross";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a value of another type reads as off.
            return key?.GetValue(Name) is string;
        }
    }

    public static void Set(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        // Quoting keeps paths with spaces intact when Windows splits the command line.
        if (on) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --background");
        else key.DeleteValue(Name, throwOnMissingValue: false);
    }

    /// <summary>On first launch, turns starting with Windows on. Afterwards the user's choice is kept.</summary>
    public static void ApplyDefault()
    {
        var settings = Settings.Current;
        if (!settings.LaunchConfigured)
        {
            Set(true);
            settings.LaunchConfigured = true;
            settings.Save();
        }
        // When enabled, the entry is rewritten so it points at the current executable.
        else if (IsEnabled) Set(true);
    }
}

/// <summary>Name of the account and the computer, shown while connecting.</summary>
public static class Identity
{
    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserNameEx(int format, StringBuilder name, ref int size);

    public static string DisplayName
    {
        get
        {
            int size = 256;
            var buffer = new StringBuilder(size);
            var user = (GetUserNameEx(3 /* display name */, buffer, ref size) && buffer.Length > 0)
                ? buffer.ToString() : Environment.UserName;
            return user + " (" + Environment.MachineName + ")";
        }
    }

    public static string Version
    {
        get { var v = typeof(Identity).Assembly.GetName().Version; return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }
}

/// <summary>
/// The invitation sent by email, through the server.
/// </summary>
public static class Invitation
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task SendAsync(string name, string email, string to, string message)
    {
        var response = await Client.PostAsJsonAsync("https://www.vendor.example/api/apps/albatross/invite",
            new { name, email, to, message, version = Identity.Version + " (Windows)", language = Loc.Language });
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        // A missing or false "ok" fails the send; the server's "error" text is preferred over the
        // local message.
        if (!answer.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new InvalidOperationException(answer.TryGetProperty("error", out var e) ? e.GetString()! : Loc.L("L'invitation n'a pas pu partir."));
    }
}
