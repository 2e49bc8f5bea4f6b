// Stand-in for the BrisaRa web server, which can't be had here. It serves only what BrisaRa Desktop
// calls: currency rates and search from data.json, and a plain page for every other address.
using System.Globalization;
using System.Net;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = JsonSerializer.Deserialize<StandInData>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var turkish = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;

app.MapGet("/api/desktop/currency-rates", () => data.CurrencyRates);

app.MapGet("/api/desktop/search", (string? category, string? q) =>
{
    if (string.IsNullOrWhiteSpace(q))
        return Results.BadRequest(new { message = "Aranacak metni yazın." });
    bool Contains(string text) => turkish.IndexOf(text, q.Trim(), CompareOptions.IgnoreCase) >= 0;
    return Results.Ok(data.Records
        .Where(x => string.IsNullOrWhiteSpace(category) || x.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
        .Where(x => Contains(x.Title) || Contains(x.Subtitle) || Contains(x.Detail))
        .Select(x => new { x.Title, x.Subtitle, x.Detail, x.Route }));
});

app.MapGet("/{**path}", (HttpContext context) => Results.Content($$"""
    <!doctype html>
    <html lang="tr">
    <head><meta charset="utf-8"><title>BrisaRa (deneme sunucusu)</title></head>
    <body style="font-family: sans-serif">
      <p>BrisaRa web sunucusunun yerine geçen deneme sunucusu</p>
      <h1>{{WebUtility.HtmlEncode(context.Request.Path + context.Request.QueryString)}}</h1>
      <input id="field" placeholder="Aktif alan">
      <h2>Masaüstü komutları</h2>
      <ul id="commands"></ul>
      <script>
        window.addEventListener('brisara:desktop-command', event => {
          const item = document.createElement('li');
          item.textContent = event.detail.command + ' ' + JSON.stringify(event.detail.context ?? null);
          document.getElementById('commands').append(item);
        });
      </script>
    </body>
    </html>
    """, "text/html; charset=utf-8"));

app.Run();

record StandInData(List<CurrencyRate> CurrencyRates, List<SearchRecord> Records);
record CurrencyRate(string Code, string Name, string? Symbol, decimal Rate);
record SearchRecord(string Category, string Title, string Subtitle, string Detail, string Route);
