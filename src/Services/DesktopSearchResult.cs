namespace BrisaRa.Desktop.Services;

public sealed record DesktopSearchResult(string Title, string Subtitle, string Detail, string Route);
