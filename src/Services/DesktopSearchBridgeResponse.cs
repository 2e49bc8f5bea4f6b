/*
 * Outcome record: an Ok flag with optional data or error text.
 */
namespace BrisaRa.Desktop.Services;

public sealed record DesktopSearchBridgeResponse(bool Ok, string? Data, string? Error);
