using System.IO;
using IStartStreamParameters = Eldatix.Mitedor.BrameNia.Electronics.IStartStreamParameters;
using Adxl357Range = Eldatix.Mitedor.BrameNia.Electronics.Sensors.Adxl357.Adxl357Range;
using Adxl357Resolution = Eldatix.Mitedor.BrameNia.Electronics.Sensors.Adxl357.Adxl357Resolution;

namespace Eldatix.Mitedor.BrameNia.Electronics.Pacman
{
    public class PacmanStartStreamParameters : IStartStreamParameters
    {
        /// <summary>
        /// Gets or sets the buffer size.
        /// </summary>
        public int BufferSize { get; set; } = 128;

        /// <summary>
        /// Gets or sets the sample rate in Hz.
        /// </summary>
        public double SampleRate { get; set; } = 2000;

        /// <summary>
        /// Gets or sets the accelerometer range.
        /// </summary>
        public Adxl357Range AccelerometerRange { get; set; } = Adxl357Range.G40;

        /// <summary>
        /// Gets or sets the accelerometer resolution.
        /// </summary>
        public Adxl357Resolution AccelerometerResolution { get; set; }

        /// <summary>
        /// Gets or sets flags for enabling the X-, Y- and Z-channels.
        /// </summary>
        public bool[] EnabledAccelerometerChannels { get; set; } = { true, true, true };

        /// <summary>
        /// Gets the parameters blob.
        /// </summary>
        /// <returns>The bytes.</returns>
        public byte[] GetBytes()
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);

            writer.Write((ushort) System.Math.Round(SampleRate));
            writer.Write((byte) BufferSize);
            foreach (var enabled in EnabledAccelerometerChannels)
            {
                writer.Write((byte) (enabled ? 1 : 0));
            }
            writer.Write((byte) AccelerometerRange);
            writer.Write((byte) AccelerometerResolution);

            return stream.ToArray();
        }

        public static PacmanStartStreamParameters Create(params byte[] inputBytes)
        {
            var parameters = new PacmanStartStreamParameters();
            using var stream = new MemoryStream(inputBytes);
            using var reader = new BinaryReader(stream);
            parameters.SampleRate = reader.ReadUInt16();
            parameters.BufferSize = reader.ReadByte();
            for (var i = 0; i < parameters.EnabledAccelerometerChannels.Length; i++)
            {
                parameters.EnabledAccelerometerChannels[i] = reader.ReadBoolean();
            }
            parameters.AccelerometerRange = (Adxl357Range) reader.ReadByte();
            parameters.AccelerometerResolution = (Adxl357Resolution) reader.ReadByte();

            return parameters;
        }
    }
}
