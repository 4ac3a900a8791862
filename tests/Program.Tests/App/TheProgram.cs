using System.Reactive.Linq;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.AcceptSlaa;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using BlazorApp = Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Program;

namespace Program.Tests.App;

/// <summary>The program's host, pages and stand-in tool as the tests of the program start them.</summary>
internal static class TheProgram
{
    // The program's host on a free port of this machine, its storage in a folder of its own
    public static WebApplication CreateApp(string storagePath, string environment = "Production", Action<IServiceCollection>? configureServices = null, string[]? settings = null) =>
        BlazorApp.CreateApp(["--urls=http://127.0.0.1:0", $"--StoragePath={storagePath}", $"--environment={environment}", .. settings ?? []], configureServices);

    public static HttpClient StartClient(WebApplication app)
    {
        app.StartAsync().GetAwaiter().GetResult();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new HttpClient { BaseAddress = new Uri(address) };
    }

    // The components of a page, with the services of the running program
    public static BunitContext CreateContext(WebApplication app)
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(app.Services);
        return context;
    }

    public static void AcceptAgreement(WebApplication app)
    {
        var settings = app.Services.GetRequiredService<ISettingsManager>();
        var customer = settings.GetSettings<CustomerInformation>();
        customer.LastAcceptedSlaaVersion = TermsAndConditions.Version;
        settings.SaveSettings(customer);
        app.Services.GetRequiredService<AppState>().SetUserMustAcceptSlaa();
    }

    // The program started with the stand-in tool (the settings ToolStandIn and ToolStandInForceFile), the tool connected
    // through the SilentTools backend and made the current tool, as the connect page does.
    public static async Task<(WebApplication App, SilentToolsRepresentation Tool)> ConnectStandInAsync(string? forceFile = null)
    {
        var app = CreateApp(Directory.CreateTempSubdirectory().FullName, settings: ["--ToolStandIn=SilentTools StandIn", $"--ToolStandInForceFile={forceFile}"]);
        var backend = app.Services.GetRequiredService<IBrameNiaBackendProvider>().BrameNiaBackends.OfType<SilentToolsBackend>().Single();
        app.Services.GetRequiredService<IDeviceWatcherProvider>().RefreshDeviceList();

        SilentToolsRepresentation? tool = null;
        for (var i = 0; i < 100 && tool is null; i++, await Task.Delay(100))
        {
            tool = backend.Tools.OfType<SilentToolsRepresentation>().FirstOrDefault(t => t.DeviceName == "SilentTools StandIn");
        }

        Assert.NotNull(tool);
        app.Services.GetRequiredService<ICurrentToolService>().CurrentTool = tool;
        Assert.Equal(ToolRepresentationState.Ready, await tool.ConnectAsync());
        return (app, tool);
    }

    // The force on the stand-in tool, written whole: the stand-in reads an empty file as no force (the tool cuts)
    public static async Task WriteForceAsync(string forceFile, string force)
    {
        await File.WriteAllTextAsync(forceFile + ".new", force);
        File.Move(forceFile + ".new", forceFile, true);
    }

    // The next values of a stream that meet a condition, or a TimeoutException after a generous wait
    public static async Task<IList<T>> NextAsync<T>(IObservable<T> values, Func<T, bool> condition, int count = 3) =>
        await values.Where(condition).Take(count).ToList().Timeout(TimeSpan.FromSeconds(30));
}
