/*
 * Runs a line-based formula script in which each line is either "label = expression" or "return
 * expression". Execute walks the lines in order and keeps assigned values in a case-insensitive
 * table, so later expressions can use earlier names. Lines whose expression is "input" get their
 * value from the caller. Evaluate puts known values into the expression text and passes it to
 * ExpressionEvaluator.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrisaRa.Desktop.Calculator;

public static partial class CustomFormulaEngine
{
    public static decimal Execute(string script, Func<string, decimal> inputProvider)
    {
        var values = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        string? result = null;
        foreach (var raw in Lines(script))
        {
            var line = raw.Trim();
            // The last return line wins, and it is evaluated after all assignments, so it may use
            // names defined below it.
            if (line.StartsWith("return ", StringComparison.OrdinalIgnoreCase))
            {
                result = line[7..].Trim();
                continue;
            }

            var match = AssignmentPattern().Match(line);
            if (!match.Success) throw new FormatException($"Geçersiz satır: {line}");
            var label = match.Groups["label"].Value.Trim();
            var braced = BracedIdentifierPattern().Match(label);
            // Unbraced labels keep only their first identifier, so "Brüt Maaş" is stored as
            // "Brüt", while inputProvider still receives the full label.
            var idMatch = braced.Success ? braced.Groups[1] : IdentifierPattern().Match(Unwrap(label));
            if (!idMatch.Success) throw new FormatException($"Geçersiz değişken: {label}");
            var id = idMatch.Value;
            var expression = match.Groups["expression"].Value.Trim();
            // Reassigning a name overwrites its earlier value.
            values[id] = expression.Equals("input", StringComparison.OrdinalIgnoreCase)
                ? inputProvider(label)
                : Evaluate(expression, values);
        }
        if (string.IsNullOrWhiteSpace(result)) throw new FormatException("Formülde return satırı bulunamadı.");
        return Evaluate(result, values);
    }

    public static void Validate(string script)
    {
        var inputIndex = 0;
        // Inputs receive 1, 2, 3… in order, so parsing and name lookup run without real data.
        Execute(script, _ => ++inputIndex);
    }

    public static string GetReturnExpression(string script)
        => Lines(script).Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("return ", StringComparison.OrdinalIgnoreCase))?[7..].Trim() ?? "sonuc";

    private static decimal Evaluate(string expression, IReadOnlyDictionary<string, decimal> values)
    {
        var normalized = expression.Replace('×', '*');
        // This must come before identifier substitution, or "a x b" would look up x as a variable
        // instead of becoming "a * b".
        normalized = StandaloneXPattern().Replace(normalized, "*");
        normalized = BracedIdentifierPattern().Replace(normalized, match => match.Groups[1].Value);
        normalized = IdentifierPattern().Replace(normalized, match =>
        {
            if (!values.TryGetValue(match.Value, out var value))
                throw new FormatException($"Tanımsız değişken: {match.Value}");
            // Invariant culture keeps the decimal point a dot, so 1.5 never becomes "1,5".
            return value.ToString(CultureInfo.InvariantCulture);
        });
        return ExpressionEvaluator.Evaluate(normalized);
    }

    private static IEnumerable<string> Lines(string script)
        => (script ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x) && !x.TrimStart().StartsWith('#'));

    private static string Unwrap(string value) => value.Trim().TrimStart('{').TrimEnd('}').Trim();

    /// <summary>
    /// The lazy label splits at the first '='.
    /// </summary>
    [GeneratedRegex(@"^(?<label>.+?)\s*=\s*(?<expression>.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex AssignmentPattern();
    [GeneratedRegex(@"[\p{L}_][\p{L}\p{N}_]*", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierPattern();
    [GeneratedRegex(@"\{([\p{L}_][\p{L}\p{N}_]*)\}", RegexOptions.CultureInvariant)]
    private static partial Regex BracedIdentifierPattern();
    [GeneratedRegex(@"(?<![\p{L}\p{N}_])[xX](?![\p{L}\p{N}_])", RegexOptions.CultureInvariant)]
    private static partial Regex StandaloneXPattern();
}
