using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.RemoteMicroscope;

/// <summary>
/// A camera listed by the microscope server's /list_cameras.
/// </summary>
public class Microscope
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("fps")]
    public double Fps { get; set; }

    [JsonPropertyName("backend")]
    public string? Backend { get; set; }

    [JsonPropertyName("is_opened")]
    public bool IsOpened { get; set; }
}

/// <summary>
/// The microscope server's answer to /capture: the image as Base64, its file name and resolution.
/// </summary>
public class FlaskServerResponse
{
    [JsonPropertyName("image_data")]
    public string? ImageData { get; set; }

    [JsonPropertyName("filename")]
    public string? FileName { get; set; }

    [JsonPropertyName("resolution")]
    public object? Resolution { get; set; }
}
