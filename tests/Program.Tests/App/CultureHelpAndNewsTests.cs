using System.Globalization;
using System.Net;
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.News;
using static Program.Tests.App.TheProgram;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class CultureHelpAndNewsTests
{
    [Fact]
    public async Task SetCultureSetsTheCultureCookieAndRedirects()
    {
        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName);
        using var started = StartClient(app);
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = started.BaseAddress };

        var response = await client.GetAsync("/Culture/SetCulture?culture=en-US&redirectUri=%2Fconnect");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/connect", response.Headers.Location!.OriginalString);
        var cookie = Assert.Single(response.Headers.GetValues("Set-Cookie"));
        Assert.StartsWith($"{CookieRequestCultureProvider.DefaultCookieName}={Uri.EscapeDataString("c=en-US|uic=en-US")};", cookie);
    }

    [Fact]
    public void FindMarkdownFallsBackFromTheCultureToTheEmbeddedHelp()
    {
        // Only the culture-neutral markdown ships: md_en_US falls back to md, an unknown subject to the help's own page
        var markdown = new FindMarkdown(new AppCulture(CultureInfo.GetCultureInfo("en-US")));

        Assert.StartsWith("# Load", markdown.GetEmbeddedMarkdown("liveview/load"));
        Assert.StartsWith("# Help", markdown.GetEmbeddedMarkdown("no/such/subject"));
    }

    [Fact]
    public async Task NewsPageShowsTheEmbeddedArticleAndKeepsItRead()
    {
        var storagePath = Directory.CreateTempSubdirectory().FullName;
        await using var app = CreateApp(storagePath);
        using var context = CreateContext(app);

        // The article of the embedded news.json, marked new, until it is opened
        var page = context.Render<NewsFeed>();
        var article = page.WaitForElement(".badge", TimeSpan.FromSeconds(30));
        page.FindComponent<NewsItem>().Find("div").Click();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".badge")), TimeSpan.FromSeconds(10));

        // The news cache in the store keeps it read
        var cache = Path.Combine(storagePath, "news.json");
        page.WaitForAssertion(() => Assert.True(File.Exists(cache)), TimeSpan.FromSeconds(10));
        var kept = Assert.Single(JsonSerializer.Deserialize<List<NewsArticleDataModel>>(File.ReadAllText(cache))!);
        Assert.Equal(("welcome", false), (kept.ID, kept.IsNew));
    }
}
