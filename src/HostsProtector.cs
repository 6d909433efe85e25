/*
 * Keeps a marked block in the Windows hosts file that points each domain from a blocklist at
 * 0.0.0.0. Enable loads the list from blocklist.txt beside the executable, or else from an
 * embedded resource. It removes any earlier block, appends a fresh sorted block, and flushes the
 * DNS cache. Disable removes the block. IsActive only looks for the begin marker. Enable and
 * Disable both go through StripBlock, so enabling again replaces the block instead of adding a
 * second one.
 */
using System.Diagnostics;
using System.Text;

namespace RenneVik.Desktop;

/// <summary>
/// Filtre les domaines pub au niveau du fichier hosts de Windows.
/// </summary>
internal sealed class HostsProtector
{
    private const string MarkerBegin = "# === RENNEVIK BEGIN ===";
    private const string MarkerEnd = "# === RENNEVIK END ===";

    private static string HostsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    public bool IsActive()
    {
        // Any read failure, such as a missing file or denied access, counts as inactive, so
        // callers like the paint handler never see an exception.
        try
        {
            return File.ReadAllText(HostsPath, Encoding.UTF8).Contains(MarkerBegin, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    public int Enable()
    {
        var domains = LoadBlocklist();
        // An empty set means the list was missing, unreadable or had no usable hosts, and the
        // hosts file is left untouched.
        if (domains.Count == 0)
            throw new InvalidOperationException("Liste de blocage vide ou introuvable.");

        var existing = File.Exists(HostsPath) ? File.ReadAllText(HostsPath, Encoding.UTF8) : string.Empty;
        existing = StripBlock(existing).TrimEnd() + Environment.NewLine + Environment.NewLine;

        var block = new StringBuilder();
        block.AppendLine(MarkerBegin);
        block.AppendLine("# RenneVik — domaines publicitaires (ne pas éditer à la main)");
        foreach (var d in domains.OrderBy(x => x, StringComparer.Ordinal))
            block.Append("0.0.0.0 ").AppendLine(d);
        block.AppendLine(MarkerEnd);

        // The whole file is rewritten, with no BOM because of UTF8Encoding(false). If writing is
        // denied this throws, and the count is not returned.
        File.WriteAllText(HostsPath, existing + block, new UTF8Encoding(false));
        FlushDns();
        return domains.Count;
    }

    public void Disable()
    {
        if (!File.Exists(HostsPath)) return;
        var content = File.ReadAllText(HostsPath, Encoding.UTF8);
        if (!content.Contains(MarkerBegin, StringComparison.Ordinal)) return;
        // Ends the file with a single newline after the block is removed.
        var cleaned = StripBlock(content).TrimEnd() + Environment.NewLine;
        File.WriteAllText(HostsPath, cleaned, new UTF8Encoding(false));
        FlushDns();
    }

    /// <summary>
    /// Cuts from the begin marker through the end marker and any CR/LF characters that directly
    /// follow it. Text before the block keeps its own trailing newline, so
    /// "a\r\n&lt;block&gt;\r\nb" becomes "a\r\nb".
    /// </summary>
    private static string StripBlock(string content)
    {
        var begin = content.IndexOf(MarkerBegin, StringComparison.Ordinal);
        if (begin < 0) return content;
        var end = content.IndexOf(MarkerEnd, begin, StringComparison.Ordinal);
        // If there is no end marker, everything from the begin marker to the end of the file is
        // dropped.
        if (end < 0) return content[..begin];
        end += MarkerEnd.Length;
        while (end < content.Length && (content[end] == '\r' || content[end] == '\n')) end++;
        return content[..begin] + content[end..];
    }

    private static HashSet<string> LoadBlocklist()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in ReadBlocklistLines())
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.Contains('/'))
                continue;
            if (trimmed.StartsWith("0.0.0.0 ", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed[8..].Trim();
            else if (trimmed.StartsWith("127.0.0.1 ", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed[10..].Trim();
            var host = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            // Tokens without a dot, such as "localhost", are not blocked.
            if (string.IsNullOrWhiteSpace(host) || !host.Contains('.')) continue;
            set.Add(host.Trim().TrimEnd('.').ToLowerInvariant());
        }
        return set;
    }

    private static IEnumerable<string> ReadBlocklistLines()
    {
        var external = Path.Combine(AppContext.BaseDirectory, "blocklist.txt");
        // An external file takes priority over the embedded resource. File.ReadLines reads it
        // lazily while Enable enumerates it.
        if (File.Exists(external))
            return File.ReadLines(external);

        var asm = typeof(HostsProtector).Assembly;
        using var stream = asm.GetManifestResourceStream("RenneVik.blocklist.txt");
        if (stream is null) return Array.Empty<string>();
        using var reader = new StreamReader(stream);
        // The resource is copied into a list because the stream and reader are disposed when this
        // method returns, so a lazy sequence could not read from them afterwards.
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }

    private static void FlushDns()
    {
        try
        {
            var p = new ProcessStartInfo
            {
                FileName = "ipconfig",
                Arguments = "/flushdns",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // Waits at most 5 seconds, and failures are ignored because hosts has already been
            // written.
            // Disposed so the process handle is released at once rather than at finalization.
            using var flush = Process.Start(p);
            flush?.WaitForExit(5000);
        }
        catch { /* best-effort */ }
    }
}
