/*
 * Controller families, implicitly numbered: Smooth is 0, Matrix is 1.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

public enum MazakControllerType
{
    Smooth,
    Matrix,
}
