/*
 * Declares the cutting head types of the old blob format, which has only a right-hand head.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.Old;

public enum CuttingHeadType
{
    RIGHT_HEAD
}
