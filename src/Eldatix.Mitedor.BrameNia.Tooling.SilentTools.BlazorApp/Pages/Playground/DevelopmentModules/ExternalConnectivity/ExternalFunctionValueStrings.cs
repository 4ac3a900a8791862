namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

// The value columns of the external function rows: the last received or sent value in the UI culture, "-" before the first one.

public partial class ReceiveActionComponent<T>
{
    private string GetValueString() => ReceiveAction is { ReceivedValue: { } value } ? string.Format(AppCultureProp?.UICulture, "{0}", value) : "-";
}

public partial class ReceiveFunctionComponent<T, TReturn>
{
    private string GetValueString() => ReceiveAction is { ReceivedValue: { } value } ? string.Format(AppCultureProp?.UICulture, "{0}", value) : "-";
}

public partial class SendDataStreamComponent<T>
{
    private string GetValueString() => SendData is { LastValue: { } value } ? string.Format(AppCultureProp?.UICulture, "{0}", value) : "-";
}
