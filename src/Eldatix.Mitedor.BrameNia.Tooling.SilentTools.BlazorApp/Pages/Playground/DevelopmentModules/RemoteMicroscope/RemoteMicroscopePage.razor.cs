/*
 * Blazor page that fetches a camera list from a remote server, shows a live feed from the chosen
 * camera and saves captured stills to local storage. The camera fetch sets isValidHostAddress,
 * which gates both streaming and capture. Streaming only builds a feed URL and starts a one-second
 * timer whose ticks re-render the page. Capture stops that timer, posts to /capture, decodes the
 * Base64 image, writes it to the "microscope" storage path and keeps it as a data URL. Changing
 * the host cancels a pending fetch through the shared cts field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata;
using Eldatix.Mitedor.Common;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.RemoteMicroscope;

public partial class RemoteMicroscopePage: ComponentBase, IDisposable
{
    private HttpClient httpClient = new HttpClient();

    private string[] HostAddressAvailable { get; set; } = { "http://10.20.30.42:8123", "http://127.0.0.1:8123" };
    private string HostAddress = "";
    private string streamingUrl = "";
    private string flaskServerResponseMessage = "No image captured yet!";
    private List<Microscope> remoteMicroscopes = new List<Microscope>();

    /// <summary>
    /// Ticks every 1000 ms on a thread-pool thread, so the handler must go through InvokeAsync to
    /// re-render; ticks repeat until Stop or Dispose.
    /// </summary>
    private System.Timers.Timer cameraStatusTimer = new System.Timers.Timer(1000);

    private bool isImageCaptured = false;
    private int selectedMicroscopeIndex = 0;
    private string fileName;
    private string capturedImageData;

    private CancellationTokenSource cts;
    /// <summary>
    /// Seconds; each camera fetch gets a token that cancels after this, which sends it to the
    /// OperationCanceledException branch.
    /// </summary>
    private double timeOut = 30;
    private string defaultFileName = "Image";

    [Inject] public ProcessMetadataService processMetadataService { get; set; }
    [Inject] public IStoragePathProvider storagePathProvider { get; set; }

    private bool isValidHostAddress { get; set; } = false;
    private bool isUpdatingHostAddress { get; set; } = false;

    /// <summary>
    /// The Elapsed handler is attached once here, so starting and stopping the timer later never
    /// adds duplicate handlers.
    /// </summary>
    public RemoteMicroscopePage()
    {
         HostAddress = HostAddressAvailable[1]; // this machine; the lab address is picked on the page
         // Set up the timer event handler to update camera status
         cameraStatusTimer.Elapsed += async (sender, e) => await UpdateCameraStatus();
    }

    private async Task UpdateCameraStatus()
    {
        // Trigger a re-render to update the UI
        await InvokeAsync(StateHasChanged);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    /// <summary>
    /// Runs each time parameters are set, so the camera list is fetched again each time. On success
    /// streaming has already started inside the fetch; on failure this call does nothing because
    /// isValidHostAddress is false.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Call the async method to fetch available cameras
        await FetchAvailableCameras();
        await StartStreamingAsync();
    }

    /// <summary>
    /// e is null when called from OnParametersSetAsync, which fetches from the current HostAddress;
    /// a change event switches the host first.
    /// </summary>
    private async Task FetchAvailableCameras(ChangeEventArgs e = null)
    {
        flaskServerResponseMessage = "Loading...";
        if (e != null)
        {
            // Cancel the previous request
            cts?.Cancel();
            cts?.Dispose();
            isUpdatingHostAddress = true;
            HostAddress = e.Value.ToString();
        }

        cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeOut));
        try
        {
            string responseString = await httpClient.GetStringAsync(HostAddress + "/list_cameras", cts.Token);

            // A JSON body of "null" deserialises to null and becomes an empty list, which falls
            // into the "No cameras found" branch below.
            remoteMicroscopes = JsonSerializer.Deserialize<List<Microscope>>(responseString) ?? new List<Microscope>();

        }
        catch (OperationCanceledException)
        {
            flaskServerResponseMessage = "Error: Request timed out or cancelled.";
            remoteMicroscopes = new List<Microscope>();
            isValidHostAddress = false;
        }
        catch (HttpRequestException exception)
        {
            flaskServerResponseMessage = "Error: " + exception.Message;
            remoteMicroscopes = new List<Microscope>();
            isValidHostAddress = false;
        }
        finally
        {
            isUpdatingHostAddress = false;
        }

        // Both caught failures leave an empty list, so this check also sends them to the else
        // branch. That branch replaces their error text with "No cameras found". A server
        // answering [] ends there too.
        if (remoteMicroscopes?.Count > 0)
        {
            // Uses the first camera's Index property, not position 0: if the first entry has Index
            // 2, camera 2 is selected.
            selectedMicroscopeIndex = remoteMicroscopes.FirstOrDefault()?.Index ?? 0;
            isValidHostAddress = true;
            this.flaskServerResponseMessage = "Cameras fetched successfully.";
            await StartStreamingAsync();
        }
        else
        {
            remoteMicroscopes = new List<Microscope>();
            isValidHostAddress = false;
            flaskServerResponseMessage = "No cameras found";
        }
        // Call StateHasChanged to refresh the UI
        await InvokeAsync(StateHasChanged);
    }
    
    private async Task OnMicroscopeSelectedAsync(ChangeEventArgs e)
    {
        // The event value must be an integer camera index; int.Parse throws on any other text.
        selectedMicroscopeIndex = int.Parse(e.Value.ToString());
        await StartStreamingAsync();
    }

    private async Task StartStreamingAsync()
    {
        try
        {
            // With an invalid host, streamingUrl keeps its previous value and the timer is not
            // started.
            if (isValidHostAddress)
            {
                streamingUrl = $"{HostAddress}/video_feed/{selectedMicroscopeIndex}";
                cameraStatusTimer?.Start();
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception exception)
        {
            flaskServerResponseMessage = "Error starting streaming: " + exception.Message;
        }
    }
    
    //Create a button to capture and save the image
    public async Task CaptureImageAndSaveAsync()
    {
        // Stops re-render ticks during capture; CaptureNewImageAsync restarts them through
        // StartStreamingAsync.
        cameraStatusTimer?.Stop();
        // Create a dictionary with the parameters
        var cameraIndex = selectedMicroscopeIndex;
        if (isValidHostAddress)
        {
            // Sent as form fields camera_index and filename; the selected index is copied first so
            // it is the one sent.
            var parameters = new[]
            {
            new KeyValuePair<string, string>("camera_index", cameraIndex.ToString()),
            new KeyValuePair<string, string>("filename", this.fileName)
        };
            
            var content = new FormUrlEncodedContent(parameters);
            
            try
            {
                // Send the POST request to the Flask server
                var response = await httpClient.PostAsync(HostAddress +  "/capture", content);
                
                // Check if the request was successful
                if (response.IsSuccessStatusCode)
                {
                    // Parse the JSON response using FlaskServerResponse class
                    var responseData = await response.Content.ReadAsStringAsync();
                    var flaskResponse = JsonSerializer.Deserialize<FlaskServerResponse>(responseData);

                    if (flaskResponse != null && flaskResponse.ImageData != null)
                    {
                        // Decode the Base64 encoded image data
                        var imageBytesContent = Convert.FromBase64String(flaskResponse.ImageData);

                        // Create file name using date & time
                        var currentTime = DateTime.Now;
                        // Local time as yyyyMMddTHHmmss, e.g. 14:05:09 gives a suffix ending
                        // T140509.
                        string dateTimeString = $"{currentTime:yyyyMMdd}T{currentTime:HHmmss}";

                        // Create a filename with the format filename_YYYmmddTHHMMSS
                        string fileRawName = Path.GetFileNameWithoutExtension(flaskResponse.FileName);
                        // The server's file name is stripped of its extension, and a blank result
                        // falls back to "Image", giving Image_<stamp>.jpg. The local fileName
                        // hides the field of the same name.
                        string filePath = string.IsNullOrWhiteSpace(fileRawName) ? defaultFileName : fileRawName;
                        string fileName = filePath + "_" + dateTimeString + ".jpg";
                        var filePathSaved = storagePathProvider.GetPathForFile(fileName, "microscope");
                        
                        await File.WriteAllBytesAsync(filePathSaved, imageBytesContent);

                        // The data URL lets the page show the still without reading the saved file
                        // back.
                        capturedImageData = "data:image/png;base64," + flaskResponse?.ImageData;
                        isImageCaptured = true;
                        this.flaskServerResponseMessage = "Image captured successfully as " + fileName + " with resolution " + flaskResponse?.Resolution;
                    }
                    else
                    {
                        this.flaskServerResponseMessage = "Got response from server, but it was empty or could not be deserialised.";
                    }
                }
                else
                {
                    this.flaskServerResponseMessage = "Error capturing and saving image";
                }
            }
                catch (HttpRequestException exception)
                {
                    this.flaskServerResponseMessage = "Request failed: " + exception.Message;
                }
            }
            else
            {
                this.flaskServerResponseMessage =  "Invalid host address";
            }
    }
    //Create a button to capture a new image
    public async Task CaptureNewImageAsync()
    {
        // Clears the capture result and restarts the feed and its re-render timer.
        isImageCaptured = false;
        flaskServerResponseMessage = "No image captured yet!"; 
        await StartStreamingAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Ordinal string comparison against the current HostAddress.
    /// </summary>
    private bool IsSelectedHostAddress(string address) => HostAddress == address;
    
    /// <summary>
    /// Disposing the timer stops further re-renders after the component is removed; cancelling cts
    /// ends any pending camera fetch.
    /// </summary>
    public void Dispose()
    {
        this.cameraStatusTimer?.Dispose();
        this.cts?.Cancel();
        this.cts?.Dispose();
    }
}
