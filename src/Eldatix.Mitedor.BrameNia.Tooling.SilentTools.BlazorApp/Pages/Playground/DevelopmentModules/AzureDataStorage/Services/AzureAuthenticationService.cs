/*
 * Signs a user into Azure with a DefaultAzureCredential that may fall back to an interactive
 * browser login, and uses that credential to read the signed-in user from Microsoft Graph.
 * AuthenticateAsync builds a GraphServiceClient, fetches the user, picks an email, and then calls
 * LoadUserProfileAsync to fill a UserProfile with optional photo and manager details. The sign-in
 * state lives in private fields behind read-only properties. Every change to that state raises
 * OnAuthenticationStateChanged so listeners can refresh. Sign-in failures are shown through the
 * notification service and written to the log instead of being thrown, and LogoutAsync clears the
 * state only after the user confirms.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;
using Eldatix.Mitedor.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services
{
    public class AzureAuthenticationService
    {
        private readonly INotificationService _notificationService;
        /// <summary>
        /// The sign-in flags and email are changed only through SetAuthenticated and
        /// SetAuthenticating, so each change raises the state event.
        /// </summary>
        private bool _isAuthenticated = false;
        private bool _isAuthenticating = false;
        private string? _userEmail = null;
        /// <summary>
        /// Replaced on each AuthenticateAsync call and set to null on logout.
        /// </summary>
        private GraphServiceClient? _graphClient;
        private User? _currentUser;

        /// <summary>
        /// A public field, so assigning it from outside raises no event. It is filled by
        /// LoadUserProfileAsync and cleared by LogoutAsync.
        /// </summary>
        public UserProfile? UserProfile = null;
        
        /// <summary>
        /// Invoked synchronously by NotifyStateChanged. Because the awaits use
        /// ConfigureAwait(false), handlers may run on a thread-pool thread rather than the caller's
        /// context.
        /// </summary>
        public event Action? OnAuthenticationStateChanged;

        public AzureAuthenticationService(INotificationService notificationService)
        {
            _notificationService = notificationService;
            // The credential is created once and kept for the life of the service, so later
            // sign-ins after a logout reuse this same object. Setting the exclusion to false keeps
            // the interactive browser credential in the chain.
            Credential = new DefaultAzureCredential(new DefaultAzureCredentialOptions
            {
                ExcludeInteractiveBrowserCredential = false
            });
        }

        public bool IsAuthenticated => _isAuthenticated;
        public bool IsAuthenticating => _isAuthenticating;
        public string? UserEmail => _userEmail;
        public GraphServiceClient? GraphClient => _graphClient;
        public User? CurrentUser => _currentUser;
        public TokenCredential Credential { get; }

        /// <summary>
        /// Authenticates with Azure using interactive browser login and retrieves user information from Microsoft Graph.
        /// </summary>
        /// <returns>True if authentication successful, false otherwise</returns>
        public async Task<bool> AuthenticateAsync()
        {
            try
            {
                // Raised before any Graph call so listeners can show a busy state while the
                // request is in progress.
                SetAuthenticating(true, "Authenticating with Azure...");

                // Create Graph client with the credential
                _graphClient = new GraphServiceClient(Credential);

                // Retrieve user information from Microsoft Graph
                _currentUser = await _graphClient.Me.GetAsync().ConfigureAwait(false);

                // On this failure path and the next one, the new Graph client and any fetched user
                // are left in their fields while the service reports itself as not authenticated.
                if (_currentUser == null)
                {
                    await _notificationService.NotifyRequestOkAsync(
                        this,
                        null,
                        "Authentication Failed",
                        $"Failed to retrieve user information from Microsoft Graph.",
                        NotificationPriority.Info).ConfigureAwait(false);
                    SetAuthenticated(false, null);
                    SetAuthenticating(false);
                    return false;
                }

                // Prefers Mail and falls back to UserPrincipalName. For example, if Mail is null
                // and the UPN is set, the UPN becomes the email.
                string? accountEmail = _currentUser.Mail ?? _currentUser.UserPrincipalName;

                if (string.IsNullOrWhiteSpace(accountEmail))
                {
                    await _notificationService.NotifyRequestOkAsync(
                        this,
                        null,
                        "Authentication Failed",
                        $"No user email returned from authentication.",
                        NotificationPriority.Info).ConfigureAwait(false);
                    SetAuthenticated(false, null);
                    SetAuthenticating(false);
                    return false;
                }

                // This must run before LoadUserProfileAsync, which returns at once unless
                // _isAuthenticated is already true.
                SetAuthenticated(true, accountEmail);
                await LoadUserProfileAsync().ConfigureAwait(false);

                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, $"AzureAuthService: User authenticated as {accountEmail}");
                }

                // The busy flag is cleared last on every path, so listeners see the final
                // authenticated state before the busy indicator stops.
                SetAuthenticating(false);
                return true;
            }
            catch (Exception ex)
            {
                await _notificationService.NotifyRequestOkAsync(
                    this,
                    null,
                    "Authentication Failed",
                    $"Authentication error: {ex.Message}",
                    NotificationPriority.Info).ConfigureAwait(false);
                SetAuthenticated(false, null);

                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"AzureAuthService: Authentication failed - {ex.Message}");
                }
                SetAuthenticating(false);
                return false;
            }
        }

        /// <summary>
        /// Logs out from Azure authentication.
        /// </summary>
        public async Task LogoutAsync()
        {
            // Nothing changes unless the confirmation returns true. A declined prompt keeps the
            // current session as it is.
            if(await _notificationService.NotifyRequestBoolAsync(
                this,
                connectionId: null,
                title: "Confirm Logout",
                message: $"Are you sure you want to sign out from Azure?",
                priority: NotificationPriority.CustomerConfirmation).ConfigureAwait(false))
            {
                // Listeners are notified here, before the profile, user and client on the next
                // lines are cleared.
                SetAuthenticated(false, null);
                UserProfile = null;
                _currentUser = null;
                _graphClient = null;

                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, $"AzureAuthService: User logged out");
                }
            }
        }

        /// <summary>
        /// Only the flag is stored and an event is raised; the status message is not kept.
        /// </summary>
        private void SetAuthenticating(bool isAuthenticating, string? statusMessage = null)
        {
            _isAuthenticating = isAuthenticating;
            NotifyStateChanged();
        }

        private void SetAuthenticated(bool isAuthenticated, string? userEmail)
        {
            _isAuthenticated = isAuthenticated;
            _userEmail = userEmail;
            NotifyStateChanged();
        }

        /// <summary>
        /// Loads detailed user profile information from Microsoft Graph.
        /// </summary>
        private async Task LoadUserProfileAsync()
        {
            // Needs a completed sign-in with both a client and a user. Otherwise it leaves
            // UserProfile untouched.
            if (!_isAuthenticated || _graphClient == null || _currentUser == null)
                return;

            try
            {
                // Missing fields become "N/A", and Email uses the same Mail-then-UPN fallback as
                // AuthenticateAsync.
                UserProfile = new UserProfile
                {
                    DisplayName = _currentUser.DisplayName ?? "N/A",
                    UserPrincipalName = _currentUser.UserPrincipalName ?? "N/A",
                    Email = _currentUser.Mail ?? _currentUser.UserPrincipalName ?? "N/A",
                    Id = _currentUser.Id ?? "N/A",
                    GivenName = _currentUser.GivenName ?? "N/A",
                    Surname = _currentUser.Surname ?? "N/A",
                    JobTitle = _currentUser.JobTitle ?? "N/A",
                    Department = _currentUser.Department ?? "N/A",
                    OfficeLocation = _currentUser.OfficeLocation ?? "N/A",
                    MobilePhone = _currentUser.MobilePhone ?? "N/A",
                    BusinessPhones = _currentUser.BusinessPhones?.ToList() ?? new List<string>(),
                    PreferredLanguage = _currentUser.PreferredLanguage ?? "N/A"
                };

                // Try to load user photo (optional - may not have photo permissions)
                try
                {
                    // The photo and manager lookups each have their own catch. A failure in either
                    // one leaves that detail unset without discarding the rest of the profile.
                    var photoStream = await _graphClient.Me.Photo.Content.GetAsync().ConfigureAwait(false);
                    if (photoStream != null)
                    {
                        using var memoryStream = new MemoryStream();
                        await photoStream.CopyToAsync(memoryStream).ConfigureAwait(false);
                        // Stores the raw image bytes as Base64. For example, 3 bytes become 4
                        // characters.
                        UserProfile.PhotoBase64 = Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
                catch
                {
                    // Photo not available or no permission - this is fine
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, $"AzureAuthService: User photo not available");
                    }
                }

                // Optionally try to get manager information (requires User.Read.All permission)
                try
                {
                    // The manager comes back as a directory object. The cast yields null when it
                    // is not a User, and in that case ManagerName is left unset.
                    var manager = await _graphClient.Me.Manager.GetAsync().ConfigureAwait(false) as User;
                    if (manager != null)
                    {
                        UserProfile.ManagerName = manager.DisplayName ?? "N/A";
                    }
                }
                catch
                {
                    // Manager not available or no permission - this is fine
                    if (Log.CheckLogLevel(LogLevel.Information))
                    {
                        Log.Write(LogLevel.Information, $"AzureAuthService: Manager information not available");
                    }
                }

                // One event is raised after the photo and manager steps, so listeners see the
                // completed profile.
                NotifyStateChanged();
            }
            catch (Exception ex)
            {
                // Errors here are only logged, so a profile failure does not change the successful
                // result of AuthenticateAsync.
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, $"AzureAuthService: Failed to load user profile - {ex.Message}");
                }
            }
        }

        /// <summary>
        /// With no subscribers this does nothing. An exception thrown by a handler propagates to
        /// whichever method changed the state.
        /// </summary>
        private void NotifyStateChanged() => OnAuthenticationStateChanged?.Invoke();
    }
}
