/*
 * Runs an FFT over a window collected by a CollectBuffer that the constructor builds around a
 * double stream. The WindowSize override keeps that buffer's Size equal to the window.
 * SamplesBeforeInvalidate and IsFull read or write the same buffer through Inputs[0].
 */
namespace Eldatix.Mitedor.Common.Processing
{
    public class MovingFft : Fft
    {
        public MovingFft(ISingleDataSource<double> input, int windowSize, int samplesBeforeInvalidate, double sampleRate)
            : base(new CollectBuffer<double>(input, windowSize, samplesBeforeInvalidate, true), windowSize, sampleRate)
        {
            WindowSize = windowSize;
        }

        public override int WindowSize
        {
            get => base.WindowSize;
            set
            {
                base.WindowSize = value;
                ((CollectBuffer<double>)Inputs[0]).Size = WindowSize;
            }
        }

        public int SamplesBeforeInvalidate
        {
            get => ((CollectBuffer<double>)Inputs[0]).SamplesBeforeInvalidate;
            set => ((CollectBuffer<double>)Inputs[0]).SamplesBeforeInvalidate = value;
        }

        public bool IsFull => ((CollectBuffer<double>)Inputs[0]).IsFull;
    }
}
