/*
 * Evaluates expressions and runs percentage-based price sums, sending each result through Record,
 * which rounds it, keeps it as Result, puts it first in an observable history and saves that
 * history as JSON. The constructor clamps the history limit before reloading saved entries, so
 * loading trims to the same size that recording does. The five memory slots are kept apart from
 * the history and are not saved by this class. Load and save failures are logged and swallowed.
 */
using System.IO;

namespace BrisaRa.Desktop.Calculator;

public sealed class CalculatorEngine
{
    private readonly int _historyLimit;
    public decimal Result { get; private set; }
    public decimal[] Memories { get; } = new decimal[5];
    public string[] MemoryNames { get; } = ["M1", "M2", "M3", "M4", "M5"];
    public System.Collections.ObjectModel.ObservableCollection<CalculationHistory> History { get; } = [];

    public CalculatorEngine(int historyLimit)
    {
        // Out-of-range limits are pulled into 10–5000: for example, 3 becomes 10 and 9000 becomes
        // 5000. This must run before LoadHistory, which reads the limit.
        _historyLimit = Math.Clamp(historyLimit, 10, 5000);
        LoadHistory();
    }

    public decimal Calculate(string expression) => Record(expression, ExpressionEvaluator.Evaluate(expression), "Standart işlem");

    /// <summary>
    /// 100 at 20% gives 120. ExcludeVat turns 120 back into 100, and ExtractVat returns the 20 of
    /// tax.
    /// </summary>
    public decimal AddVat(decimal value, decimal rate) => Record($"{value} + %{rate} KDV", value * (1 + rate / 100), "KDV ekleme");
    public decimal ExcludeVat(decimal value, decimal rate) => Record($"{value} / (1 + %{rate})", value / (1 + rate / 100), "KDV hariç tutar");
    public decimal ExtractVat(decimal value, decimal rate) => Record($"{value} KDV ayrıştır", value - value / (1 + rate / 100), "KDV tutarı");
    public decimal Discount(decimal value, decimal rate) => Record($"{value} - %{rate} iskonto", value * (1 - rate / 100), "İskonto");
    /// <summary>
    /// Treats rate as a share of the selling price: a cost of 80 at 20% gives 80 / 0.8 = 100.
    /// </summary>
    public decimal Margin(decimal cost, decimal rate) => Record($"{cost} maliyet / %{rate} marj", cost / (1 - rate / 100), "Satış fiyatı (marj)");
    public decimal ConvertCurrency(decimal value, decimal rate, string from, string to) => Record($"{value} {from} × {rate}", value * rate, $"{from} → {to}; manuel/servis kuru {rate}");
    public decimal Withholding(decimal value, decimal numerator, decimal denominator) => Record($"{value} × {numerator}/{denominator}", value * numerator / denominator, "Tevkifat");
    public decimal Stopaj(decimal value, decimal rate) => Record($"{value} × %{rate}", value * rate / 100, "Stopaj");
    /// <summary>
    /// Simple interest on a 365-day year: 1000 at 36% for 30 days gives 10800 / 365, which Record
    /// rounds to 29.589041.
    /// </summary>
    public decimal Interest(decimal value, decimal annualRate, int days) => Record($"{value} × %{annualRate} × {days}/365", value * annualRate / 100 * days / 365, "Basit faiz/vade farkı");
    public decimal CustomFunction(string expression, decimal result) => Record(expression, result, "Özel fonksiyon");

    public void MemoryAdd(int index, decimal value) => Memories[Validate(index)] += value;
    public void MemorySubtract(int index, decimal value) => Memories[Validate(index)] -= value;
    public void MemoryClear(int index) => Memories[Validate(index)] = 0;
    public void MemorySet(int index, decimal value) => Memories[Validate(index)] = value;
    public void ResetCurrent() => Result = 0;

    private decimal Record(string expression, decimal result, string detail)
    {
        // Rounds to six places with midpoints away from zero, and the stored history holds this
        // rounded value.
        Result = decimal.Round(result, 6, MidpointRounding.AwayFromZero);
        // Newest entries go first, so trimming from the end drops the oldest entries.
        History.Insert(0, new CalculationHistory(DateTimeOffset.Now, expression, Result, detail));
        while (History.Count > _historyLimit) History.RemoveAt(History.Count - 1);
        // Rewrites the whole file after every calculation.
        SaveHistory();
        return Result;
    }

    private void LoadHistory()
    {
        try
        {
            if (!File.Exists(Services.DesktopOptions.CalculationHistoryFile)) return;
            // The file is saved newest-first, so Take keeps the most recent entries.
            foreach (var item in (System.Text.Json.JsonSerializer.Deserialize<List<CalculationHistory>>(File.ReadAllText(Services.DesktopOptions.CalculationHistoryFile)) ?? []).Take(_historyLimit))
                History.Add(item);
        }
        catch (Exception ex) { Services.AppLog.Error(ex, "Hesap makinesi geçmişi yükleme"); }
    }

    private void SaveHistory()
    {
        try
        {
            Directory.CreateDirectory(Services.DesktopOptions.DataRoot);
            File.WriteAllText(Services.DesktopOptions.CalculationHistoryFile, System.Text.Json.JsonSerializer.Serialize(History));
        }
        catch (Exception ex) { Services.AppLog.Error(ex, "Hesap makinesi geçmişi kaydetme"); }
    }

    /// <summary>
    /// Only slots 0–4 exist, matching the five Memories.
    /// </summary>
    private static int Validate(int index) { if (index is < 0 or >= 5) throw new ArgumentOutOfRangeException(nameof(index)); return index; }
    /// <summary>
    /// Shows up to six decimals, matching the rounding in Record.
    /// </summary>
    public static string Format(decimal value) => value.ToString("0.######", System.Globalization.CultureInfo.CurrentCulture);
}
