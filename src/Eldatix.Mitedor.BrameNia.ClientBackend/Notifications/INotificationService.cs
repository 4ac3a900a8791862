/*
 * Raises and closes notifications and asks for input over a given connection. Notify returns the
 * notification at once, with connectionId optional and priority defaulting to Info; each
 * NotifyRequest method needs a connectionId and returns a task for the answer, from typed values,
 * booleans and credentials to files and input forms built from IInputParameter items. The two
 * progress methods return the notification together with progress handlers and info texts, one of
 * each or arrays of them. NotificationEvent and NotificationCloseEvent are the events subscribers
 * can watch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

public interface INotificationService
{
    event EventHandler<NotificationEventArgs>? NotificationEvent;
    event EventHandler<NotificationEventArgs>? NotificationCloseEvent;

    void CloseNotification(object sender, INotification notification);

    /// <summary>
    /// Because the optional connectionId comes before the params array, Notify(this, "T", "M", "x")
    /// binds "x" to connectionId, not to messageArguments; pass connectionId (null included) and
    /// priority first, or name messageArguments with an array.
    /// </summary>
    INotification Notify(
        object sender,
        string title,
        string message,
        string? connectionId = null,
        NotificationPriority priority = NotificationPriority.Info,
        params object[] messageArguments);

    /// <summary>
    /// The only request method without messageArguments.
    /// </summary>
    Task<TResult> NotifyRequestAsync<TResult>(
        object sender,
        string connectionId,
        string title,
        string message,
        NotificationPriority priority,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<IInputResponse>> NotifyRequestAsync(
        object sender,
        string connectionId,
        string title,
        string message,
        NotificationPriority priority,
        IReadOnlyCollection<IInputParameter> inputs,
        CancellationToken cancellationToken = default,
        params object[] messageArguments);

    /// <summary>
    /// cancellationToken precedes the params array, so a call with message arguments must pass a
    /// token first, such as CancellationToken.None, or name messageArguments with an array.
    /// </summary>
    Task NotifyRequestOkAsync(
        object sender,
        string connectionId,
        string title,
        string message,
        NotificationPriority priority,
        CancellationToken cancellationToken = default,
        params object[] messageArguments);

    Task<string?> NotifyRequestStringAsync(
        object sender,
        string connectionId,
        string title,
        string message,
        NotificationPriority priority,
        bool isSecret = false,
        CancellationToken cancellationToken = default,
        params object[] messageArguments);

    Task<(string Username, string Password)?> NotifyRequestUsernameAndPasswordAsync(
        object sender,
        string connectionId,
        string title,
        string message,
        NotificationPriority priority,
        CancellationToken cancellationToken = default,
        params object[] messageArguments);

    /// <summary>
    /// Extra string arguments after priority bind to trueButtonText and falseButtonText, so message
    /// arguments need both button texts and a token ahead of them.
    /// </summary>
    Task<bool> NotifyRequestBoolAsync(
        object sender,
        string connectionId,
        string title,
        string message,
        NotificationPriority priority,
        string? trueButtonText = null,
        string? falseButtonText = null,
        CancellationToken cancellationToken = default,
        params object[] messageArguments);

    /// <summary>
    /// Returns a nullable Guid together with a separate cancellation flag.
    /// </summary>
    Task<(Guid? Id, bool IsCancelled)> NotifyRequestGuidBoolAsync(
        object sender,
        string connectionId,
        string title,
        string message,
        NotificationPriority priority,
        string? trueButtonText = null,
        string? falseButtonText = null,
        CancellationToken cancellationToken = default,
        params object[] messageArguments);

    /// <summary>
    /// Takes no priority argument, unlike the other request methods, and its result type is
    /// nullable.
    /// </summary>
    Task<IEnumerable<FileRequestInfo>?> NotifyRequestFileAsync(
        object sender,
        string connectionId,
        string title,
        string message,
        string[] fileTypes,
        bool isMultiFile = false,
        CancellationToken cancellationToken = default,
        params object[] messageArguments);

    (NotificationProgress Notification, IProgress<double> ProgressHandler, TextWithArguments Info) NotifyProgressSingle(
        object sender,
        string title,
        string message,
        NotificationPriority priority,
        params object[] messageArguments);

    (NotificationProgress Notification, IProgress<double>[] ProgressHandler, TextWithArguments[] Info) NotifyProgress(
        object sender,
        string title,
        string message,
        NotificationPriority priority,
        int numberOfProgresses,
        bool isSummaryProgress = true,
        bool isSequential = true,
        params object[] messageArguments);
}
