/*
 * Adds an extension method on BrameNiaDataModel with an accelerometer-source return type, whose
 * body returns null for any model.
 */
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Electronics.DataModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.DataModel
{
    public static class CreateSourceFromDataModel
    {


        public static IAccelerometerSource CreateAccelerometerSourceAsync(this BrameNiaDataModel brameNiaDataModel)
        {

            return null;
        }
    }
}
