/*
 * Runs a fixed sequence of checks on the expression evaluator, custom formula engine, WebView JSON
 * helpers, calculator engine and command catalog. Each check goes through Assert, which throws on
 * the first failure, so the pass message prints only when every earlier check holds.
 */
using BrisaRa.Desktop.Calculator;
using BrisaRa.Desktop.Commands;
using BrisaRa.Desktop.Services;
using System.Text.Json;
namespace BrisaRa.Desktop;
internal static class DesktopSelfTest
{
    public static void Run()
    {
        Assert(ExpressionEvaluator.Evaluate("2+3*4") == 14m, "operator precedence");
        Assert(ExpressionEvaluator.Evaluate("(2+3)*4") == 20m, "parentheses");
        // Expects -5 + (12/3) = -1, so the leading minus applies to 5 alone and division is done
        // before addition.
        Assert(ExpressionEvaluator.Evaluate("-5+12/3") == -1m, "unary minus");
        var customFormula = "birimfiyat = 0,028\nadet = input\nen (mm) = input\nboy (mm) = input\n{sonuc} = adet * (en / 10) * (boy / 10) x birimfiyat\nreturn {sonuc}";
        // Inputs are dequeued in order for adet, en and boy: 2 * (100/10) * (200/10) * 0,028 = 2 *
        // 10 * 20 * 0.028 = 11.2. A fourth input request would make Dequeue throw on the empty
        // queue.
        var customInputs = new Queue<decimal>([2m, 100m, 200m]);
        Assert(CustomFormulaEngine.Execute(customFormula, _ => customInputs.Dequeue()) == 11.2m, "custom formula");
        var currencyNumeric = WebViewRuntime.ParseCurrencyRates("""[{"code":"USD","name":"Dolar","symbol":"$","rate":40.25}]""");
        Assert(currencyNumeric.Count == 1 && currencyNumeric[0].Rate == 40.25m, "currency numeric JSON");
        // Covers the object form with the list under "data", PascalCase keys, and a rate given as
        // the string "47,50" that must come back as 47.50.
        var currencyWrapped = WebViewRuntime.ParseCurrencyRates("""{"data":[{"Code":"EUR","Name":"Euro","Rate":"47,50"}]}""");
        Assert(currencyWrapped.Count == 1 && currencyWrapped[0].Rate == 47.50m, "currency wrapped/string JSON");
        Assert(WebViewRuntime.NormalizeScriptJson("""[{"title":"Şafak","subtitle":"120.01","detail":"İstanbul","route":"/app/{package}/customer/detail/1"}]""") == @"[{""title"":""Şafak"",""subtitle"":""120.01"",""detail"":""İstanbul"",""route"":""/app/{package}/customer/detail/1""}]", "search direct script JSON");
        // Serializes the same array into a JSON string literal, so NormalizeScriptJson must unwrap
        // one level of encoding and return the identical text.
        Assert(WebViewRuntime.NormalizeScriptJson(JsonSerializer.Serialize("""[{"title":"Şafak","subtitle":"120.01","detail":"İstanbul","route":"/app/{package}/customer/detail/1"}]""")) == @"[{""title"":""Şafak"",""subtitle"":""120.01"",""detail"":""İstanbul"",""route"":""/app/{package}/customer/detail/1""}]", "search encoded script JSON");
        Assert(WebViewRuntime.ParseSearchResults("""[{"title":"Şafak","subtitle":"120.01","detail":"İstanbul","route":"/app/{package}/customer/detail/1"}]""").Single().Title == "Şafak", "search result JSON");
        Assert(WebViewRuntime.ParseSearchResults("""{"data":[{"title":"Dijital","subtitle":"120.02","detail":"Cari","route":"/app/{package}/customer/detail/2"}]}""").Single().Title == "Dijital", "search wrapped JSON");
        CalculatorEngine engine = new(10);
        // With rate 20: 100 * 1.2 = 120, 120 / 1.2 = 100, and the VAT within 120 is 120 - 100 =
        // 20.
        Assert(engine.AddVat(100, 20) == 120, "VAT add");
        Assert(engine.ExcludeVat(120, 20) == 100, "VAT exclude");
        Assert(engine.ExtractVat(120, 20) == 20, "VAT extract");
        Assert(engine.Discount(100, 10) == 90, "discount");
        Assert(engine.ConvertCurrency(10, 42, "EUR", "TL") == 420, "currency");
        // Slot 0 gets +50 then -5, leaving 45.
        engine.MemoryAdd(0, 50);
        engine.MemorySubtract(0, 5);
        Assert(engine.Memories[0] == 45, "memory");
        // Any duplicate Id shrinks the distinct count below the full count and fails this check.
        Assert(DesktopCommandCatalog.All.Select(x => x.Id).Distinct().Count() == DesktopCommandCatalog.All.Count, "unique commands");
        foreach (var item in DesktopCommandCatalog.All)
            Assert(ShortcutService.TryParse(item.DefaultGesture, out _), "gesture " + item.Id);
        Assert(DesktopCommandCatalog.All.Single(x => x.Id == "search.global").DefaultGesture == "Ctrl+F", "global search shortcut");
        Assert(DesktopCommandCatalog.All.Single(x => x.Id == "invoice.sales").DefaultGesture == "Ctrl+Shift+F", "sales invoice shortcut");
        Assert(DesktopCommandCatalog.All.Single(x => x.Id == "invoice.purchase").DefaultGesture == "Ctrl+Alt+F", "purchase invoice shortcut");
        // Calls only string.Replace: dropping "/{package}" case-insensitively turns the route into
        // "/app/sales/invoice/view/id".
        Assert("/app/{package}/sales/invoice/view/id".Replace("/{package}", string.Empty, StringComparison.OrdinalIgnoreCase) == "/app/sales/invoice/view/id", "shared AI document route");
        Console.WriteLine("BrisaRa Desktop self-test: PASS");
    }

    private static void Assert(bool value, string name)
    {
        if (!value)
            throw new InvalidOperationException("Self-test failed: " + name);
    }
}
