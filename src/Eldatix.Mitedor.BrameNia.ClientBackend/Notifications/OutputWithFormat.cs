/*
 * Pairs an arbitrary output object with a format string; both are stored as given, without checks
 * or conversion.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class OutputWithFormat
    {
        public object OutputObject { get; }
        public string Format { get; }

        public OutputWithFormat(object outputObject, string format)
        {
            OutputObject = outputObject;
            Format = format;
        }
    }
}
