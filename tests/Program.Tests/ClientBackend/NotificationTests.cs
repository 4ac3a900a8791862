/*
 * Checks that a progress notification with four phases hands back one text holder and one progress
 * reporter per phase, and shows two bars: the phase in progress and the total.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;

namespace Program.Tests.ClientBackend;

public class NotificationTests
{
    [Fact]
    public void ProgressOfSeveralPhasesNamesEachPhaseAndSumsThemUp()
    {
        var service = new NotificationService();
        // As the report's export: four sequential phases, shown as the current phase's bar and a total bar.
        var (notification, progresses, phases) = service.NotifyProgress(this, "Common_Exporting", string.Empty, NotificationPriority.Info, 4);

        phases[3].UpdateText("Data");
        progresses[1].Report(0.5);
        // Reports reach the notification asynchronously, so this polls for up to five seconds
        // until both bars have moved; if they never do, the asserts below fail.
        SpinWait.SpinUntil(() => notification.ProgressValues[0] > 0 && notification.ProgressValues[1] > 0, TimeSpan.FromSeconds(5));

        Assert.Equal(4, phases.Length);
        Assert.Equal("Data", phases[3].Text);
        Assert.Equal(2, notification.ProgressValues.Length);
        Assert.Equal(1, notification.CurrentProgressIndex);
        Assert.Equal(0.5, notification.ProgressValues[0], 3);
        // Total bar: phase 1 at 0.5 and the other three phases at 0 give 0.5 / 4 = 0.125.
        Assert.Equal(0.125, notification.ProgressValues[1], 3);
    }
}
