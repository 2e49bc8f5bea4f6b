using System.IO;
using BrisaRa.Desktop.Commands;
using BrisaRa.Desktop.Services;

namespace BrisaRa.Desktop.Tests;

public class DesktopOptionsTests
{
    [Fact]
    public void OnlyTheWebAppsOwnAddressesAreAllowed()
    {
        Uri web = DesktopOptions.WebAddress;
        Assert.True(DesktopOptions.IsWebAddress(new Uri(web, "/app/sales/invoice")));
        Assert.False(DesktopOptions.IsWebAddress(new Uri("https://example.com/app/sales/invoice")));
        Assert.False(DesktopOptions.IsWebAddress(new UriBuilder(web) { Port = web.Port + 1 }.Uri));
        Assert.False(DesktopOptions.IsWebAddress(new Uri("mailto:muhasebe@example.com")));
    }

    [Fact]
    public void CatalogIdsAreUniqueAndEveryRouteOpensOnTheWebAddress()
    {
        Assert.Equal(DesktopCommandCatalog.All.Count, DesktopCommandCatalog.All.Select(x => x.Id).Distinct().Count());
        foreach (DesktopCommand command in DesktopCommandCatalog.All.Where(x => x.Route is not null))
        {
            Uri address = DesktopOptions.RouteAddress(command.Route!);
            Assert.True(DesktopOptions.IsWebAddress(address), command.Id);
            Assert.DoesNotContain("{package}", address.OriginalString, StringComparison.OrdinalIgnoreCase);
        }
        Assert.Equal("/app/sales/invoice/add", DesktopOptions.RouteAddress("/app/{package}/sales/invoice/add").AbsolutePath);
    }

    [Fact]
    public void SettingsAreSavedAndLoadedAndAnUnreadableFileGivesTheDefaults()
    {
        string file = Path.Combine(DesktopOptions.DataRoot, "settings.json");
        DesktopSettings original = DesktopSettings.Load();
        try
        {
            DesktopSettings settings = DesktopSettings.Load();
            settings.CustomCalculatorFunctionScript = "tutar = input\nreturn tutar * 2";
            settings.Shortcuts = new() { ["invoice.sales"] = "Ctrl+Shift+Y" };
            settings.Save();

            DesktopSettings loaded = DesktopSettings.Load();
            Assert.Equal(settings.CustomCalculatorFunctionScript, loaded.CustomCalculatorFunctionScript);
            Assert.Equal("Ctrl+Shift+Y", Assert.Single(loaded.Shortcuts, x => x.Key == "invoice.sales").Value);

            File.WriteAllText(file, "{ bozuk");
            DesktopSettings defaults = DesktopSettings.Load();
            Assert.Equal(new DesktopSettings().CustomCalculatorFunctionScript, defaults.CustomCalculatorFunctionScript);
            Assert.Empty(defaults.Shortcuts);
        }
        finally
        {
            original.Save();
        }
    }
}
