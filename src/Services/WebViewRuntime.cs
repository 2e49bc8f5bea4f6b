using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrisaRa.Desktop.Services;

/// <summary>
/// Hosts the app's WebView2 controls. It shares one browser environment between them and wires each
/// control's navigation, popup, key, crash and message handling. It also carries a page-side bridge
/// that lets search requests posted from the host be answered through the page's own
/// cookie-authenticated fetch.
/// </summary>
public sealed class WebViewRuntime
{
    /// <summary>
    /// Lets only one caller at a time check and create the shared environment, so concurrent
    /// InitializeAsync calls end up with a single environment instead of racing to create several.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Shared by every control initialized here; RecreateAsync sets it back to null so the next
    /// InitializeAsync builds a fresh one after the browser process exits.
    /// </summary>
    private CoreWebView2Environment? _environment;
    private DesktopSearchToken? _desktopSearchToken;
    /// <summary>
    /// Searches waiting for a page reply, keyed by request id. SearchDirectAsync adds and removes
    /// entries, and HandleDesktopSearchMessage completes them from WebMessageReceived.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<DesktopSearchBridgeResponse>> _pendingDesktopSearches = new();

    /// <summary>
    /// Runs on every new document. The window flag stops a second listener from being registered if
    /// the script runs twice in one document. Requests are fetched by relative URL with credentials
    /// included, so they carry the page's origin and cookies. The reply echoes requestId so the
    /// host can match it to its pending task. The 7 second abort is shorter than the 9 second wait
    /// in SearchDirectAsync, so a stalled fetch normally reports its own message before the host
    /// times out.
    /// </summary>
    private const string DesktopSearchBridgeScript = """
    (() => {
      if (window.__brisaRaDesktopSearchBridge) return;
      window.__brisaRaDesktopSearchBridge = true;
      window.chrome.webview.addEventListener('message', async event => {
        const request = event.data;
        if (!request || request.type !== 'brisara-desktop-search') return;
        const send = payload => window.chrome.webview.postMessage(JSON.stringify({
          type: 'brisara-desktop-search-result', requestId: request.requestId, ...payload
        }));
        const controller = new AbortController();
        const timeout = setTimeout(() => controller.abort(), 7000);
        try {
          const url = '/api/desktop/search?category=' + encodeURIComponent(request.category || '')
            + '&q=' + encodeURIComponent(request.query || '');
          const response = await fetch(url, {
            credentials: 'include', headers: { Accept: 'application/json' }, signal: controller.signal
          });
          const text = await response.text();
          if (!response.ok) {
            let error = text;
            try { const problem = JSON.parse(text); error = problem.message || problem.error || error; } catch (_) { }
            send({ ok:false, error:error || ('Arama servisi hata döndürdü: ' + response.status) });
            return;
          }
          try { send({ ok:true, data:JSON.parse(text) }); }
          catch (_) { send({ ok:false, error:'Arama servisi geçersiz yanıt döndürdü.' }); }
        } catch (error) {
          send({ ok:false, error:error && error.name === 'AbortError'
            ? 'Arama servisi 7 saniye içinde yanıt vermedi.'
            : (error && error.message ? error.message : 'Arama servisine ulaşılamadı.') });
        } finally { clearTimeout(timeout); }
      });
    })();
    """;

    /// <summary>
    /// Raised for every string message from any configured view, including search results after
    /// HandleDesktopSearchMessage has looked at them.
    /// </summary>
    public event Action<string>? WebMessage;
    /// <summary>
    /// Arguments are the disposed control and its replacement, raised before the replacement is
    /// initialized so holders can swap references.
    /// </summary>
    public event Action<WebView2, WebView2>? ViewReplaced;
    /// <summary>
    /// Receives new-window requests for web addresses; when unset, those requests are swallowed.
    /// </summary>
    public Func<Uri, Task>? OpenInternal { get; set; }
    /// <summary>
    /// Returning true marks the key as handled so it does not reach the page.
    /// </summary>
    public Func<Key, ModifierKeys, bool>? AcceleratorKeyPressed { get; set; }

    /// <summary>
    /// The order matters: the environment must exist before EnsureCoreWebView2Async, CoreWebView2
    /// is null until that call completes, and Source is set last so the document-created script and
    /// all handlers are in place before the first navigation.
    /// </summary>
    public async Task InitializeAsync(WebView2 view, Uri uri)
    {
        await _gate.WaitAsync();
        try
        {
            // ??= under the gate means only the first caller, or the first after RecreateAsync
            // cleared the field, creates an environment; the others reuse it.
            _environment ??= await CoreWebView2Environment.CreateAsync(
                userDataFolder: DesktopOptions.WebViewData);
        }
        finally { _gate.Release(); }

        await view.EnsureCoreWebView2Async(_environment);
        await ConfigureAsync(view);
        view.Source = uri;
    }

    private async Task ConfigureAsync(WebView2 view)
    {
        CoreWebView2 core = view.CoreWebView2;
        // Registered once per control, it applies to every later document, so the search bridge
        // survives navigations and reloads.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(DesktopSearchBridgeScript);
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = true;
        // With the browser's own shortcuts disabled, keys are routed through PreviewKeyDown to the
        // host callback instead.
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        view.PreviewKeyDown += (_, e) =>
        {
            // Auto-repeat is ignored so holding a shortcut triggers it once.
            if (e.IsRepeat) return;
            // Alt combinations arrive as Key.System with the real key in SystemKey; for example
            // Alt+F4 reports Key.System and SystemKey F4, and F4 is what the callback receives.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // With no callback the comparison is null == true, which is false, so the key passes
            // through.
            e.Handled = AcceleratorKeyPressed?.Invoke(key, Keyboard.Modifiers) == true;
        };

        core.NavigationStarting += (_, e) =>
        {
            // URIs that are not absolute are left to navigate unchanged.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri)) return;
            if (DesktopOptions.IsWebAddress(uri)) return;
            // Any absolute address that DesktopOptions does not accept is cancelled; of those,
            // only mailto and tel go on to the shell, and the rest are dropped.
            e.Cancel = true;
            if (uri.Scheme is "mailto" or "tel")
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString())
                {
                    UseShellExecute = true
                });
            }
        };
        core.NewWindowRequested += async (_, e) =>
        {
            // Every popup is suppressed; only web addresses are reopened in the app, through
            // OpenInternal.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri)
                && DesktopOptions.IsWebAddress(uri)
                && OpenInternal is not null)
            {
                await OpenInternal(uri);
            }
        };
        // Captured now so the crash handler later compares against the environment this control
        // was created in, not whatever _environment holds by then.
        CoreWebView2Environment environment = core.Environment;
        core.ProcessFailed += async (_, e) =>
        {
            AppLog.Info($"WebView process failed: {e.ProcessFailedKind}");
            // A browser process exit leaves the control unusable, so it is replaced; a renderer
            // exit keeps the control, so a reload on the UI thread is enough. Other failure kinds
            // are only logged.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                await RecreateAsync(view, environment);
            }
            else if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                await Application.Current.Dispatcher.InvokeAsync(() => view.Reload());
            }
        };
        core.WebMessageReceived += (_, e) =>
        {
            // Each message goes first to the search matcher and then to WebMessage, so search
            // replies reach both.
            string message = e.TryGetWebMessageAsString();
            HandleDesktopSearchMessage(message);
            WebMessage?.Invoke(message);
        };
        core.ContextMenuRequested += (_, e) => ShowContextMenu(view, e);
        // Fires on every navigation; the window.BrisaRaDesktop guard in the script keeps a page
        // from getting the object twice.
        core.DOMContentLoaded += async (_, _) => await InjectBridgeAsync(view);
    }

    // A control whose browser process has exited cannot be initialized again: a new one takes its place.
    // Every control of the dead environment gets here; only the first drops it, the others reuse its successor.
    private async Task RecreateAsync(WebView2 view, CoreWebView2Environment environment)
    {
        // Copies visibility and grid column so the replacement occupies the same place in the
        // layout.
        var replacement = new WebView2 { Visibility = view.Visibility };
        Grid.SetColumn(replacement, Grid.GetColumn(view));
        // Writing to the same index keeps the replacement's position among siblings in a panel.
        if (view.Parent is Panel panel)
            panel.Children[panel.Children.IndexOf(view)] = replacement;
        else if (view.Parent is ContentControl host)
            host.Content = replacement;
        // Read before Dispose so the replacement can reopen the same page.
        Uri source = view.Source;
        view.Dispose();
        ViewReplaced?.Invoke(view, replacement);
        // The comparison makes sure only a still-current dead environment is dropped; a newer one
        // created by another control is kept.
        if (_environment == environment)
            _environment = null;
        await InitializeAsync(replacement, source);
    }

    private static Task InjectBridgeAsync(WebView2 view)
    {
        string version = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? "1.0.0";
        string script = $$"""
        (() => {
          if (window.BrisaRaDesktop) return;
          window.BrisaRaDesktop = Object.freeze({
            version: '{{version}}',
            capabilities: Object.freeze({ splitView:true, assistantPanel:true, internalWindows:true, shortcuts:true, calculator:true }),
            postMessage: payload => window.chrome.webview.postMessage(JSON.stringify(payload)),
            openTool: tool => window.chrome.webview.postMessage(JSON.stringify({type:'openTool', tool})),
            ready: true
          });
          window.dispatchEvent(new CustomEvent('brisara:desktop-ready', {detail: window.BrisaRaDesktop.capabilities}));
        })();
        """;
        return view.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// The anonymous object is serialized and inlined as a JS object literal; for example command
    /// "refresh" with no context yields detail:{"command":"refresh","context":null}.
    /// </summary>
    public async Task DispatchCommandAsync(WebView2 view, string command, object? context = null)
    {
        string payload = JsonSerializer.Serialize(new { command, context });
        await view.CoreWebView2.ExecuteScriptAsync(
            $"window.dispatchEvent(new CustomEvent('brisara:desktop-command', {{detail:{payload}}}));");
    }

    /// <summary>
    /// Evaluated through DevTools Runtime.evaluate with awaitPromise, so the async fetch completes
    /// before a value returns. returnByValue returns the stringified JSON itself. A control without
    /// a core yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CurrencyRateOption>> GetCurrencyRatesAsync(WebView2 view)
    {
        if (view.CoreWebView2 is null) return [];
        const string script = """
        (async()=>{const r=await fetch('/api/desktop/currency-rates',{credentials:'include'});if(!r.ok)throw new Error('Kur listesi alınamadı: '+r.status);return JSON.stringify(await r.json());})()
        """;
        string evaluated = await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
            JsonSerializer.Serialize(new { expression = script, awaitPromise = true, returnByValue = true }));
        using JsonDocument response = JsonDocument.Parse(evaluated);
        // When the result has no value, "null" is used, which NormalizeScriptJson turns into null
        // and this method into an empty list.
        string encoded = response.RootElement.GetProperty("result").TryGetProperty("value", out JsonElement value) ? value.GetRawText() : "null";
        // The value is a JSON string holding the JSON text, so it is unwrapped once before
        // parsing.
        string? text = NormalizeScriptJson(encoded);
        return string.IsNullOrWhiteSpace(text) ? [] : ParseCurrencyRates(text);
    }

    /// <summary>
    /// Posting to the page and reading CoreWebView2 need the control's UI thread. Off that thread
    /// the call re-enters itself there: InvokeAsync yields an operation whose Task is a Task of
    /// Task, hence the double await.
    /// </summary>
    public async Task<IReadOnlyList<DesktopSearchResult>> SearchAsync(WebView2 view, string category, string query)
    {
        if (!view.Dispatcher.CheckAccess())
        {
            return await await view.Dispatcher.InvokeAsync(() => SearchAsync(view, category, query)).Task;
        }

        if (view.CoreWebView2 is null)
        {
            throw new InvalidOperationException("Ana pencere henüz hazır değil. Sayfa tamamen yüklendikten sonra tekrar deneyin.");
        }
        return await SearchDirectAsync(view, category, query);
    }

    private async Task<IReadOnlyList<DesktopSearchResult>> SearchDirectAsync(WebView2 view, string category, string query)
    {
        // The "N" format gives 32 hex digits without dashes; the id only needs to be unique among
        // pending searches.
        string requestId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the awaiting search from resuming inline inside the
        // WebMessageReceived handler that completes it.
        var completion = new TaskCompletionSource<DesktopSearchBridgeResponse>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Fails only if the id is already present.
        if (!_pendingDesktopSearches.TryAdd(requestId, completion))
            throw new InvalidOperationException("Arama isteği oluşturulamadı.");

        try
        {
            // Posted as JSON, so event.data in the bridge is an object and its type and requestId
            // checks apply.
            view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "brisara-desktop-search",
                requestId, category, query
            }));
            // WaitAsync throws TimeoutException if no reply arrives in 9 seconds, including when
            // the page has no bridge listening.
            DesktopSearchBridgeResponse response =
                await completion.Task.WaitAsync(TimeSpan.FromSeconds(9));
            if (!response.Ok)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Error)
                    ? "Arama yapılamadı. Lütfen giriş yapıp tekrar deneyin." : response.Error);
            // Data holds the raw JSON of the reply's data; when it is absent, "[]" gives an empty
            // list.
            return ParseSearchResults(response.Data ?? "[]");
        }
        finally
        {
            // Runs on success, error and timeout alike, so a reply that arrives later finds no
            // entry and is ignored.
            _pendingDesktopSearches.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Ignores blank messages, messages that are not JSON objects, other message types and unknown
    /// ids. Because TrySetResult is used, a second reply for the same id is ignored too.
    /// </summary>
    private void HandleDesktopSearchMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        try
        {
            using var document = JsonDocument.Parse(message);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            if (!TryProperty(root, "type", out JsonElement type)
                || !string.Equals(type.GetString(), "brisara-desktop-search-result", StringComparison.Ordinal)
                || !TryProperty(root, "requestId", out JsonElement requestIdElement)) return;
            string? requestId = requestIdElement.GetString();
            if (string.IsNullOrWhiteSpace(requestId)
                || !_pendingDesktopSearches.TryGetValue(requestId, out var completion)) return;
            // Only a literal JSON true counts; a missing ok, "true" or 1 all mean failure.
            bool ok = TryProperty(root, "ok", out JsonElement okElement)
                && okElement.ValueKind == JsonValueKind.True;
            // Kept as raw text and parsed again by ParseSearchResults.
            string? data = TryProperty(root, "data", out JsonElement dataElement) ? dataElement.GetRawText() : null;
            string? error = TryProperty(root, "error", out JsonElement errorElement) ? errorElement.GetString() : null;
            completion.TrySetResult(new DesktopSearchBridgeResponse(ok, data, error));
        }
        catch (JsonException)
        {
        }
    }

    private async Task<DesktopSearchToken> GetDesktopSearchTokenAsync(WebView2 view, Uri baseUri)
    {
        DesktopSearchToken? cached = _desktopSearchToken;
        if (cached is not null && cached.ExpiresUtc > DateTimeOffset.UtcNow.AddMinutes(5) && !string.IsNullOrWhiteSpace(cached.Token))
            return cached;

        try
        {
            return await GetDesktopSearchTokenWithCookiesAsync(view, baseUri);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            AppLog.Info("Direct desktop search token failed, falling back to WebView fetch: " + ex.Message);
        }

        const string tokenScript = """
        (async()=>{
          const controller = new AbortController();
          const timeout = setTimeout(() => controller.abort(), 8000);
          try {
            const r = await fetch('/api/desktop/search-token', {credentials:'include', signal:controller.signal});
            const text = await r.text();
            if (!r.ok) {
              try {
                const errorJson = JSON.parse(text);
                throw new Error(errorJson.message || errorJson.error || text || ('Token alınamadı: ' + r.status));
              } catch (parseError) {
                if (parseError && parseError.message) throw parseError;
                throw new Error(text || ('Token alınamadı: ' + r.status));
              }
            }
            return JSON.stringify({ok:true, data:JSON.parse(text)});
          } catch (error) {
            const message = error && error.name === 'AbortError'
              ? 'Masaüstü arama oturumu alınırken zaman aşımına uğradı.'
              : (error && error.message ? error.message : 'Masaüstü arama oturumu alınamadı.');
            return JSON.stringify({ok:false, error:message});
          } finally {
            clearTimeout(timeout);
          }
        })()
        """;
        string encoded = await view.CoreWebView2.ExecuteScriptAsync(tokenScript)
            .WaitAsync(TimeSpan.FromSeconds(10));
        string? json = NormalizeScriptJson(encoded);
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidOperationException("Masaüstü arama oturumu alınamadı.");
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && TryProperty(root, "ok", out JsonElement okElement)
            && okElement.ValueKind == JsonValueKind.False)
        {
            string? error = TryProperty(root, "error", out JsonElement errorElement)
                ? errorElement.GetString() : null;
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? "Masaüstü arama oturumu alınamadı." : error);
        }
        JsonElement data = root;
        if (root.ValueKind == JsonValueKind.Object && TryProperty(root, "data", out JsonElement wrapped))
            data = wrapped;
        string? token = TryProperty(data, "token", out JsonElement t) ? t.GetString() : null;
        string? expiresText = TryProperty(data, "expiresUtc", out JsonElement e) ? e.GetString() : null;
        if (string.IsNullOrWhiteSpace(token) || !DateTimeOffset.TryParse(expiresText, out DateTimeOffset expires))
            throw new InvalidOperationException("Masaüstü arama oturumu beklenmeyen yanıt döndürdü.");
        _desktopSearchToken = new DesktopSearchToken(token, expires);
        return _desktopSearchToken;
    }

    private async Task<DesktopSearchToken> GetDesktopSearchTokenWithCookiesAsync(WebView2 view, Uri baseUri)
    {
        string cookieHeader = await BuildCookieHeaderAsync(view, baseUri);
        if (string.IsNullOrWhiteSpace(cookieHeader))
            throw new InvalidOperationException("Masaüstü araması için aktif web oturumu bulunamadı. Lütfen giriş yaptıktan sonra tekrar deneyin.");

        using var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = false
        };
        using var client = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(6)
        };
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "/api/desktop/search-token"));
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);

        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        string text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string? error = TryReadErrorMessage(text);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? $"Masaüstü arama oturumu alınamadı: {(int)response.StatusCode}" : error);
        }

        _desktopSearchToken = ParseDesktopSearchToken(text);
        return _desktopSearchToken;
    }

    private static async Task<string> BuildCookieHeaderAsync(WebView2 view, Uri baseUri)
    {
        IReadOnlyList<CoreWebView2Cookie> cookies = await view.CoreWebView2.CookieManager.GetCookiesAsync(baseUri.ToString());
        string[] pairs = cookies
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .Select(c => c.Name + "=" + (c.Value ?? string.Empty))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return string.Join("; ", pairs);
    }

    private static DesktopSearchToken ParseDesktopSearchToken(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        JsonElement data = root;
        if (root.ValueKind == JsonValueKind.Object && TryProperty(root, "data", out JsonElement wrapped))
            data = wrapped;
        string? token = TryProperty(data, "token", out JsonElement t) ? t.GetString() : null;
        string? expiresText = TryProperty(data, "expiresUtc", out JsonElement e) ? e.GetString() : null;
        if (string.IsNullOrWhiteSpace(token) || !DateTimeOffset.TryParse(expiresText, out DateTimeOffset expires))
            throw new InvalidOperationException("Masaüstü arama oturumu beklenmeyen yanıt döndürdü.");
        return new DesktopSearchToken(token, expires);
    }

    private static string? TryReadErrorMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (TryProperty(root, "message", out JsonElement m)) return m.GetString();
                if (TryProperty(root, "error", out JsonElement e)) return e.GetString();
            }
        }
        catch { }
        return text.Length <= 240 ? text : text[..240];
    }
    /// <summary>
    /// Script results come back JSON-encoded. A JSON string is unwrapped, and any other value is
    /// returned as its JSON text. For example "\"[1]\"" becomes [1], and [1] stays [1]. Blank, null
    /// and undefined give null, and text that is not JSON throws JsonException.
    /// </summary>
    internal static string? NormalizeScriptJson(string? encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded) || encoded == "null" || encoded == "undefined") return null;
        using JsonDocument document = JsonDocument.Parse(encoded);
        return document.RootElement.ValueKind == JsonValueKind.String
            ? document.RootElement.GetString()
            : document.RootElement.GetRawText();
    }

    /// <summary>
    /// Accepts a bare array or an object whose data property, matched case-insensitively, is the
    /// array; anything else throws. Item properties are also bound case-insensitively, so "Title"
    /// and "title" both fill the same field.
    /// </summary>
    internal static IReadOnlyList<DesktopSearchResult> ParseSearchResults(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object && TryProperty(root, "data", out JsonElement data))
            root = data;
        if (root.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Arama servisi beklenmeyen bir yanıt döndürdü.");

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<List<DesktopSearchResult>>(root.GetRawText(), options) ?? [];
    }

    /// <summary>
    /// Accepts a bare array or an object holding it under data. Items that are not objects, lack
    /// code or rate, have a blank code, or have a rate that does not parse or is not above zero are
    /// skipped. Code, name and symbol are trimmed, and name falls back to code. For example
    /// {"code":" usd ","rate":"32,5"} gives code "usd", name "usd", no symbol, rate 32.5.
    /// </summary>
    internal static IReadOnlyList<CurrencyRateOption> ParseCurrencyRates(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && TryProperty(root, "data", out JsonElement wrapped))
            root = wrapped;
        if (root.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Kur servisi beklenmeyen bir yanıt döndürdü.");

        var result = new List<CurrencyRateOption>();
        foreach (JsonElement item in root.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !TryProperty(item, "code", out JsonElement codeElement)
                || !TryProperty(item, "rate", out JsonElement rateElement))
                continue;

            string? code = codeElement.GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(code) || !TryDecimal(rateElement, out decimal rate)
                || rate <= 0)
                continue;

            string? name = TryProperty(item, "name", out JsonElement nameElement)
                ? nameElement.GetString()?.Trim() : null;
            string? symbol = TryProperty(item, "symbol", out JsonElement symbolElement)
                && symbolElement.ValueKind != JsonValueKind.Null
                ? symbolElement.GetString()?.Trim()
                : null;
            result.Add(new CurrencyRateOption(code, string.IsNullOrWhiteSpace(name) ? code : name, symbol, rate));
        }
        return result;
    }

    /// <summary>
    /// A linear scan ignoring case, where the first match wins, so "Code" and "code" both match
    /// "code". EnumerateObject throws on anything other than an object, which is why callers check
    /// ValueKind first.
    /// </summary>
    private static bool TryProperty(JsonElement element, string name, out JsonElement value)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Numbers are read directly. For strings, a comma without a dot selects tr-TR, where comma is
    /// the decimal separator; otherwise invariant culture is tried first, then the other culture.
    /// For example "32,5" gives 32.5 via tr-TR. "1.234,5" fails invariant and gives 1234.5 via
    /// tr-TR. Other kinds give false and 0.
    /// </summary>
    private static bool TryDecimal(JsonElement element, out decimal value)
    {
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out value))
            return true;

        if (element.ValueKind == JsonValueKind.String)
        {
            string? text = element.GetString();
            CultureInfo culture = text?.Contains(',') == true && !text.Contains('.')
                ? CultureInfo.GetCultureInfo("tr-TR")
                : CultureInfo.InvariantCulture;
            if (decimal.TryParse(text, NumberStyles.Number, culture, out value)) return true;
            CultureInfo alternate = ReferenceEquals(culture, CultureInfo.InvariantCulture)
                ? CultureInfo.GetCultureInfo("tr-TR")
                : CultureInfo.InvariantCulture;
            if (decimal.TryParse(text, NumberStyles.Number, alternate, out value)) return true;
        }

        value = 0;
        return false;
    }

    public async Task RepairCacheAsync(WebView2 view, bool fullReset)
    {
        // A full reset clears every kind of profile data; otherwise only the disk cache, Cache
        // Storage and service workers are cleared. The reload then refetches what was removed.
        CoreWebView2BrowsingDataKinds kinds = fullReset
            ? CoreWebView2BrowsingDataKinds.AllProfile
            : CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.ServiceWorkers;
        await view.CoreWebView2.Profile.ClearBrowsingDataAsync(kinds);
        view.Reload();
    }

    private static void ShowContextMenu(WebView2 view, CoreWebView2ContextMenuRequestedEventArgs args)
    {
        // Page-kind targets get no custom menu; every other target kind gets the WPF menu built
        // below.
        if (args.ContextMenuTarget.Kind == CoreWebView2ContextMenuTargetKind.Page)
            return;

        args.Handled = true;
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        // Adds a clickable item; the enabled flag reflects the view's state when the menu opens.
        void Add(string title, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = title, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add("Geri", () =>
        {
            // Checked again on click because history may have changed while the menu was open.
            if (view.CanGoBack)
                view.GoBack();
        }, view.CanGoBack);
        Add("İleri", () =>
        {
            if (view.CanGoForward)
                view.GoForward();
        }, view.CanGoForward);
        Add("Yenile", view.Reload);
        menu.Items.Add(new Separator());
        // The script acts on the page's current selection; its task is discarded because the menu
        // has no result to wait for.
        Add("Kopyala", () => _ = view.CoreWebView2.ExecuteScriptAsync("document.execCommand('copy')"));
        Add("Tümünü Seç", () => _ = view.CoreWebView2.ExecuteScriptAsync("document.execCommand('selectAll')"));
        menu.Items.Add(new Separator());
        Add("Yazdır…", () => view.CoreWebView2.ShowPrintUI());
        // Opening the menu shows it at the mouse pointer, as its Placement is set to MousePoint.
        menu.IsOpen = true;
    }
}
