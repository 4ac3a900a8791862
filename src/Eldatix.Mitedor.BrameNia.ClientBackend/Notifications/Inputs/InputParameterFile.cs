/*
 * File upload field with no prefill, so its response starts null; it also records whether several
 * files are allowed and which types are accepted.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications.Inputs
{
    public class InputParameterFile : InputParameter<IEnumerable<FileRequestInfo>>
    {
        public bool IsMultiFile { get; }
        public string[] FileTypes { get; }

        public InputParameterFile(string label, bool isRequired, bool isMultiFile, params string[] fileTypes) :
            base(label, InputType.File, isRequired, null)
        {
            IsMultiFile = isMultiFile;
            // This is an empty array when no file types are passed.
            FileTypes = fileTypes;
        }
    }
}
