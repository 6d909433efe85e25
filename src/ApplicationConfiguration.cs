namespace RenneVik.Desktop;

/// <summary>
/// Stands in for the class that newer .NET generates for Program.Main.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
