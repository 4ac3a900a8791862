/*
 * Holds one notification raised for a connection and lets it be closed and fingerprinted. Close
 * first hands the notification to the callback supplied by its creator and then raises Closed for
 * other listeners. GetContentMD5HashAsBase64String writes the title, message, priority, optional
 * id and argument texts into one buffer. It caches the Base64 MD5 of that buffer, so notifications
 * with equal content give equal strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class Notification : INotification
    {
        public object Sender { get; }

        public string ConnectionId { get; }

        /// <summary>
        /// Settable only through the INotification interface, and not part of the content hash.
        /// </summary>
        Guid? INotification.ResponderConnectionId { get; set; }

        public ulong Id { get; }

        public string Title { get; }

        public string Message { get; }

        public NotificationPriority Priority { get; }

        public object[] MessageArguments { get; }

        private readonly Action<object, INotification> CloseNotificationCallback;

        public event EventHandler Closed;

        public Notification(object sender, string connectionId, ulong id, string title, string message, NotificationPriority priority, Action<object, INotification> closeNotificationCallback, params object[] arguments)
        {
            Sender = sender ?? throw new ArgumentNullException(nameof(sender));
            ConnectionId = connectionId;
            Id = id;
            Title = title ?? throw new ArgumentNullException(nameof(title));
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Priority = priority;
            CloseNotificationCallback = closeNotificationCallback ?? throw new ArgumentNullException(nameof(closeNotificationCallback));
            MessageArguments = arguments;
        }

        public void Close()
        {
            // The creator's callback runs before Closed is raised, so Closed listeners are
            // notified only after the callback has returned.
            CloseNotificationCallback(this, this);
            Closed?.Invoke(this, EventArgs.Empty);
        }

        private string calculatedMD5HashString;
        public string GetContentMD5HashAsBase64String()
        {
            // The hash is computed once and then reused, since the properties it reads are
            // get-only.
            if (calculatedMD5HashString == null)
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream, Encoding.UTF8))
                    {
                        // BinaryWriter prefixes each string with its length, so title "ab" with
                        // message "c" hashes differently from title "a" with message "bc".
                        binaryWriter.Write(Title);
                        binaryWriter.Write(Message);
                        binaryWriter.Write((Int32)Priority);
                        if (Priority > NotificationPriority.Info)
                        {
                            // Low-priority notifications with the same content
                            // are merged, so the ID is left out for them.
                            binaryWriter.Write(Id);
                        }
                        if (MessageArguments != null) 
                        {
                            foreach (var arg in MessageArguments)
                            {
                                // Each argument contributes only its ToString text, so the number
                                // 5 and the string "5" give the same bytes.
                                binaryWriter.Write(arg.ToString());
                            }
                        }

                        binaryWriter.Flush();
                        calculatedMD5HashString = Convert.ToBase64String(MD5.HashData(memoryStream.ToArray()));
                    }
                }
            }

            return calculatedMD5HashString;
        }
    }
}
