// The pages of 004 import these namespaces and use no type of them (ReportViewer: Entities, ToolSetupGraph: Models,
// Index: Products, LiveView_OuterDiameter: SC.BrameNia.WIP and SC.BrameNia.WIP.LiveView). A namespace stands in
// an assembly only through a type, so each holds one empty internal class.
namespace Eldatix.Mitedor.BrameNia.Licensing.Entities { internal static class NamespaceMarker { } }
namespace Eldatix.Mitedor.BrameNia.Licensing.Models { internal static class NamespaceMarker { } }
namespace Eldatix.Mitedor.BrameNia.Licensing.Products { internal static class NamespaceMarker { } }
namespace Eldatix.Mitedor.BrameNia.Licensing.SC.BrameNia.WIP.LiveView { internal static class NamespaceMarker { } }
