/*
 * Axis kinds, linear or rotational; with no access modifier the enum is internal.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms;

enum AxisMode
{
    Linear,
    Rotational
}
