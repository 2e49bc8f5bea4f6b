/*
 * Immutable command entry; ShortcutService matches its Id against saved shortcut overrides.
 */
namespace BrisaRa.Desktop.Commands;

public sealed record DesktopCommand(string Id, string Title, string Category, string DefaultGesture, string? Route, string? Action);
