using BrisaRa.Desktop.Calculator;
using BrisaRa.Desktop.Services;

namespace BrisaRa.Desktop.Tests;

// Every CalculatorEngine writes the one history file, so all of its tests stay in this class.
public class CalculatorEngineTests
{
    [Fact]
    public void StandardCalculationKeepsPrecedenceAndIsRecordedFirst()
    {
        var engine = new CalculatorEngine(10);
        Assert.Equal(14m, engine.Calculate("2+3*4"));
        Assert.Equal(20m, engine.Calculate("(2+3)*4"));
        Assert.Equal(-1m, engine.Calculate("-5+12/3"));
        Assert.Equal(3.75m, engine.Calculate("1,5*2,5"));
        Assert.Equal(new CalculationHistory(engine.History[0].Time, "1,5*2,5", 3.75m, "Standart işlem"), engine.History[0]);
        Assert.Equal(3.75m, engine.Result);
    }

    [Fact]
    public void AccountingFunctions()
    {
        var engine = new CalculatorEngine(10);
        Assert.Equal(120m, engine.AddVat(100, 20));
        Assert.Equal(100m, engine.ExcludeVat(120, 20));
        Assert.Equal(20m, engine.ExtractVat(120, 20));
        Assert.Equal(90m, engine.Discount(100, 10));
        Assert.Equal(100m, engine.Margin(80, 20));
        Assert.Equal(500m, engine.Withholding(1000, 5, 10));
        Assert.Equal(200m, engine.Stopaj(1000, 20));
        Assert.Equal(30m, engine.Interest(1000, 36.5m, 30));
        Assert.Equal("Basit faiz/vade farkı", engine.History[0].Detail);
    }

    [Fact]
    public void MemoriesAddSubtractSetAndClearOnlyM1ToM5()
    {
        var engine = new CalculatorEngine(10);
        engine.MemoryAdd(0, 50);
        engine.MemorySubtract(0, 5);
        engine.MemorySet(4, 7);
        Assert.Equal([45m, 0m, 0m, 0m, 7m], engine.Memories);
        engine.MemoryClear(0);
        Assert.Equal(0m, engine.Memories[0]);
        Assert.Throws<ArgumentOutOfRangeException>(() => engine.MemoryAdd(5, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => engine.MemorySet(-1, 1));
    }

    [Fact]
    public void ANewEngineLoadsTheSavedHistoryNewestFirstWithinItsLimit()
    {
        var engine = new CalculatorEngine(10);
        for (int i = 1; i <= 12; i++)
            engine.Calculate($"{i}+1000");

        var reloaded = new CalculatorEngine(10);
        Assert.Equal(10, reloaded.History.Count);
        Assert.Equal(engine.History.Select(x => x.Expression), reloaded.History.Select(x => x.Expression));
        Assert.Equal("12+1000", reloaded.History[0].Expression);
    }

    [Fact]
    public void CurrencyRatesAreReadFromTheWebAppAndConvert()
    {
        var bare = WebViewRuntime.ParseCurrencyRates("""[{"code":"USD","name":"ABD Doları","symbol":"$","rate":40.25},{"name":"Kodsuz","rate":2},{"code":"GBP","rate":0}]""");
        Assert.Equal(new CurrencyRateOption("USD", "ABD Doları", "$", 40.25m), Assert.Single(bare));

        var wrapped = WebViewRuntime.ParseCurrencyRates("""{"data":[{"Code":"EUR","Name":"Euro","Symbol":null,"Rate":"47,50"},{"code":"CHF","rate":"-1"}]}""");
        CurrencyRateOption euro = Assert.Single(wrapped);
        Assert.Equal(new CurrencyRateOption("EUR", "Euro", null, 47.50m), euro);

        Assert.Throws<InvalidOperationException>(() => WebViewRuntime.ParseCurrencyRates("{}"));

        var engine = new CalculatorEngine(10);
        Assert.Equal(475m, engine.ConvertCurrency(10, euro.Rate, euro.Code, "TL"));
        Assert.StartsWith("EUR → TL", engine.History[0].Detail);
    }
}
