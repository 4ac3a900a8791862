namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config;

using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Mock;

public partial class MockExternalServiceConfiguration: GenericServiceConfig<MockExternalService, MockConfigModel>
{
}
