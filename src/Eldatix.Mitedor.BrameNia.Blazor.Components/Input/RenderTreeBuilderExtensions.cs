using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Input
{
    internal static class RenderTreeBuilderExtensions
    {
        // Adds the attribute only where it has a value, so that no empty attribute is rendered.
        public static void AddAttributeIfNotNullOrEmpty(this RenderTreeBuilder builder, int sequence, string name, string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                builder.AddAttribute(sequence, name, value);
            }
        }
    }
}
