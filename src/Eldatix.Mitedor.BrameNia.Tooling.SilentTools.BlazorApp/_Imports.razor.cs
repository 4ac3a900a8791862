/*
 * Gathers the namespace imports shared by the app's Razor components. The class itself has only an
 * empty Execute method and no behaviour.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp
{
    public class _Imports {

        protected void Execute()
        {
        }
    }
}
