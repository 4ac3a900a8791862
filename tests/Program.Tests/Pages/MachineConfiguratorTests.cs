/*
 * Drives the Cpc2 machine configurator page of a created app through its buttons. It then checks
 * the resulting configuration held by Cpc2ConfigurationService and the rendered signals overview.
 * Tests in the same xUnit collection do not run in parallel with each other.
 */
using Bunit;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Cpc2;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.MachineConfigurator;
using Microsoft.Extensions.DependencyInjection;
using static Program.Tests.App.TheProgram;

namespace Program.Tests.Pages;

[Collection("The program")]
public class MachineConfiguratorTests
{
    [Fact]
    public async Task TheCpc2ConfiguratorAddsChannelsToTheConfigurationAndItsSignalsOverview()
    {
        await using var app = CreateApp(Directory.CreateTempSubdirectory().FullName);
        using var context = CreateContext(app);
        var page = context.Render<MachineConfiguratorPage>();
        // Clicks the first button whose text contains the given label, so a label must not also
        // appear inside an earlier button's text.
        void Click(string text) => page.FindAll("button").First(button => button.TextContent.Contains(text)).Click();

        Click("New configuration");
        Click("Add Channel");
        Click("Add Channel");
        Click("Show signals overview");

        // The page and its buttons share the service's configuration; the second channel follows the first in both buffers
        var channels = context.Services.GetRequiredService<Cpc2ConfigurationService>().CurrentConfiguration!.SignalLayout.MachineChannelConfigurations;
        Assert.Equal([(10, 2), (18, 12)], channels.Select(channel => (channel.FromMachineOffset, channel.ToMachineOffset)));
        // With two channels added, the overview shows two Feed Rate Override cells.
        Assert.Equal(2, page.FindAll("div.col-5").Count(cell => cell.TextContent.Trim() == "Feed Rate Override"));
    }
}
