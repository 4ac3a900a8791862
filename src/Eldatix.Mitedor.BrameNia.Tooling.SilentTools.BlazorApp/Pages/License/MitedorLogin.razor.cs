/*
 * Shows the stored customer number and sales unit id, a button that fetches a license online for a
 * fixed serial number, and a table of the fields in the returned license. When no customer number
 * is stored, OnInitialized raises an app-state event and navigates away to an external
 * authorization endpoint. Each click of the button runs GetLicenseAsync. It builds the license
 * manager once, stores the response in _licenseResult and asks for a re-render, so BuildRenderTree
 * reads the new values. Until a response arrives, every table row except the serial number shows
 * an empty value, because each value is null-propagated.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Linq;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Licensing.Online;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.License
{
    [Route("/mitedorlogin")]
    public class MitedorLogin : ComponentBase
    {
        [Inject]
        SilentToolsPlus.AppState AppState { get; set; }

        [Inject]
        Common.IStoragePathProvider StoragePathProvider { get; set; }

        [Inject]
        ISettingsManager SettingsManager { get; set; }

        [Inject]
        NavigationManager NavManager { get; set; }

        /// <summary>
        /// Built on the first button click from the customer settings stored at that moment, then
        /// reused for every later request.
        /// </summary>
        OnlineLicenseManager _licenseManager = null;
        /// <summary>
        /// Null until the first response; every table value except the serial number is derived
        /// from it.
        /// </summary>
        OnlineLicenseResponse _licenseResult = null;
        string _serialNumber = "SNCORNF";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var customerInformation = SettingsManager?.GetSettings<CustomerInformation>();
            var license = _licenseResult?.License;
            // Only the first entitlement is shown; if there is no license or no entitlement, all
            // entitlement rows are empty.
            var entitlement = license?.Entitlements.FirstOrDefault();

            builder.AddMarkupContent(0, "<h1>Customer info</h1>\r\n\r\n<br>");

            builder.OpenElement(1, "p");
            builder.AddContent(2, "Customer number: ");
            builder.AddContent(3, customerInformation?.CustomerNumber);
            builder.CloseElement();

            builder.AddMarkupContent(4, "\r\n<br>");

            builder.OpenElement(5, "p");
            builder.AddContent(6, "Sales unit id: ");
            builder.AddContent(7, SettingsManager?.GetSettings<CustomerInformation>()?.CountrySalesUnitId);
            builder.CloseElement();

            builder.AddMarkupContent(8, "\r\n\r\n<br>");

            builder.OpenElement(9, "p");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "btn btn-primary my-2");
            // Wires the button to GetLicenseAsync with this component as receiver, so Blazor
            // re-renders it once the handler returns.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GetLicenseAsync));
            builder.AddContent(13, "Get license");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(14, "\r\n");

            builder.OpenElement(15, "p");
            builder.OpenElement(16, "table");

            // Each row takes three sequence numbers, so start values step by three: the row at 17
            // uses 17 for tr, 18 for the caption and 19 for the value cell.
            AddRow(builder, 17, "Serial number", _serialNumber);
            AddRow(builder, 20, "Online response status", _licenseResult?.Status);
            AddRow(builder, 23, "ActivationID", license?.ActivationID);
            AddRow(builder, 26, "Last validated online", license?.CurrentDateTime);
            AddRow(builder, 29, "ActivationUnit", entitlement?.ActivationUnit);
            AddRow(builder, 32, "EntitlementID", entitlement?.EntitlementID);
            // Joins feature IDs with trailing spaces and trims the last one: "A" and "B" become "A
            // B " and then "A B".
            AddRow(builder, 35, "Features", entitlement?.Features
                .Select(feature => feature.FeatureID + " ")
                .Aggregate((a, b) => a + b)
                .Trim());
            AddRow(builder, 38, "GracePeriod", entitlement?.GracePeriod);
            AddRow(builder, 41, "LicenseModelID", entitlement?.LicenseModelID);
            AddRow(builder, 44, "OnlinePingFrequency", entitlement?.OnlinePingFrequency);
            AddRow(builder, 47, "StatusCode", entitlement?.StatusCode);
            AddRow(builder, 50, "ValidFrom", entitlement?.ValidFrom);
            AddRow(builder, 53, "ValidTo", entitlement?.ValidTo);

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Writes the caption as raw markup and the value as text content, so a null value leaves
        /// the second cell empty.
        /// </summary>
        private static void AddRow(RenderTreeBuilder builder, int sequence, string caption, object value)
        {
            builder.OpenElement(sequence, "tr");
            builder.AddMarkupContent(sequence + 1, "<td>" + caption + "</td>");
            builder.OpenElement(sequence + 2, "td");
            builder.AddContent(sequence + 2, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // The @ only marks a verbatim identifier, so this is the same SettingsManager; a
            // missing or empty customer number counts as not signed in.
            if (string.IsNullOrEmpty(@SettingsManager?.GetSettings<CustomerInformation>()?.CustomerNumber))
            {
                // Raised before navigating, so listeners on AppState learn of the redirect while
                // this component is still active.
                AppState.Raise_MitedorLoginRedirect(this, EventArgs.Empty);
                #region Test url
                NavManager.NavigateTo("https://login.test.example/connect/authorize?client_id=YOUR_CLIENT_ID&redirect_uri=http%3A%2F%2Flocalhost%3A5000%2Fassets%2Fhtml%2Fsignin%2Doidc%2Ehtml&response_type=id_token%20token&scope=openid%20profile%20active_customer_info&nonce=xyz&state=abc");
                #endregion
            }
        }

        /// <summary>
        /// Settings are read only on the first click; customer data saved later is not picked up,
        /// because the existing manager is kept.
        /// </summary>
        private async void GetLicenseAsync()
        {
            if (_licenseManager == null)
            {
                var customerInformation = SettingsManager.GetSettings<CustomerInformation>();
                _licenseManager = new OnlineLicenseManager(customerInformation.CustomerNumber, customerInformation.CountrySalesUnitId, "", "YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET", StoragePathProvider.BasePath);
                _licenseManager.SetTestDefaults();
            }

            _licenseResult = await _licenseManager.GetLicenseAsync(_serialNumber);
            // Needed because the automatic re-render after the click runs when this void method
            // returns at its first await, before the response is stored.
            StateHasChanged();
        }
    }
}
