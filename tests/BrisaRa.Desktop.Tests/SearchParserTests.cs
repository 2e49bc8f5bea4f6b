using System.Text.Json;
using BrisaRa.Desktop.Services;

namespace BrisaRa.Desktop.Tests;

public class SearchParserTests
{
    private const string Results = """[{"title":"Şafak","subtitle":"120.01","detail":"İstanbul","route":"/app/{package}/customer/detail/1"}]""";

    [Fact]
    public void ScriptResultsAreReadDirectOrEncodedAndNothingForNullOrUndefined()
    {
        Assert.Equal(Results, WebViewRuntime.NormalizeScriptJson(Results));
        Assert.Equal(Results, WebViewRuntime.NormalizeScriptJson(JsonSerializer.Serialize(Results)));
        Assert.Null(WebViewRuntime.NormalizeScriptJson("null"));
        Assert.Null(WebViewRuntime.NormalizeScriptJson("undefined"));
    }

    [Fact]
    public void SearchResultsAreReadFromAnArrayOrItsDataWrapperAndAnythingElseIsRefused()
    {
        DesktopSearchResult result = Assert.Single(WebViewRuntime.ParseSearchResults(Results));
        Assert.Equal(new DesktopSearchResult("Şafak", "120.01", "İstanbul", "/app/{package}/customer/detail/1"), result);

        var wrapped = WebViewRuntime.ParseSearchResults("""{"data":[{"Title":"Dijital","Subtitle":"120.02","Detail":"Cari","Route":"/app/{package}/customer/detail/2"}]}""");
        Assert.Equal("/app/{package}/customer/detail/2", Assert.Single(wrapped).Route);

        Assert.Throws<InvalidOperationException>(() => WebViewRuntime.ParseSearchResults("""{"message":"Giriş yapın"}"""));
    }
}
