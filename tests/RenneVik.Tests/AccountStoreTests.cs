/*
 * Checks that AccountStore writes account.json under the XDG_DATA_HOME set by Scratch and reads it
 * back unchanged, and that a missing or corrupt file gives a new profile instead of an error. Each
 * test gets its own Scratch, and xUnit's call to Dispose removes it, so no file carries over
 * between tests.
 */
using RenneVik.Desktop;
using Xunit;

namespace RenneVik.Tests;

public sealed class AccountStoreTests : IDisposable
{
    private readonly Scratch _scratch = new();

    public void Dispose() => _scratch.Dispose();

    /// <summary>
    /// Data home from Scratch, then RenneVik/account.json.
    /// </summary>
    private string AccountFile => Path.Combine(_scratch.Dir, "data", "RenneVik", "account.json");

    [Fact]
    public void Save_then_Load_gives_the_same_profile_and_fingerprint()
    {
        var saved = new AccountProfile { FullName = "Ana Lu", Gmail = "ana@gmail.com", SubscriptionActive = true, SubscriptionEndsAt = "2027-01-01" };
        AccountStore.Save(saved);

        var loaded = AccountStore.Load();
        Assert.True(File.Exists(AccountFile));
        // Saved had no fingerprint set, so Save must fill one in on the object it was passed.
        Assert.StartsWith("win-", saved.Fingerprint);
        Assert.Equal(saved.Fingerprint, loaded.Fingerprint);
        Assert.Equal(("Ana Lu", "ana@gmail.com", true, "2027-01-01"),
            (loaded.FullName, loaded.Gmail, loaded.SubscriptionActive, loaded.SubscriptionEndsAt));
    }

    [Fact]
    public void A_missing_or_unreadable_file_gives_a_fresh_profile()
    {
        Assert.StartsWith("win-", AccountStore.Load().Fingerprint);

        Directory.CreateDirectory(Path.GetDirectoryName(AccountFile)!);
        // Malformed JSON must not throw; Load falls back to a profile with an empty Gmail and a
        // new fingerprint.
        File.WriteAllText(AccountFile, "{ not json");
        var fresh = AccountStore.Load();
        Assert.Equal("", fresh.Gmail);
        Assert.StartsWith("win-", fresh.Fingerprint);
    }
}
