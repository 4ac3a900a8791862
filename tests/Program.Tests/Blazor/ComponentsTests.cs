/*
 * Exercises the shared Blazor components and the byte-count validation attribute through bUnit and
 * the DataAnnotations validator. Each rendering test builds its own context from CreateContext, so
 * its localizer looks texts up in AppTexts first and then in the components' own resource. The
 * validation test needs no context. The modal, toggle and bar tests render a component, drive it
 * with clicks or re-renders, and read back its markup or the values its callbacks raised.
 */
using System.ComponentModel.DataAnnotations;
using Bunit;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input.Validation;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace Program.Tests.Blazor;

public class ComponentsTests
{
    private class ToolName
    {
        /// <summary>
        /// The limit counts encoded bytes, not characters: "äbc" fits in 4 while "äbcd" does not,
        /// though both are short by character count.
        /// </summary>
        [StringByteCount(4)]
        public string? Name { get; set; }
    }

    // The services as the program registers them for the components
    private static BunitContext CreateContext()
    {
        var context = new BunitContext();
        context.Services.AddLocalization();
        context.Services.AddSingleton<IAppCulture>(new AppCulture());
        // Registered by type, so the container builds LanguageResource<AppTexts> with its own
        // dependencies; the fallback test expects keys missing there to come from the components'
        // texts, and unknown keys to come back as themselves.
        context.Services.AddSingleton(typeof(ILocalizer), typeof(LanguageResource<AppTexts>));
        return context;
    }

    [Fact]
    public void StringByteCountRejectsTextWithMoreBytesThanAllowed()
    {
        // Shared by every IsValid call, so after the four checks it holds only the failure from
        // "äbcd", which Assert.Single relies on.
        var results = new List<ValidationResult>();
        bool IsValid(string? name)
        {
            var model = new ToolName { Name = name };
            // validateAllProperties must be true for property attributes such as StringByteCount
            // to run; with false only required-field checks are made.
            return Validator.TryValidateObject(model, new ValidationContext(model), results, true);
        }

        Assert.True(IsValid(null));
        Assert.True(IsValid("abcd"));
        Assert.True(IsValid("äbc"));
        Assert.False(IsValid("äbcd"));
        Assert.Equal("The field Name must be a text of at least 0 and at most 4 bytes.", Assert.Single(results).ErrorMessage);
    }

    [Fact]
    public async Task ModalGenericOpensAndReturnsTheButtonPressed()
    {
        using var context = CreateContext();
        var pressed = new List<bool>();
        var modal = context.Render<ModalGeneric>(parameters => parameters.Add(m => m.ExitEvent, (bool isVerified) => pressed.Add(isVerified)));
        Assert.Empty(modal.FindAll(".modal"));

        // Activate changes component state outside a UI event, so it goes through InvokeAsync onto
        // the renderer's dispatcher.
        await modal.InvokeAsync(modal.Instance.Activate);
        modal.Find(".modal-footer .btn-primary").Click();
        Assert.Empty(modal.FindAll(".modal"));

        await modal.InvokeAsync(modal.Instance.Activate);
        var cancel = modal.Find(".modal-footer .btn-secondary");
        Assert.Equal("Abort", cancel.TextContent.Trim());
        cancel.Click();

        // The primary button reports true and the secondary false, in press order, and each press
        // closes the modal.
        Assert.Equal([true, false], pressed);
        Assert.Empty(modal.FindAll(".modal"));
    }

    [Fact]
    public void LocalizerFallsBackFromTheAppToTheComponentsAndThenToTheKey()
    {
        using var context = CreateContext();
        var localizer = context.Services.GetRequiredService<ILocalizer>();

        Assert.Equal("Abort", localizer["Button_Cancel"]);
        Assert.Equal("Save", localizer["Button_Save"]);
        Assert.Equal("OK", localizer["Button_OK"]);
        var missing = localizer["No_Such_Text"];
        Assert.Equal("No_Such_Text", missing);
        Assert.True(missing.ResourceNotFound);
    }

    [Fact]
    public void InputToggleClickRunsItsOnClick()
    {
        using var context = CreateContext();
        var clicks = 0;
        var toggle = context.Render<InputToggle>(parameters => parameters.Add(t => t.OnClick, () => clicks++));

        toggle.Find(".toggleButtonContainer").Click();

        Assert.Equal(1, clicks);
    }

    [Fact]
    public void GraphBarShowsItsValueOnTheFirstRenderAndAfterItsPartitionsChange()
    {
        using var context = CreateContext();
        List<Partition> Partitions(double lowest) =>
            [new Partition { Index = 0, Id = "good", Start = 0.5, End = 1 }, new Partition { Index = 1, Id = "bad", Start = lowest, End = 0.5 }];
        // At value 0 with partitions starting at 0 the foreground height is 0%.
        var bar = context.Render<GraphBar>(parameters => parameters.Add(b => b.Value, 0).Add(b => b.PartitionList, Partitions(0)));
        Assert.Contains("height: 0.0%;", bar.Find(".barGraphForeground").GetAttribute("style"));

        // Only Value is passed here, so the earlier PartitionList stays and 0.6 on a 0 to 1 range
        // shows 60%.
        bar.Render(parameters => parameters.Add(b => b.Value, 0.6));
        Assert.Contains("height: 60.0%;", bar.Find(".barGraphForeground").GetAttribute("style"));

        // Raising the lowest start to 0.2 makes the same 0.6 show 50%: the height runs from the
        // lowest start to the top, (0.6 − 0.2) / (1 − 0.2) = 0.5.
        bar.Render(parameters => parameters.Add(b => b.PartitionList, Partitions(0.2)));
        Assert.Contains("height: 50.0%;", bar.Find(".barGraphForeground").GetAttribute("style"));
    }
}
