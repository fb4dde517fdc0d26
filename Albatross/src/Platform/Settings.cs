/*
 * Holds the user's preferences, loaded once from settings.json into Current. Every mutating method
 * ends with Save, which rewrites the whole file, passes RelayHost to Relay and raises Changed.
 * Saved devices are keyed by their nine-digit id and can sit in named groups. Controllers granted
 * access are looked up by the Base64 of their id, and their key is stored DPAPI-encrypted. The
 * access held for a controlled device is one encrypted 48-byte blob: 16 bytes of id, then 32 of
 * key.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Albatross.Core;

namespace Albatross.Platform;

/// <summary>
/// Saved preferences. Keys (controllers that were granted access, controlled ones) are encrypted
/// for the Windows account by DPAPI.
/// </summary>
public sealed class Settings
{
    public string RelayHost { get; set; } = "";
    public string Language { get; set; } = "";
    public string InviterName { get; set; } = "";
    public string InviterEmail { get; set; } = "";
    /// <summary>On by default.</summary>
    public bool KeepAwake { get; set; } = true;

    public List<SavedDevice> Devices { get; set; } = [];
    /// <summary>Labels the person gave their devices, a device sits in at most one.</summary>
    public List<string> Groups { get; set; } = [];
    /// <summary>Groups folded in the list.</summary>
    public List<string> CollapsedGroups { get; set; } = [];
    public List<TrustedController> Trusted { get; set; } = [];
    public bool LaunchConfigured { get; set; }

    /// <summary>Left edge of the floating banner, null when it has never been moved.</summary>
    public double? BannerLeft { get; set; }
    public double? BannerTop { get; set; }

    public static Settings Current { get; private set; } = Load();

    /// <summary>Fires after every save.</summary>
    public static event Action? Changed;

    private static Settings Load()
    {
        // Any failure, such as a missing file or bad JSON, yields defaults, and a file holding the
        // JSON literal null does too.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(AppPaths.File("settings.json")), Json.Options) ?? new(); }
        catch { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(AppPaths.Folder);
        File.WriteAllBytes(AppPaths.File("settings.json"), JsonSerializer.SerializeToUtf8Bytes(this, Json.Options));
        // Relay's host follows the saved value on every save, not only when RelayHost changes.
        Relay.HostSetting = RelayHost;
        Changed?.Invoke();
    }

    // ---------- saved devices ----------

    public static string Digits(string id) => new(id.Where(char.IsDigit).ToArray());

    public void SaveDevice(string id, string name, string? group = null)
    {
        var digits = Digits(id);
        // Only ids with exactly nine digits are kept, so "123 456 789" is stored as "123456789"
        // and "12-34" is ignored.
        if (digits.Length != 9) return;
        name = name.Trim();
        // A known device keeps its old name when the new one is blank, and its group is left
        // alone.
        if (Devices.Find(d => d.Id == digits) is { } existing) { if (name.Length > 0) existing.Name = name; }
        else Devices.Add(new SavedDevice { Id = digits, Name = name.Length > 0 ? name : Loc.L("Appareil {0}", Relay.FormatId(digits)), Group = group });
        Save();
    }

    /// <summary>Devices in their groups, in the order they were named, then the ungrouped ones. A section with no devices still shows.</summary>
    public List<(string? Name, List<SavedDevice> Devices)> Sections()
    {
        var names = new List<string>(Groups);
        // Groups that devices name but Groups lacks are appended in device order, so every
        // device's group gets a section.
        foreach (var d in Devices) if (d.Group is { } g && !names.Contains(g)) names.Add(g);
        var sections = names.Select(n => ((string?)n, Devices.Where(d => d.Group == n).ToList())).ToList();
        var free = Devices.Where(d => d.Group is null || !names.Contains(d.Group)).ToList();
        // The null section appears for ungrouped devices, or alone when there are no groups. For
        // example, Groups [Home] with A in Home, B in Work and C ungrouped gives Home[A], Work[B],
        // null[C].
        if (free.Count > 0 || names.Count == 0) sections.Add((null, free));
        return sections;
    }

    public string? AddGroup(string name)
    {
        name = name.Trim();
        // Blank names return null, and an existing name is returned without saving.
        if (name.Length == 0) return null;
        if (!Groups.Contains(name)) { Groups.Add(name); Save(); }
        return name;
    }

    public void RenameGroup(string old, string name)
    {
        name = name.Trim();
        if (name.Length == 0 || name == old) return;
        var at = Groups.IndexOf(old);
        // If the new name already exists, the old entry is dropped and its devices merge into that
        // group. A group known only from devices is appended.
        if (Groups.Contains(name)) Groups.Remove(old); else if (at >= 0) Groups[at] = name; else Groups.Add(name);
        foreach (var d in Devices) if (d.Group == old) d.Group = name;
        // The folded state moves to the new name.
        if (CollapsedGroups.Remove(old) && !CollapsedGroups.Contains(name)) CollapsedGroups.Add(name);
        Save();
    }

    public void RemoveGroup(string name)
    {
        Groups.Remove(name);
        CollapsedGroups.Remove(name);
        foreach (var d in Devices) if (d.Group == name) d.Group = null;
        Save();
    }

    public void MoveDevice(SavedDevice device, string? group)
    {
        // Moving into an unknown group registers it; null ungroups the device.
        if (group != null && !Groups.Contains(group)) Groups.Add(group);
        device.Group = group;
        Save();
    }

    public void ToggleGroup(string group)
    {
        // Remove returns false when the group is absent, so the state flips.
        if (!CollapsedGroups.Remove(group)) CollapsedGroups.Add(group);
        Save();
    }

    // ---------- secrets, encrypted by DPAPI ----------

    public byte[]? TrustedKey(byte[] id)
    {
        var stored = Trusted.Find(t => t.Id == Convert.ToBase64String(id));
        // Returns null when the id is unknown or the key can't be decrypted.
        return stored == null ? null : Secret.Unprotect(stored.Key);
    }

    public AccessKey Grant(string peer)
    {
        // The id is 16 random bytes and the key 32.
        var access = new AccessKey(RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(32));
        Trusted.Add(new TrustedController { Id = Convert.ToBase64String(access.Id), Key = Secret.Protect(access.Key), Name = peer });
        Save();
        return access;
    }

    public void TrustedUsed(byte[] id, string peer)
    {
        var stored = Trusted.Find(t => t.Id == Convert.ToBase64String(id));
        if (stored == null) return;
        stored.LastUsed = DateTime.UtcNow;
        // An empty peer keeps the previous name.
        if (peer.Length > 0) stored.Name = peer;
        Save();
    }

    public AccessKey? AccessFor(string id)
    {
        var stored = Devices.Find(d => d.Id == Digits(id))?.Access;
        // The blob must decrypt to exactly 48 bytes, in the layout SaveAccess writes.
        if (stored == null || Secret.Unprotect(stored) is not { Length: 48 } all) return null;
        return new AccessKey(all[..16], all[16..]);
    }

    public void SaveAccess(string id, string peer, AccessKey access)
    {
        if (Devices.Find(d => d.Id == Digits(id)) == null) SaveDevice(id, peer);
        // SaveDevice refuses ids that aren't nine digits, so the lookup is repeated before use.
        if (Devices.Find(d => d.Id == Digits(id)) is not { } device) return;
        device.Access = Secret.Protect([.. access.Id, .. access.Key]);
        Save();
    }

    public void ForgetAccess(string id)
    {
        // Nothing is saved when there is no access to forget.
        if (Devices.Find(d => d.Id == Digits(id)) is not { Access: not null } device) return;
        device.Access = null;
        Save();
    }

    public void DeviceUsed(string id, string peer, string platform)
    {
        if (Devices.Find(d => d.Id == Digits(id)) is not { } device) return;
        device.LastUsed = DateTime.UtcNow;
        device.Platform = platform;
        // Only names still starting with the default name's prefix, in any supported language, are
        // replaced, so names the user chose are kept.
        if (peer.Length > 0 && Loc.Supported.Any(l => device.Name.StartsWith(Loc.In(l, "Appareil {0}").Replace("{0}", ""))))
            device.Name = peer;
        Save();
    }
}

/// <summary>Encrypts for the current Windows account, by DPAPI.</summary>
public static class Secret
{
    public static string Protect(byte[] data) =>
        Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
    public static byte[]? Unprotect(string stored)
    {
        // Bad Base64, or data that can't be decrypted for this account, gives null.
        try { return ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser); }
        catch { return null; }
    }
}
