/*
 * Maps key presses to commands. A command's gesture text is its saved override if one exists,
 * otherwise its default, and it is parsed with WPF's KeyGestureConverter. Find scans the command
 * catalog in order and returns the first command whose gesture has exactly the pressed key and
 * modifiers.
 */
using System.Windows.Input;
using BrisaRa.Desktop.Commands;

namespace BrisaRa.Desktop.Services;

public static class ShortcutService
{
    private static readonly KeyGestureConverter Converter = new();

    /// <summary>
    /// On rejected text, returns false and leaves gesture null, so callers must check the result
    /// first.
    /// </summary>
    public static bool TryParse(string text, out KeyGesture gesture)
    {
        try
        {
            gesture = (KeyGesture)Converter.ConvertFromInvariantString(text)!;
            return true;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException)
        {
            gesture = null!;
            return false;
        }
    }

    public static string Gesture(DesktopSettings settings, DesktopCommand command)
        => settings.Shortcuts.GetValueOrDefault(command.Id, command.DefaultGesture);

    /// <summary>
    /// Gestures are parsed again on every call, and entries that cannot be parsed are skipped, not
    /// reported.
    /// </summary>
    public static DesktopCommand? Find(DesktopSettings settings, Key key, ModifierKeys modifiers)
        => DesktopCommandCatalog.All.FirstOrDefault(command =>
            TryParse(Gesture(settings, command), out KeyGesture gesture)
            && gesture.Key == key && gesture.Modifiers == modifiers);
}
