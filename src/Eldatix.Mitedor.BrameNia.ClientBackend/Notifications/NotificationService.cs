/*
 * Creates notifications, numbers them from one shared counter, and announces them through
 * NotificationEvent, while NotificationCloseEvent marks their end. Plain and progress
 * notifications are raised and returned immediately, with CloseNotification as their callback
 * action. Request variants build a NotificationRequest whose button actions write into a captured
 * local, then raise it in the core NotifyAsync. They await its callback, raise the close event in
 * a finally block, and finally read the local as the answer. The string, credential and file
 * helpers sit on top of the input-based NotifyRequestAsync and convert its responses.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// Next id to hand out. It starts at 0, and each created notification consumes one through
        /// _nextId++, including requests built through Activator.
        /// </summary>
        private ulong _nextId;

        public event EventHandler<NotificationEventArgs>? NotificationEvent;

        public event EventHandler<NotificationEventArgs>? NotificationCloseEvent;

        /// <summary>
        /// Every public path raises through these two overridable hooks, so a subclass can
        /// intercept all announcements and closes in one place.
        /// </summary>
        protected virtual void OnNotificationEvent(object? sender, INotification notification)
        {
            NotificationEvent?.Invoke(sender, new NotificationEventArgs(notification));
        }

        protected virtual void OnNotificationCloseEvent(object? sender, INotification notification)
        {
            NotificationCloseEvent?.Invoke(sender, new NotificationEventArgs(notification));
        }

        /// <summary>
        /// Passed to notifications as their callback action, so their closing runs through the same
        /// close hook as the request paths.
        /// </summary>
        public void CloseNotification(object? sender, INotification notification)
        {
            OnNotificationCloseEvent(sender, notification);
        }

        public INotification Notify(
            object sender,
            string title,
            string message,
            string? connectionId = null,
            NotificationPriority priority = NotificationPriority.Info,
            params object?[] messageArguments)
        {
            // Subscribers receive the notification before the caller does, because the event is
            // raised before the return.
            Notification notification = new Notification(sender, connectionId, _nextId++, title, message, priority, CloseNotification, messageArguments);

            OnNotificationEvent(sender, notification);

            return notification;
        }

        private async Task NotifyAsync(
            object sender,
            NotificationRequest notification,
            CancellationToken cancellationToken)
        {
            // A null request returns without raising either event.
            if (notification == null)
            {
                return;
            }

            OnNotificationEvent(sender, notification);

            // The finally block raises the close event whether the callback completes, is
            // cancelled or throws. TaskCanceledException is rethrown, so cancellation still
            // reaches the caller after the close event.
            try
            {
                await notification.WaitForCallbackAsync(cancellationToken);
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            finally
            {
                OnNotificationCloseEvent(sender, notification);
            }
        }

        private Task NotifyAsync(
            object sender,
            string title,
            string message,
            string? connectionId,
            NotificationPriority priority,
            CancellationToken cancellationToken,
            IButtonConfiguration[] buttons,
            params object?[] messageArguments)
        {
            // Activator chooses the NotificationRequest constructor at run time from these
            // argument values, so their order must match a constructor exactly. A mismatch appears
            // as MissingMethodException at run time, not as a compile error.
            NotificationRequest? notification = Activator.CreateInstance(
                typeof(NotificationRequest),
                sender,
                _nextId++,
                connectionId,
                title,
                message,
                priority,
                buttons,
                messageArguments) as NotificationRequest;

            return NotifyAsync(sender, notification, cancellationToken);
        }

        private Task NotifyAsync(
            object sender,
            string title,
            string message,
            string? connectionId,
            NotificationPriority priority,
            IReadOnlyCollection<IInputParameter>? inputs,
            CancellationToken cancellationToken,
            IButtonConfiguration[] buttons,
            params object?[] messageArguments)
        {
            // Same as the overload above, except that the inputs collection sits between priority
            // and buttons, which selects a different constructor.
            NotificationRequest? notification = Activator.CreateInstance(
                typeof(NotificationRequest),
                sender,
                _nextId++,
                connectionId,
                title,
                message,
                priority,
                inputs,
                buttons,
                messageArguments) as NotificationRequest;

            return NotifyAsync(sender, notification, cancellationToken);
        }

        public async Task<TResult?> NotifyRequestAsync<TResult>(
            object sender,
            string? connectionID,
            string title,
            string message,
            NotificationPriority priority,
            CancellationToken cancellationToken = default)
        {
            // Stays default unless the OK action runs, so Cancel or any close without OK yields
            // default(TResult).
            TResult? result = default;

            ButtonConfiguration<TResult> okButton = new ButtonConfiguration<TResult>(
                KeyPhrase.OK,
                ButtonStyle.Primary,
                true,
                true,
                r =>
                {
                    result = r;
                });

            ButtonConfiguration cancelButton = new ButtonConfiguration(
                KeyPhrase.Button_Cancel,
                ButtonStyle.Secondary,
                true,
                false,
                () => { });

            // No message arguments are passed here, so the params array reaching NotifyAsync is
            // empty.
            await NotifyAsync(
                sender,
                title,
                message,
                connectionID,
                priority,
                cancellationToken,
                new IButtonConfiguration[] { okButton, cancelButton });

            return result;
        }

        public async Task<IReadOnlyCollection<IInputResponse>?> NotifyRequestAsync(
            object sender,
            string? connectionId,
            string title,
            string message,
            NotificationPriority priority,
            IReadOnlyCollection<IInputParameter> inputs,
            CancellationToken cancellationToken = default,
            params object?[] messageArguments)
        {
            // Null unless the OK action runs; the helper methods below treat null as no answer.
            IReadOnlyCollection<IInputResponse>? result = null;

            ButtonConfiguration<IReadOnlyCollection<IInputResponse>> okButton = new ButtonConfiguration<IReadOnlyCollection<IInputResponse>>(
                KeyPhrase.OK,
                ButtonStyle.Primary,
                true,
                true,
                r =>
                {
                    result = r;
                });

            ButtonConfiguration cancelButton = new ButtonConfiguration(
                KeyPhrase.Button_Cancel,
                ButtonStyle.Secondary,
                true,
                false,
                () => { });

            await NotifyAsync(
                sender,
                title,
                message,
                connectionId,
                priority,
                inputs,
                cancellationToken,
                new IButtonConfiguration[] { okButton, cancelButton },
                messageArguments);

            return result;
        }

        public async Task NotifyRequestOkAsync(object sender, string? connectionId, string title, string message, NotificationPriority priority = NotificationPriority.Info, CancellationToken cancellationToken = default, params object?[] messageArguments)
        {
            ButtonConfiguration okButton = new ButtonConfiguration(
                KeyPhrase.OK,
                ButtonStyle.Primary,
                true,
                true,
                () => { });

            await NotifyAsync(
                sender,
                title,
                message,
                connectionId,
                priority,
                cancellationToken,
                new IButtonConfiguration[] { okButton },
                messageArguments);
        }

        public async Task<string?> NotifyRequestStringAsync(
            object sender,
            string? connectionId,
            string title,
            string message,
            NotificationPriority priority,
            bool isSecret = false,
            CancellationToken cancellationToken = default,
            params object?[] messageArguments)
        {
            // A single input with an empty name; isSecret only switches the parameter type.
            IInputParameter input = isSecret ?
                new InputParameterPassword(string.Empty, true) :
                new InputParameterText(string.Empty, true);

            List<IInputParameter> inputs = [input];

            IReadOnlyCollection<IInputResponse>? result =
                await NotifyRequestAsync(sender, connectionId, title, message, priority, inputs, cancellationToken, messageArguments);

            if (result == null)
            {
                return null;
            }

            // Only the first response counts. A response that is not InputResponse<string> gives
            // null, and First throws InvalidOperationException if the collection is empty.
            return result.Select(r => (r as InputResponse<string>)?.Value).First();
        }

        public async Task<(string Username, string Password)?> NotifyRequestUsernameAndPasswordAsync(
            object sender,
            string? connectionId,
            string title,
            string message,
            NotificationPriority priority,
            CancellationToken cancellationToken = default,
            params object?[] messageArguments)
        {
            (string, string)? result = null;

            IInputParameter[] inputs =
            [
                new InputParameterText("Username", true),
                new InputParameterPassword("Password", true)
            ];

            IReadOnlyCollection<IInputResponse>? response =
                await NotifyRequestAsync(sender, connectionId, title, message, priority, inputs, cancellationToken, messageArguments);

            if (response != null)
            {
                // Values are read by position, so the responses must come back in input order:
                // index 0 is the username and index 1 is the password.
                List<string?> values = response.Select(r => (r as InputResponse<string>)?.Value).ToList();

                // Any null value, including one from a non-string response, leaves result null
                // instead of returning a partial pair.
                if (!values.Any(s => s == null))
                {
                    result = (values[0]!, values[1]!);
                }
            }

            return result;
        }

        public async Task<bool> NotifyRequestBoolAsync(
            object sender,
            string? connectionId,
            string title,
            string message,
            NotificationPriority priority,
            string? trueButtonText = null,
            string? falseButtonText = null,
            CancellationToken cancellationToken = default,
            params object?[] messageArguments)
        {
            trueButtonText ??= KeyPhrase.Yes;
            falseButtonText ??= KeyPhrase.No;

            // Starts false and becomes true only when the true button runs. The false button and
            // any close without a button both return false.
            bool result = false;

            ButtonConfiguration trueButton = new ButtonConfiguration(
                trueButtonText,
                ButtonStyle.Primary,
                true,
                true,
                () =>
                {
                    result = true;
                });

            ButtonConfiguration falseButton = new ButtonConfiguration(
                falseButtonText,
                ButtonStyle.Secondary,
                true,
                false,
                () =>
                {
                    result = false;
                });

            await NotifyAsync(
                sender,
                title,
                message,
                connectionId,
                priority,
                cancellationToken,
                [trueButton, falseButton],
                messageArguments);

            return result;
        }

        public async Task<(Guid? Id, bool IsCancelled)> NotifyRequestGuidBoolAsync(
            object sender,
            string? connectionId,
            string title,
            string message,
            NotificationPriority priority,
            string? trueButtonText = null,
            string? falseButtonText = null,
            CancellationToken cancellationToken = default,
            params object?[] messageArguments)
        {
            trueButtonText ??= KeyPhrase.Yes;
            falseButtonText ??= KeyPhrase.No;

            bool result = false;

            ButtonConfiguration trueButton = new ButtonConfiguration(
                trueButtonText,
                ButtonStyle.Primary,
                true,
                true,
                () =>
                {
                    result = true;
                });

            ButtonConfiguration falseButton = new ButtonConfiguration(
                falseButtonText,
                ButtonStyle.Secondary,
                true,
                false,
                () =>
                {
                    result = false;
                });

            // Built here instead of through the button overload so the instance is still at hand
            // after the wait and ResponderConnectionId can be read from it.
            NotificationRequest? notification = Activator.CreateInstance(
                typeof(NotificationRequest),
                sender,
                _nextId++,
                connectionId,
                title,
                message,
                priority,
                new IButtonConfiguration[] { trueButton, falseButton },
                messageArguments) as NotificationRequest;

            await NotifyAsync(sender, notification, cancellationToken);

            // The second element is true only when the true button's action ran, and false
            // otherwise.
            return (notification?.ResponderConnectionId, result);
        }

        public async Task<IEnumerable<FileRequestInfo>?> NotifyRequestFileAsync(
            object sender,
            string? connectionId,
            string title,
            string message,
            string[] fileTypes,
            bool isMultiFile = false,
            CancellationToken cancellationToken = default,
            params object?[] messageArguments)
        {
            // All leading asterisks are stripped from each file type, so "*.pdf" becomes ".pdf"
            // and "**.csv" becomes ".csv".
            IInputParameter[] inputs = [new InputParameterFile(string.Empty, true, isMultiFile, fileTypes.Select(ft => ft.TrimStart('*')).ToArray())];

            IReadOnlyCollection<IInputResponse>? response =
                await NotifyRequestAsync(sender, connectionId, title, message, NotificationPriority.CustomerInput, inputs, cancellationToken, messageArguments);

            if (response == null)
            {
                return null;
            }

            // SelectMany is deferred, so the flattening runs when the caller enumerates. Responses
            // of another type contribute nothing instead of throwing.
            return response.SelectMany(r => (r as InputResponse<IEnumerable<FileRequestInfo>>)?.Value ?? []);
        }

        public (NotificationProgress Notification, IProgress<double> ProgressHandler, TextWithArguments Info) NotifyProgressSingle(
            object sender,
            string title,
            string message,
            NotificationPriority priority,
            params object[] messageArguments)
        {
            // One handler, no summary and not sequential, so ProgressValues has a single slot that
            // the handler writes directly.
            var progress = NotifyProgress(sender, title, message, priority, 1, false, false, messageArguments);

            // Both arrays have exactly one element because numberOfProgresses is 1 and no derived
            // slots exist, so First always finds it.
            return (progress.Notification, progress.ProgressHandler.First(), progress.Info.First());
        }

        public (NotificationProgress Notification, IProgress<double>[] ProgressHandler, TextWithArguments[] Info) NotifyProgress(
            object sender,
            string title,
            string message,
            NotificationPriority priority,
            int numberOfProgresses,
            bool isSummaryProgress = true,
            bool isSequential = true,
            params object[] messageArguments)
        {
            // The constructor throws ArgumentException for numberOfProgresses below 1 before any
            // event is raised. The id is already consumed by then, because arguments are evaluated
            // first.
            NotificationProgress notification = new NotificationProgress(sender, _nextId++, title, message, priority, CloseNotification, numberOfProgresses, isSummaryProgress, isSequential, messageArguments);

            OnNotificationEvent(sender, notification);

            // The returned arrays are the notification's own instances, so writing
            // ProgressInfos[i] or reporting through a handler changes what subscribers see.
            return (notification, notification.Progresses, notification.ProgressInfos);
        }
    }
}
