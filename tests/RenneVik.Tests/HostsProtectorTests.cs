using RenneVik.Desktop;
using Xunit;

namespace RenneVik.Tests;

public sealed class HostsProtectorTests : IDisposable
{
    private const string Begin = "# === RENNEVIK BEGIN ===";
    private readonly Scratch _scratch = new();
    private readonly HostsProtector _protector = new();
    /// <summary>
    /// One path shared by all tests, so a leftover file would change which list Enable reads.
    /// </summary>
    private static readonly string External = Path.Combine(AppContext.BaseDirectory, "blocklist.txt");

    public void Dispose()
    {
        File.Delete(External);
        _scratch.Dispose();
    }

    private string Hosts => File.ReadAllText(_scratch.Hosts);

    /// <summary>
    /// Counts occurrences by splitting: Count("x#y#", "#") gives ["x","y",""], length 3, so 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

    [Fact]
    public void Enable_writes_the_embedded_list_once_and_Disable_keeps_user_lines()
    {
        using var stream = typeof(HostsProtector).Assembly.GetManifestResourceStream("RenneVik.blocklist.txt")!;
        // The count includes only entries preceded by a newline.
        var embedded = Count(new StreamReader(stream).ReadToEnd(), "\n0.0.0.0 ");
        Assert.False(_protector.IsActive());

        Assert.Equal(embedded, _protector.Enable());
        // The block goes after the existing content and one blank line.
        Assert.StartsWith("127.0.0.1 localhost" + Environment.NewLine + Environment.NewLine + Begin, Hosts);
        Assert.True(_protector.IsActive());

        // A second Enable must give the same count and still leave exactly one block.
        Assert.Equal(embedded, _protector.Enable());
        Assert.Equal(1, Count(Hosts, Begin));
        Assert.Equal(embedded, Count(Hosts, "0.0.0.0 "));

        _protector.Disable();
        Assert.False(_protector.IsActive());
        // Disable must leave only the user's line, ending in Environment.NewLine.
        Assert.Equal("127.0.0.1 localhost" + Environment.NewLine, Hosts);
    }

    [Fact]
    public void External_list_takes_precedence_and_is_normalised()
    {
        File.WriteAllText(External, string.Join("\n",
            "# comment", "0.0.0.0 Ads.Example.com.", "127.0.0.1 ads.example.com", "  tracker.example.net extra",
            "https://bad.example.org/x", "localhost"));

        Assert.Equal(2, _protector.Enable());
        var lines = Hosts.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("0.0.0.0 ")).ToArray();
        Assert.Equal(new[] { "0.0.0.0 ads.example.com", "0.0.0.0 tracker.example.net" }, lines);
    }

    [Fact]
    public void A_list_without_domains_throws_and_leaves_hosts_unchanged()
    {
        // No line gives a usable domain, so Enable must throw before touching the hosts file.
        File.WriteAllText(External, "# nothing\nlocalhost\n");
        var before = Hosts;

        Assert.Throws<InvalidOperationException>(() => _protector.Enable());
        Assert.Equal(before, Hosts);
    }
}
