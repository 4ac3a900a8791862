/*
 * Holds the string values needed to save a recording in settable properties with no validation or
 * defaults, so each starts out null until a caller assigns it.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Process
{
    public class SaveRecordingModel
    {
        // for metadata reasons
        public string ComponentId { get; set; }
        public string BatchNumber { get; set; }
        public string OperationId { get; set; }

        // for the DataModel Comment property
        public string Comment { get; set; }
        /// <summary>
        /// Nothing links these values to Comment or to each other; each is set on its own.
        /// </summary>
        public string MachineName { get; set; }
        public string MachineNumber { get; set; }
        public string PartSerialNumber { get; set; }
        public string ProcessId { get; set; }
    }
}
