/*
 * One notification: sender, numeric id, optional connection and responder ids, title, message with
 * arguments, priority, and a content MD5 hash as Base64.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

public interface INotification
{
    object Sender { get; }

    ulong Id { get; }

    string? ConnectionId { get; }

    Guid? ResponderConnectionId { get; set; }

    string Title { get; }

    string Message { get; }

    NotificationPriority Priority { get; }

    object[] MessageArguments { get; }

    string GetContentMD5HashAsBase64String();
}
