/*
 * Handles a return to this route with an access_token query parameter. It splits the token on dots
 * and converts every part but the last from base64url to padded base64. It then decodes the first
 * two parts as JSON and copies CustomerNumber and CountrySalesUnitId from the second part into the
 * stored CustomerInformation settings. After each render it force-reloads /mitedorlogin, which
 * then finds the stored customer number. Without the parameter, the settings stay unchanged and
 * the redirect still happens.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.License
{
    [Route("/license/tokenretriever")]
    public class TokenRetriever : ComponentBase
    {
        [Inject]
        ISettingsManager settingsManager { get; set; }
        [Inject]
        SilentToolsPlus.AppState appState { get; set; }
        [Inject]
        NavigationManager NavManager { get; set; }

        protected override void OnInitialized()
        {
            var uri = NavManager.ToAbsoluteUri(NavManager.Uri);
            if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("access_token", out var accessToken))
            {
                string[] tokenParts = accessToken.ToString().Split(".");
                /// Figure out whether base64 strings need to be adjusted to have padding characters
                /// URL-encoded data don't have padding, so may need to add padding before decoding
                for (int i = 0; i < tokenParts.Length - 1; i++)
                {
                    tokenParts[i] = tokenParts[i].Replace('-', '+').Replace('_', '/');
                    var encodedData = tokenParts[i];
                    // Pads the length to a multiple of four: a length of 10 gives 10 % 4 = 2, so
                    // two '=' are added; a length of 8 gives (4 - 0) % 4 = 0, so none are added.
                    int overlap = (4 - encodedData.Length % 4) % 4;
                    for (int j = 0; j < overlap; j++)
                        tokenParts[i] += "=";
                }

                Dictionary<string, object> tokenHeader = JsonSerializer.Deserialize<Dictionary<string, object>>(Convert.FromBase64String(tokenParts[0]));
                CustomerInformation customerInfo = JsonSerializer.Deserialize<CustomerInformation>(Convert.FromBase64String(tokenParts[1]));
                // Updates the existing settings object, so other stored fields keep their values.
                var settings = settingsManager.GetSettings<CustomerInformation>();
                settings.CustomerNumber = customerInfo.CustomerNumber;
                settings.CountrySalesUnitId = customerInfo.CountrySalesUnitId;
                settingsManager.SaveSettings<CustomerInformation>(settings);
            }
            base.OnInitialized();
        }
        
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            // Runs after every render; forceLoad makes the browser load the login page anew.
            NavManager.NavigateTo("/mitedorlogin", true);
        }
    }
}
