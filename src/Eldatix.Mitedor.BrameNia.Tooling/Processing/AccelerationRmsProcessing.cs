/*
 * Reduces the accelerometer's X, Y and Z to one recorded value: their vector length is buffered,
 * reduced to an RMS, passed through a logarithm and then a linear map.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Tooling.Processing
{
    public class AccelerationRmsProcessing : SensorProcessing
    {
        private const int KDefaultBufferMultiplier = 3;

        public AccelerationRmsProcessing(IAccelerometerSource input, int bufferMultiplier = KDefaultBufferMultiplier) : 
            base(input)
        {
            const int inputMultipleChannelsAndv3 = 9;

            var length = new Vector3Length(input.X, input.Y, input.Z, true);

            // Both sizes scale with the sensor buffer. With the default multiplier 3 and a
            // BufferSize of 100, the arguments are 3*100*9 = 2700 and 100*9 = 900.
            var buffer = new CollectBuffer<double>(
                length, 
                bufferMultiplier * input.BufferSize * inputMultipleChannelsAndv3, 
                input.BufferSize * inputMultipleChannelsAndv3);

            AddProcessingUnit("buffer", buffer);

            var rms = new Rms(buffer);
            AddProcessingUnit("rms", rms);

            // Only the buffer and RMS stages are registered as processing units, so the logarithm
            // and the map stay unnamed.
            var log = new Logarithm(rms, 10);

            var map = new LinearMap(log, -1.4, 3, 0, 1);

            OutputAccelerationRms = map;
        }

        [RecordingValue("SurfaceFinishRMS", DataClassification.Processed, "c0f1a2b4-3d7e-4a8f-9b5c-6d0e5f1b2c3d", UnitOfMeasurement = "%")]
        public ISingleDataSource<double> OutputAccelerationRms { get; }
    }
}
