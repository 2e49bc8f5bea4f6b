/*
 * Token string paired with the UTC time at which it expires.
 */
namespace BrisaRa.Desktop.Services;

public sealed record DesktopSearchToken(string Token, DateTimeOffset ExpiresUtc);
