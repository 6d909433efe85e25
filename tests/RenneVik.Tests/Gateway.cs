/*
 * An xUnit class fixture that runs stubs/gateway.py under python3, takes the base URL from the
 * first line the script prints, and sets RENNEVIK_GATEWAY_URL so AccountApi reaches it. Dispose
 * clears the variable and kills the process.
 */
using System.Diagnostics;

namespace RenneVik.Tests;

/// <summary>
/// Runs stubs/gateway.py on a free port and points RENNEVIK_GATEWAY_URL at it.
/// </summary>
public sealed class Gateway : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }

    public Gateway()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        string Script() => Path.Combine(dir.FullName, "stubs", "gateway.py");
        // Walks up from the test output folder until stubs/gateway.py appears; reaching the
        // filesystem root throws FileNotFoundException.
        while (!File.Exists(Script()))
            dir = dir.Parent ?? throw new FileNotFoundException("stubs/gateway.py");
        // Standard output is redirected so the constructor can block on its first line; ReadLine
        // returns null if the process ends before printing.
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{Script()}\" 0")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // The stand-in prints its address once it listens.
        BaseUrl = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("gateway did not start");
        // AccountApiTests restores this exact value after pointing it elsewhere.
        Environment.SetEnvironmentVariable("RENNEVIK_GATEWAY_URL", BaseUrl + "/api/gateway.php");
    }

    public void Dispose()
    {
        // The variable is cleared first so no later call reaches a killed process.
        Environment.SetEnvironmentVariable("RENNEVIK_GATEWAY_URL", null);
        _process.Kill();
        _process.Dispose();
    }
}
