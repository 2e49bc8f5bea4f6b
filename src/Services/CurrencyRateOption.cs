/*
 * Currency entry whose Label adds the symbol in parentheses only when Symbol is not blank.
 */
namespace BrisaRa.Desktop.Services;

public sealed record CurrencyRateOption(string Code, string Name, string? Symbol, decimal Rate)
{
    public string Label => string.IsNullOrWhiteSpace(Symbol) ? $"{Code} — {Name}" : $"{Code} — {Name} ({Symbol})";
}
