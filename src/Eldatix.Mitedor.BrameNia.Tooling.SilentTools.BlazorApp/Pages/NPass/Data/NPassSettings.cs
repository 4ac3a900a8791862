/*
 * Bundles the display strings and unit settings. Any constructor that is not given one of the two
 * fills it with a new empty instance, so neither starts null unless null is passed in.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data
{
    public class NPassSettings
    {
        public NPassStrings Strings { get; set; }

        public NPassUnits Units { get; set; }

        public NPassSettings()
        {
            Strings = new NPassStrings();
            Units = new NPassUnits();
        }

        public NPassSettings(NPassUnits units)
        {
            Strings = new NPassStrings();
            Units = units;
        }

        public NPassSettings(NPassStrings strings)
        {
            Strings = strings;
            Units = new NPassUnits();
        }

        public NPassSettings(NPassStrings strings, NPassUnits units)
        {
            Strings = strings;
            Units = units;
        }
    }
}
