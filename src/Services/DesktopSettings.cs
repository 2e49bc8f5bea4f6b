/*
 * Stores user settings as JSON in settings.json under the data root: the web address, a calculator
 * function script and per-command shortcut overrides. Load returns defaults when the file is
 * missing, holds JSON null, or cannot be read or parsed, and logs those failures. Save writes
 * indented JSON and lets I/O errors reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace BrisaRa.Desktop.Services;

public sealed class DesktopSettings
{
    private static string SettingsFile => Path.Combine(DesktopOptions.DataRoot, "settings.json");

    public string WebAddress { get; set; } = "http://localhost:5080/";
    public string CustomCalculatorFunctionScript { get; set; } =
        "birimfiyat = 0,028\nadet = input\nen (mm) = input\nboy (mm) = input\n{sonuc} = adet * (en / 10) * (boy / 10) x birimfiyat\nreturn {sonuc}";
    /// <summary>
    /// Keyed by command Id; each value is gesture text that replaces that command's default
    /// gesture.
    /// </summary>
    public Dictionary<string, string> Shortcuts { get; set; } = [];

    public static DesktopSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
                return JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(SettingsFile)) ?? new();
        }
        catch (Exception ex) { AppLog.Error(ex, "Ayarları yükleme"); }
        // Also reached after a caught failure, so callers always get a usable instance.
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(DesktopOptions.DataRoot);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
