/*
 * Renders CameraCapture under bUnit with localization services and feeds it one camera through
 * GetCameras_Response, as its script would. It then checks that the component asks its script
 * module to start the stream for that camera's id.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Camera;
using Eldatix.Mitedor.Common.Localization;

namespace Program.Tests.Pages;

public class CameraCaptureTests
{
    [Fact]
    public void FirstCameraFoundStartsItsPreview()
    {
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The camera module is matched by its script path so that calls on it can be verified;
        // loose mode lets every other JS call pass unanswered.
        var module = context.JSInterop.SetupModule(invocation => invocation.Arguments[0]?.ToString()?.Contains("Shared/Camera/CameraCapture.razor.js") == true);
        context.Services.AddLocalization();
        context.Services.AddSingleton<IAppCulture>(new AppCulture(null));
        context.Services.AddSingleton<ILocalizer, LanguageResource<Resource>>();
        var camera = context.Render<CameraCapture>();

        camera.InvokeAsync(() => camera.Instance.GetCameras_Response([["Camera 1", "camera-1"]]));

        camera.WaitForAssertion(() => Assert.Equal("camera-1", module.VerifyInvoke("startCameraStream").Arguments[0]));
    }
}
