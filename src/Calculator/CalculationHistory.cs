/*
 * Immutable record of one evaluated expression with its time, decimal result and detail text.
 */
namespace BrisaRa.Desktop.Calculator;

public sealed record CalculationHistory(DateTimeOffset Time, string Expression, decimal Result, string Detail);
