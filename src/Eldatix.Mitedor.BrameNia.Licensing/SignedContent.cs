namespace Eldatix.Mitedor.BrameNia.Licensing
{
    /// <summary>
    /// Content and the base64 signature of its JSON, as the licence server signs it (license file import, V3 response).
    /// </summary>
    public class SignedContent<T>
    {
        public string Signature { get; set; }
        public T Content { get; set; }
    }
}
