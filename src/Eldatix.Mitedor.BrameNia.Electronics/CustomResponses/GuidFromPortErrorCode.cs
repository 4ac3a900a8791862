namespace Eldatix.Mitedor.BrameNia.Electronics.CustomResponses
{
    /// <summary>
    /// The error byte of a root node's GetGuidFromPort response; NoResponse when the port did not answer.
    /// </summary>
    public enum GuidFromPortErrorCode : byte
    {
        NoErrors = 0,
        InvalidPortNumber = 1,
        UnableToRetrieveGuid = 2,
        NoResponse = 0xFF,
    }
}
