/*
 * Lets code outside components request navigation before a NavigationManager is assigned. When
 * none is set, a background loop retries every 300 ms for up to 10 seconds. The request and the
 * loop share the cts field, so a new request cancels any pending retry.
 */
using Microsoft.AspNetCore.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Controllers
{
    public class NavigationFromCode
    {
        public NavigationManager? NavigationManager { get; set; }

        private CancellationTokenSource? cts;

        public void RequestNavigation(string url, bool force = false)
        {
            if (!TryNavigate(url, force))
            {
                // The cts logic is probably overkill, but no issue disposing a null cts, and this at least handles any true timeout cases for navigation.
                cts?.Cancel();
                cts?.Dispose();
                // The 10-second timeout cancels the token, which ends the retry loop if no manager
                // ever appears.
                cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                _ = Task.Run(async () => await HandleNavigationRequestAsync(url, force, cts.Token));
            }
        }

        private bool TryNavigate(string url, bool force)
        {
            if (NavigationManager != null)
            {
                NavigationManager.NavigateTo(url, force);
                return true;
            }

            return false;
        }

        private async Task HandleNavigationRequestAsync(string url, bool force, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay comes before each attempt, so the first retry happens 300 ms after the
                // failed direct try.
                await Task.Delay(300);
                if (TryNavigate(url, force))
                {
                    cts?.Cancel();
                    cts?.Dispose();
                    cts = null;
                    break;
                }
            }
        }
    }
}
