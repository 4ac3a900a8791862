/*
 * Notification priority; Info is 0, so it is both the default value and Notify's default argument.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Timers;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

public enum NotificationPriority
{
    Info,
    CustomerInput,
    CustomerConfirmation,
    UninterruptableProgress
}
