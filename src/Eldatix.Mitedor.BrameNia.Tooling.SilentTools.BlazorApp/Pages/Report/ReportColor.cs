/*
 * Holds a color as four byte channels that System.Text.Json reads and writes under the fixed
 * property names R, G, B and A.
 */
using System.Text.Json.Serialization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

public class ReportColor
{
    [JsonPropertyName("R")]
    public byte R { get; set; }
    
    [JsonPropertyName("G")] 
    public byte G { get; set; }
    
    [JsonPropertyName("B")]
    public byte B { get; set; }
    
    /// <summary>
    /// Alpha is 1 both from the parameterless constructor and when the other constructor gets no
    /// alpha argument.
    /// </summary>
    [JsonPropertyName("A")]
    public byte A { get; set; } = 1;
    
    public ReportColor() { }
    
    public ReportColor(byte r, byte g, byte b, byte a = 1)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }
}
