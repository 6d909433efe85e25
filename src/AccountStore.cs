/*
 * Stores the profile as indented JSON in a RenneVik folder under local application data, and gives
 * every profile it returns or writes a fingerprint. Load returns a fresh profile instead of
 * failing when the file is missing, unreadable or invalid. That fresh profile is not written to
 * disk until Save.
 */
using System.Text.Json;

namespace RenneVik.Desktop;

internal static class AccountStore
{
    private static string StoreDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenneVik");

    private static string StorePath => Path.Combine(StoreDir, "account.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static AccountProfile Load()
    {
        try
        {
            // Without a file, the fingerprint is built on a throwaway profile. If the machine ID
            // can't be read, each such Load yields a different random one until a Save stores it.
            if (!File.Exists(StorePath))
                return new AccountProfile { Fingerprint = EnsureFingerprint(new AccountProfile()) };
            // A JSON null document deserializes to null and falls back to an empty profile.
            var profile = JsonSerializer.Deserialize<AccountProfile>(File.ReadAllText(StorePath)) ?? new AccountProfile();
            profile.Fingerprint = EnsureFingerprint(profile);
            return profile;
        }
        catch
        {
            return new AccountProfile { Fingerprint = EnsureFingerprint(new AccountProfile()) };
        }
    }

    public static void Save(AccountProfile profile)
    {
        // The folder is created on demand. Write failures are not caught and reach the caller,
        // which in the form shows them as an error.
        Directory.CreateDirectory(StoreDir);
        profile.Fingerprint = EnsureFingerprint(profile);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(profile, JsonOpts));
    }

    /// <summary>
    /// An existing fingerprint is kept as is. Otherwise the Windows MachineGuid registry value is
    /// used, falling back to a random 32-hex-digit GUID. The result, prefixed "win-", is written
    /// back onto profile as well as returned.
    /// </summary>
    private static string EnsureFingerprint(AccountProfile profile)
    {
        if (!string.IsNullOrWhiteSpace(profile.Fingerprint))
            return profile.Fingerprint;

        var id = Guid.NewGuid().ToString("N");
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var machine = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(machine))
                id = machine;
        }
        catch
        {
            // ignore
        }

        profile.Fingerprint = $"win-{id}";
        return profile.Fingerprint;
    }
}
