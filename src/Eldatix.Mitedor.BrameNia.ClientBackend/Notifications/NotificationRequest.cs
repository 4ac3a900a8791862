/*
 * Describes one notification sent to a client, with its title, message, arguments, optional input
 * fields and buttons, and lets a caller await the user's closing action. The constructor
 * subscribes to CallbackRun on every button whose WillClose is set, and when one runs it releases
 * a semaphore that WaitForCallbackAsync awaits. GetContentMD5HashAsBase64String builds a content
 * fingerprint once and caches it.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;
using System.Security.Cryptography;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class NotificationRequest : INotification
    {
        public object Sender { get; }
        public string ConnectionId { get; }

        public Guid? ResponderConnectionId { get; set; }

        public ulong Id { get; }
        public string Title { get; }
        public string Message { get; }

        public NotificationPriority Priority { get; }

        public object?[] MessageArguments { get; }

        public IReadOnlyCollection<IInputParameter>? Inputs { get; }

        public IReadOnlyCollection<IButtonConfiguration> Buttons { get; }

        /// <summary>
        /// The semaphore starts at zero and allows at most one pending release, so a waiter blocks
        /// until a closing button runs.
        /// </summary>
        protected SemaphoreSlim waitSemaphore = new SemaphoreSlim(0, 1);

#nullable disable
        public NotificationRequest(
            object sender,
            ulong id,
            string? connectionId,
            string title,
            string message,
            NotificationPriority priority,
            IButtonConfiguration[] buttons,
            params object?[] messageArguments)
        {
            Sender = sender;
            Id = id;
            ConnectionId = connectionId;
            Title = title ?? throw new ArgumentNullException(nameof(title));
            Message = message ?? throw new ArgumentNullException(nameof(message));
            MessageArguments = messageArguments;
            Priority = priority;
            Buttons = buttons;

            // Only closing buttons are wired, so other buttons never wake a waiter. ToList is
            // needed because ForEach is defined on List.
            Buttons.Where(b => b.WillClose).ToList().ForEach(button => button.CallbackRun += Button_CallbackRun);
        }
#nullable restore

        public NotificationRequest(
            object sender,
            ulong id,
            string? connectionId,
            string title,
            string message,
            NotificationPriority priority,
            IReadOnlyCollection<IInputParameter>? inputs,
            IButtonConfiguration[] buttons,
            params object?[] messageArguments) :
            this(sender, id, connectionId, title, message, priority, buttons, messageArguments)
        {
            // Inputs stays null when the shorter constructor is used, and the hash then skips
            // input data.
            Inputs = inputs;
        }

        private string? calculatedMD5HashString;

        private void Button_CallbackRun(object? sender, EventArgs e)
        {
            waitSemaphore.Release();
        }

        internal async Task WaitForCallbackAsync(CancellationToken cancellationToken)
        {
            await waitSemaphore.WaitAsync(cancellationToken);
        }

        public string GetContentMD5HashAsBase64String()
        {
            // The hash is computed on the first call and reused, so later changes to
            // ResponderConnectionId or to argument objects don't alter it.
            calculatedMD5HashString ??= GetContentMD5Hash();

            return calculatedMD5HashString;
        }

        private string GetContentMD5Hash()
        {
            // This implementation is under the assumption that no two messages are sent with the exact same title and identical content at the same time

            using (MemoryStream memStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memStream, System.Text.Encoding.UTF8))
                {
                    // Strings are written length-prefixed, so splitting the same text differently
                    // between title and message changes the hash.
                    writer.Write(Title);
                    writer.Write(Message);
                    writer.Write((int)Priority);

                    // Two requests with equal title, message and arguments and a priority at or
                    // below CustomerInput get the same hash even if their Ids differ; above that
                    // priority, the Id makes them distinct.
                    if (Priority > NotificationPriority.CustomerInput)
                    {
                        // Needed if the same notification is sent to multiple web clients
                        // So that the hash will vary for each message
                        writer.Write(Id);
                    }

                    if (MessageArguments != null)
                    {
                        foreach (var arg in MessageArguments)
                        {
                            // Null arguments are written as empty strings, so a null argument and
                            // an empty string argument hash alike.
                            writer.Write(arg?.ToString() ?? string.Empty);
                        }
                    }

                    if (Inputs != null)
                    {
                        foreach (var input in Inputs)
                        {
                            // Only the required flag, label and kind are hashed; prefilled values
                            // and the per-instance Id are left out.
                            writer.Write(input.IsRequired);
                            writer.Write(input.Label);
                            writer.Write((int)input.DataType);
                        }
                    }

                    writer.Flush();

                    // The 16-byte MD5 digest becomes a 24-character Base64 string.
                    return Convert.ToBase64String(MD5.HashData(memStream.ToArray()));
                }
            }
        }
    }
}
