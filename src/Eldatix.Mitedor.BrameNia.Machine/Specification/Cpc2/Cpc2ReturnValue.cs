namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    /// <summary>
    /// Action return values written back to a CPC2 machine channel.
    /// </summary>
    public enum Cpc2ReturnValue : ushort
    {
        Ok = 0
    }
}
