/*
 * Event data carrying the notification an event concerns; the constructor rejects null with
 * ArgumentNullException.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class NotificationEventArgs : EventArgs
    {
        public INotification NotificationInstance { get; }
        
        public NotificationEventArgs(INotification notificationInstance)
        {
            NotificationInstance = notificationInstance ?? throw new ArgumentNullException(nameof(notificationInstance));
        }
    }
}
