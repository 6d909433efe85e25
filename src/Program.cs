/*
 * Loads the stored account profile and, when it has a Gmail or a device code, refreshes the
 * license and saves the result before opening the main window.
 */
namespace RenneVik.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var profile = AccountStore.Load();
        if (!string.IsNullOrWhiteSpace(profile.Gmail) || !string.IsNullOrWhiteSpace(profile.DeviceCode))
        {
            // If the refresh fails, the exception is ignored and the stored profile is used
            // unchanged.
            try
            {
                profile = AccountApi.RefreshLicense(profile);
                AccountStore.Save(profile);
            }
            catch { /* offline ok */ }
        }
        Application.Run(new MainForm(profile));
    }
}
