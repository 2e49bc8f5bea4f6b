/*
 * Holds the desktop app's storage paths, all under a per-user local application data folder, and
 * the web address, which is read once from saved settings.
 */
using System.IO;

namespace BrisaRa.Desktop.Services;

public static class DesktopOptions
{
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrisaRa", "Desktop");
    public static string CalculationHistoryFile => Path.Combine(DataRoot, "calculation-history.json");
    public static string WebViewData => Path.Combine(DataRoot, "WebView2");
    /// <summary>
    /// Set during type initialization, so a later change to the saved address takes effect only
    /// after a restart. DataRoot must stay declared above this line, because Load reads it while
    /// this initializer runs.
    /// </summary>
    public static Uri WebAddress { get; } = new(DesktopSettings.Load().WebAddress);

    public static bool IsWebAddress(Uri uri)
        => uri.Scheme is "http" or "https"
            && uri.Host.Equals(WebAddress.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == WebAddress.Port;

    public static Uri RouteAddress(string route)
        => new(WebAddress, route.Replace("/{package}", string.Empty, StringComparison.OrdinalIgnoreCase));
}
