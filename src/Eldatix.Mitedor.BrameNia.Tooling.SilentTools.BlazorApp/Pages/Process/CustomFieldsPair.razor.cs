using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process
{
    public partial class CustomFieldsPair
    {
        // Key = Property Name
        [Parameter] public string Key { get; set; }

        // Value = New Value (Two-Way Binding Target)
        [Parameter] public string Value { get; set; }
        [Parameter] public EventCallback<string> ValueChanged { get; set; }

        // Callback: Request for deletion
        [Parameter] public EventCallback<string> DeleteRequest { get; set; }

        private Task InvokeDelete()
        {
            return DeleteRequest.InvokeAsync(Key);
        }
    }
}
