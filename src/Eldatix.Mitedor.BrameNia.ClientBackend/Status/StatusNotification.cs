/*
 * Holds the content of one status notification (icon, title, message and an optional button) and
 * raises the internal Dismissed event when it is dismissed, either directly or after its button
 * runs. Nothing is raised when IsDismissable is false.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

using System;

public class StatusNotification
{
    /// <summary>
    /// Optional callback that ButtonClicked passes the connection id to; when it is null, the
    /// button only dismisses.
    /// </summary>
    private readonly Action<Guid?> ButtonAction;

    public string IconName { get; set; }
    public string IconCss { get; set; }
    public string Title { get; set; }
    public StatusMessage Text { get; set; }

    public string ButtonIconName { get; set; }

    public string ButtonText { get; set; }

    /// <summary>
    /// Fixed at construction; when it is false, neither Dismiss nor ButtonClicked raises Dismissed.
    /// </summary>
    public bool IsDismissable { get; }

    public bool IsExpandable { get; set; }

    public bool IsConnectionStatus { get; set; }

    public StatusNotification(string iconName, string title, StatusMessage text, string buttonIconName = "", string buttonText = "", bool isDismissable = true, Action<Guid?> buttonAction = null)
    {
        this.IconName = iconName;
        this.Title = title;
        this.Text = text;
        this.ButtonIconName = buttonIconName;
        this.ButtonText = buttonText;
        this.IsDismissable = isDismissable;
        this.ButtonAction = buttonAction;
    }

    /// <summary>
    /// Wraps text and textArguments in a StatusMessage; positional format arguments first fill the
    /// earlier optional parameters, so callers name them.
    /// </summary>
    public StatusNotification(string iconName, string title, string text, string buttonIconName = "", string buttonText = "", bool isDismissable = true, Action<Guid?> buttonAction = null, params object[] textArguments) :
        this(iconName, title, new StatusMessage(text, textArguments), buttonIconName, buttonText, isDismissable, buttonAction)
    {
    }

    internal event EventHandler? Dismissed;

    protected void OnDismissed()
    {
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    public void Dismiss()
    {
        if (this.IsDismissable)
        {
            OnDismissed();
        }
    }

    public void ButtonClicked(Guid? connectionId = null)
    {
        this.ButtonAction?.Invoke(connectionId);
        // Runs after the action, so the notification closes even without one; if the action
        // throws, dismissal is skipped.
        this.Dismiss();
    }
}
