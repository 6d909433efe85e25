using Xunit;

// The program's state is process-wide (working directory, environment, files beside the
// executable), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneVik.Tests;

/// <summary>
/// A scratch folder that is the working directory, and so holds drivers/etc/hosts under Mono,
/// and the data home for account.json, until disposed.
/// </summary>
internal sealed class Scratch : IDisposable
{
    private readonly string _oldCwd = Environment.CurrentDirectory;

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "rennevik-" + Guid.NewGuid().ToString("N"));

    public string Hosts => Path.Combine(Dir, "drivers", "etc", "hosts");

    public Scratch(string hosts = "127.0.0.1 localhost\n")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Hosts)!);
        File.WriteAllText(Hosts, hosts);
        Environment.CurrentDirectory = Dir;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _oldCwd;
        Directory.Delete(Dir, true);
    }
}
