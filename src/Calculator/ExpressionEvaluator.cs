/*
 * Evaluates an infix arithmetic string of decimals, + - * / and parentheses into a decimal.
 * Tokenize splits the text into number, operator and parenthesis tokens. Evaluate keeps a value
 * stack and an operator stack and reduces through Apply, which replaces the top two values with
 * their result.
 */
using System.Globalization;

namespace BrisaRa.Desktop.Calculator;

public static class ExpressionEvaluator
{
    public static decimal Evaluate(string expression)
    {
        // Commas become dots so "1,5" parses as 1.5 under the invariant culture.
        var tokens = Tokenize(expression.Replace(',', '.'));
        var values = new Stack<decimal>();
        var ops = new Stack<char>();
        foreach (var token in tokens)
        {
            if (decimal.TryParse(token, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
            {
                values.Push(number);
                continue;
            }

            if (token == "(") ops.Push('(');
            else if (token == ")")
            {
                while (ops.Count > 0 && ops.Peek() != '(') Apply(values, ops.Pop());
                if (ops.Count == 0) throw new FormatException("Parantezler eşleşmiyor.");
                ops.Pop();
            }
            else
            {
                var op = token[0];
                while (ops.Count > 0 && Precedence(ops.Peek()) >= Precedence(op)) Apply(values, ops.Pop());
                ops.Push(op);
            }
        }

        while (ops.Count > 0) Apply(values, ops.Pop());
        // Input such as "2 3" leaves two values and fails here.
        if (values.Count != 1) throw new FormatException("İşlem tamamlanamadı.");
        return values.Pop();
    }

    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var number = "";
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (char.IsWhiteSpace(ch)) continue;
            var previous = text[..index].TrimEnd();
            // A '-' at the start or after an operator or '(' is read as a sign, so "3*-2"
            // tokenizes as 3, *, -2.
            var unary = ch == '-' && (previous.Length == 0 || "+-*/(".Contains(previous[^1]));
            if (char.IsDigit(ch) || ch == '.' || unary)
            {
                number += ch;
                continue;
            }

            if (number.Length > 0)
            {
                tokens.Add(number);
                number = "";
            }

            if (!"+-*/()".Contains(ch)) throw new FormatException($"Desteklenmeyen karakter: {ch}");
            tokens.Add(ch.ToString());
        }
        if (number.Length > 0) tokens.Add(number);
        return tokens;
    }

    /// <summary>
    /// '(' gets 0, so operator reduction stops at an open parenthesis.
    /// </summary>
    private static int Precedence(char op) => op is '*' or '/' ? 2 : op is '+' or '-' ? 1 : 0;

    private static void Apply(Stack<decimal> values, char op)
    {
        if (values.Count < 2) throw new FormatException("Eksik değer.");
        // The right operand is popped first, which keeps a-b and a/b in order.
        var b = values.Pop();
        var a = values.Pop();
        values.Push(op switch
        {
            '+' => a + b,
            '-' => a - b,
            '*' => a * b,
            '/' when b != 0 => a / b,
            '/' => throw new DivideByZeroException(),
            _ => throw new FormatException()
        });
    }
}
