using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.Common.Localization;
using BlazorApp = Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Program;

namespace Program.Tests.App;

// The program's services share static state (LiteDB's mapper, the licence request database): one test at a time.
[Collection("The program")]
public class LocalizationTests
{
    [Fact]
    public async Task TheProgramsLocalizerFormatsTheAppsTextWithItsArgument()
    {
        // The program's own ILocalizer reads the app's texts (its Resource.resx) as the connect page asks for them
        await using var app = BlazorApp.CreateApp(["--urls=http://127.0.0.1:0", $"--StoragePath={Directory.CreateTempSubdirectory().FullName}"]);
        var localizer = app.Services.GetRequiredService<ILocalizer>();

        var text = localizer["DbStorableDevice_LastConnected_X_daysAgo", 12];

        Assert.False(text.ResourceNotFound);
        Assert.Equal("Last connected 12 days ago", text.Value);
    }
}
