/*
 * Runs a camera capture widget by handing the camera work to a JavaScript module and reacting to
 * what it reports back. After the first render the module is imported and asked for the device
 * list. It answers through the JSInvokable methods here, using a DotNetObjectReference: the device
 * list fills the select box, and stream readiness and photo capture move cameraState, which
 * decides which buttons the render tree shows. Every module call quietly does nothing until
 * InitiateModule has loaded the module. Selecting a photo makes the module send the image back as
 * base64 chunks, which are joined and passed to the ImageIsUploadingEvent callback.
 */
#nullable enable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.Common.Logging;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Camera
{
    public class CameraCapture : SubscribingComponent
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance has its own element
        /// id. Several cameras on one page therefore target separate video areas, and this id goes
        /// with every JS call.
        /// </summary>
        private readonly string videoAreaId = $"videoArea_{Guid.NewGuid().ToString("N")}";
        /// <summary>
        /// Starts as SelectCamera, the enum's first member, which is the state that shows the
        /// spinner until devices arrive.
        /// </summary>
        private CameraState cameraState;
        /// <summary>
        /// Index 0 of each inner list is shown as the option text. Index 1 is the option value and
        /// is passed to startCameraStream.
        /// </summary>
        List<List<string>> availableCameras { get; set; } = [];
        [Inject] IJSRuntime JS { get; set; }
        /// <summary>
        /// Set in GetCameras_InitiateRequest and reused by TakePhoto and SelectPhoto, so the JS
        /// callbacks for photos go to the reference created there.
        /// </summary>
        private DotNetObjectReference<CameraCapture> dotNetReference;
        /// <summary>
        /// The setter starts the stream before storing the value. Null or an unchanged value is
        /// ignored, so a re-render that binds the same value does not restart the camera.
        /// </summary>
        private string CameraList_SelectedItem
        {
            get => _cameraList_SelectedItem;
            set
            {
                if (value != null && value != _cameraList_SelectedItem)
                {
                    StartCameraStream(value);
                    _cameraList_SelectedItem = value;
                }
            }
        }

        private string? _cameraList_SelectedItem { get; set; }

        /// <summary>
        /// Collects chunks across several SelectPhoto_Response calls and is emptied once the last
        /// chunk arrives.
        /// </summary>
        private StringBuilder imageDataBuilder = new();
        /// <summary>
        /// Drives the disabled attribute of the select, so the camera cannot be switched while an
        /// upload runs.
        /// </summary>
        public bool IsPhotoUploadInProgress = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The camera select is rendered only after the device list has come back with at least
            // one entry.
            if (availableCameras.Count > 0)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "d-grid justify-content-center mb-2");
                builder.OpenElement(3, "select");
                builder.AddAttribute(4, "class", "form-select w-min-content form-select-sm");
                builder.AddAttribute(5, "disabled", IsPhotoUploadInProgress);
                builder.AddAttribute(6, "aria-label", (string)R["Common_Select"]);
                builder.AddAttribute(7, "value", BindConverter.FormatValue(CameraList_SelectedItem));
                // The binder writes through the CameraList_SelectedItem setter, so picking another
                // option starts that camera's stream.
                builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, value => CameraList_SelectedItem = value, CameraList_SelectedItem));
                // Marks value as set by the binder, so rendering does not overwrite what the user
                // just chose.
                builder.SetUpdatesAttributeName("value");
                foreach (var camera in availableCameras)
                {
                    builder.OpenElement(10, "option");
                    builder.AddAttribute(11, "value", camera[1]);
                    builder.AddContent(13, camera[0]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "id", videoAreaId);
            builder.AddAttribute(16, "class", "w-100 h-100 videoArea d-grid");
            // The spinner shows only in the initial state while no cameras have been reported.
            if (cameraState == CameraState.SelectCamera && availableCameras.Count == 0)
            {
                builder.AddMarkupContent(18, "<div class=\"spinner-border align-self-center justify-self-center\" role=\"status\"></div>");
            }
            builder.CloseElement();

            // IsStreaming, WaitingForCameraStream and PhotoSelected fall through both branches and
            // render no buttons.
            if (cameraState == CameraState.ReadyToTakePhoto)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "text-center");
                builder.OpenComponent<Button>(22);
                builder.AddComponentParameter(23, "Icon", "camera");
                builder.AddComponentParameter(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TakePhoto));
                builder.AddAttribute(25, "ChildContent", (RenderFragment)(content => content.AddContent(26, "Take photo")));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (cameraState == CameraState.PhotoInPreview)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "text-center mt-2");
                builder.OpenComponent<Button>(30);
                builder.AddComponentParameter(31, "Icon", "image_not_supported");
                builder.AddComponentParameter(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCapturedImgPreview));
                builder.AddAttribute(33, "ChildContent", (RenderFragment)(content => content.AddContent(34, "Take new photo")));
                builder.CloseComponent();
                builder.AddMarkupContent(35, "\n        ");
                builder.OpenComponent<Button>(36);
                builder.AddComponentParameter(37, "Icon", "check");
                builder.AddComponentParameter(38, "IsLeftMarginNeeded", true);
                builder.AddComponentParameter(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectPhoto));
                builder.AddAttribute(40, "ChildContent", (RenderFragment)(content => content.AddContent(41, "Select current image")));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The module is imported once, after the first render, when the video area element
            // exists in the DOM.
            if (firstRender)
            {
                await InitiateModule();
            }

            await base.OnAfterRenderAsync(firstRender);
        }
        private IJSObjectReference? module;
        public async Task InitiateModule()
        {
            // Makes repeated calls harmless, so the module is imported and the camera request is
            // sent only once.
            if (module is not null)
            {
                return;
            }

            if (JS is not null)
            {
                // The ticks value makes the URL differ on each import, so the browser fetches the
                // script again instead of reusing a cached copy.
                module = await JS.InvokeAsync<IJSObjectReference>("import", $"./_content/Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp/Shared/Camera/CameraCapture.razor.js?v={DateTime.Now.Ticks}");

                // Not awaited, because the method is async void. InitiateModule returns before the
                // device list exists, and the list arrives later through GetCameras_Response.
                GetCameras_InitiateRequest();
            }
        }

        [Parameter]
        public EventCallback<string> ImageIsUploadingEvent { get; set; }
        public async void StartCameraStream(string selectedCamera)
        {
            if (module is not null)
            {
                try
                {
                    // An image left in preview is cleared before a new stream is drawn into the
                    // same area.
                    if (cameraState == CameraState.PhotoInPreview)
                    {
                        await module.InvokeVoidAsync("clearCapuredImgPreview", videoAreaId);
                    }

                    // Set before the JS call, so it remains IsStreaming even when
                    // startCameraStream throws and only the warning is logged.
                    cameraState = CameraState.IsStreaming;
                    await module.InvokeVoidAsync("startCameraStream", selectedCamera, videoAreaId);
                }
                catch (Exception)
                {
                    // Failures are not rethrown. A warning is written only when that log level is
                    // enabled.
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Could not start camera stream from .NET side");
                    }
                }
            }
        }
        public async void GetCameras_InitiateRequest()
        {
            if (module is not null)
            {
                try
                {
                    // The JS side gets this reference plus the names of two methods to call back:
                    // one for the device list and one for stream readiness.
                    dotNetReference = DotNetObjectReference.Create(this);
                    await module.InvokeVoidAsync("getCameraDeviceList", dotNetReference,
                                                                        nameof(GetCameras_Response),
                                                                        nameof(SetImageStreamState),
                                                                        videoAreaId);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Could not initiate render of FFT graph");
                    }
                }
            }
        }

        [JSInvokable]
        public void GetCameras_Response(List<List<string>> cameraList)
        {
            availableCameras = cameraList;
            if (availableCameras.Count > 0)
            {
                CameraList_SelectedItem = availableCameras[0][1];
            }
            // Wrapped in InvokeAsync because the call comes from JS interop and rendering must run
            // on the component's dispatcher.
            InvokeAsync(StateHasChanged);
        }
        [JSInvokable]
        public void SetImageStreamState(bool isReady)
        {
            // True shows the Take photo button. False moves to WaitingForCameraStream, which shows
            // no buttons.
            cameraState = isReady ? CameraState.ReadyToTakePhoto :
                                    CameraState.WaitingForCameraStream;
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Asks the module to set up the video area. Like the other module calls, it does nothing
        /// before the module is loaded.
        /// </summary>
        public async Task InitiateRender()
        {
            if (module is not null)
            {
                try
                {
                    await module.InvokeVoidAsync("initiate", videoAreaId);
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Could not initiate render of FFT graph");
                    }
                }
            }
        }

        public async Task TakePhoto()
        {
            if (module is not null)
            {
                try
                {
                    // The module receives the reference and the callback name, and calls
                    // TakePhoto_Response once the capture is done.
                    await module.InvokeVoidAsync("takePhoto", videoAreaId, dotNetReference, nameof(this.TakePhoto_Response));
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Could not trigger take photo action.");
                    }
                }
            }
        }

        [JSInvokable]
        public void TakePhoto_Response()
        {
            // PhotoInPreview renders the "Take new photo" and "Select current image" buttons.
            cameraState = CameraState.PhotoInPreview;
        }

        private async Task ClearCapturedImgPreview()
        {
            if (module is not null)
            {
                try
                {
                    await module.InvokeVoidAsync("clearCapuredImgPreview", videoAreaId);
                    // The state goes back to ReadyToTakePhoto only when the JS call succeeded.
                    // After a failure it stays in preview.
                    cameraState = CameraState.ReadyToTakePhoto;
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Could not clear capured image preview.");
                    }
                }
            }
        }

        private async Task SelectPhoto()
        {
            // PhotoSelected renders no buttons, and the flag below disables the select, so the
            // controls are locked during the upload.
            cameraState = CameraState.PhotoSelected;
            IsPhotoUploadInProgress = true;

            // With no argument the callback receives default(string), which is null. This tells
            // the parent that an upload has started, before the image itself is sent at the end.
            await ImageIsUploadingEvent.InvokeAsync();

            if (module is not null)
            {
                try
                {
                    await module.InvokeVoidAsync("uploadPhoto", videoAreaId, dotNetReference, nameof(this.SelectPhoto_Response));
                }
                catch (Exception)
                {
                    if (Log.CheckLogLevel(LogLevel.Warning))
                    {
                        Log.Write(LogLevel.Warning, "Could not request selected photo.");
                    }
                }
            }
        }

        [JSInvokable]
        public async void SelectPhoto_Response(string base64ImageChunk, bool isLastChunk)
        {
            imageDataBuilder.Append(base64ImageChunk);

            if (isLastChunk)
            {
                // Read before Clear so the builder is empty for the next photo. For example,
                // chunks "AAA" then "BB" with isLastChunk true give "AAABB".
                var base64Image = imageDataBuilder.ToString();
                imageDataBuilder.Clear();

                IsPhotoUploadInProgress = false;

                // Clears the preview and, if that succeeds, returns to ReadyToTakePhoto so another
                // photo can be taken.
                await ClearCapturedImgPreview();

                if (module is not null)
                {
                    try
                    {
                        // Tells the module it is no longer busy, which removes the spinner from
                        // the camera stream.
                        await module.InvokeVoidAsync("setIsBusy", false, videoAreaId);
                    }
                    catch (Exception)
                    {
                        if (Log.CheckLogLevel(LogLevel.Warning))
                        {
                            Log.Write(LogLevel.Warning, "Could not remove spinner from camera stream.");
                        }
                    }
                }

                // The parent receives the whole base64 image only after the preview and the busy
                // state have been reset.
                await ImageIsUploadingEvent.InvokeAsync(base64Image);
            }
        }

        /// <summary>
        /// Ordered so that SelectCamera is the default value of cameraState.
        /// </summary>
        enum CameraState
        {
            SelectCamera,
            IsStreaming,
            WaitingForCameraStream,
            ReadyToTakePhoto,
            PhotoInPreview,
            PhotoSelected
        }
    }
}
