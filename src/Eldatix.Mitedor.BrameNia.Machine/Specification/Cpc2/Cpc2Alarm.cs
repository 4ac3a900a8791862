namespace Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc2
{
    /// <summary>
    /// Alarm information codes sent with a CPC2 channel alarm (0 is no alarm).
    /// </summary>
    public enum Cpc2Alarm : ushort
    {
        ChangeToughness = 1
    }
}
