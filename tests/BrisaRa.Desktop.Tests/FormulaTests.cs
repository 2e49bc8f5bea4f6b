using BrisaRa.Desktop.Calculator;
using BrisaRa.Desktop.Services;

namespace BrisaRa.Desktop.Tests;

public class FormulaTests
{
    [Theory]
    [InlineData("(2+3")]
    [InlineData("2+3)")]
    [InlineData("2a")]
    [InlineData("2+")]
    public void MalformedExpressionsAreRefused(string expression)
        => Assert.Throws<FormatException>(() => ExpressionEvaluator.Evaluate(expression));

    [Fact]
    public void DivisionByZeroIsRefused()
        => Assert.Throws<DivideByZeroException>(() => ExpressionEvaluator.Evaluate("5/(2-2)"));

    [Fact]
    public void TheDefaultCustomFunctionAsksForItsInputsInOrder()
    {
        var inputs = new Queue<decimal>([2m, 100m, 200m]);
        var labels = new List<string>();
        decimal result = CustomFormulaEngine.Execute(new DesktopSettings().CustomCalculatorFunctionScript, label =>
        {
            labels.Add(label);
            return inputs.Dequeue();
        });
        Assert.Equal(11.2m, result);
        Assert.Equal(["adet", "en (mm)", "boy (mm)"], labels);
        Assert.Equal(10m, CustomFormulaEngine.Execute("Satış tutarı {tutar} = input\nreturn {tutar} * 2", _ => 5m));
    }

    [Theory]
    [InlineData("tutar = 5")]
    [InlineData("tutar = fiyat * 2\nreturn tutar")]
    [InlineData("tutar 5\nreturn tutar")]
    public void InvalidCustomFunctionsAreRefused(string script)
        => Assert.Throws<FormatException>(() => CustomFormulaEngine.Validate(script));
}
