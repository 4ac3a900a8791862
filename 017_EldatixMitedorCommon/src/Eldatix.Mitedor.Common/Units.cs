// The namespaces that TimeIntegrator and Vector3Length import; none of their types is used by the files here.
namespace Eldatix.Mitedor.Common.Units
{
}

namespace Eldatix.Mitedor.Common.Processing.Unit
{
}
