/*
 * Declares an empty _Imports class whose Execute does nothing. The using directives above it
 * affect only this file.
 */
using System.Net.Http;
using System.Net.Http.Json;

using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
