/*
 * Collects fixed-length two-channel impulse windows from detected hits and derives time- and
 * frequency-domain summaries of them for a tool status check. ToolCheckSettings holds shared,
 * mutable static limits; a measurement reads its window length from them at construction and its
 * frequency cut-offs on each access. Impulses accumulate through AddImpulse, which also publishes
 * the running hit count. The average, median and last views, and their FFT counterparts, are
 * computed on demand from the stored list. Two measurements are compared through their cropped
 * median spectra, giving one deviation per channel.
 */
using MathNet.Numerics.Statistics;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing;
using System;
using System.Collections.Generic;
using System.Linq;
using SigPack = Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing.SignalProcessingFunctionsDT;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck

{
    /// <summary>
    /// Static, so every measurement and page shares these values, and a change applies to all of
    /// them at once.
    /// </summary>
    public static class ToolCheckSettings
    {
        public static double TriggerLevel { get; set; } = 2.0;

        public static double MinimumAmplitude { get; set; } = 30.0;
        public static double MaximumAmplitude { get; set; } = 100.0;
        public static double AngleSpan { get; set; } = 30.0;
        public static double AngleCenter { get; set; } = 315.0;


        public static double FrequencyLow { get; set; } = 0.0; //Where the graphs are cut on the left
        public static double FrequencyHigh { get; set; } = 800.0; //Where the graphs are cut on the right
        public static double ResultAcceptanceThreshold { get; set; } = 0.75;

        public static int HitAmount { get; set; } = 10; //How many hits should be collected

        public static bool IsVerboseModeActiveOnResultPage { get; set; } = false;

        /// <summary>
        /// Get-only, so the impulse window is always 0.05 s before plus 0.25 s after the hit, 0.3 s
        /// in total.
        /// </summary>
        public static TimeSpan PreHitSampleTime { get; } = TimeSpan.FromSeconds(0.05);

        public static TimeSpan PostHitSampleTime { get; } = TimeSpan.FromSeconds(0.250);



    }
    public class ToolStatusMeasurement
    {
        //The List of data that this ToolStatusMeasurement contains
        public List<Tuple<double[], double[]>> ImpulseList { get; } = new List<Tuple<double[], double[]>>();

        public string CutFileName;
        public double SampleRate { get; }
        /// <summary>
        /// Expected length of each channel of an impulse, fixed at construction; AddImpulse rejects
        /// anything else.
        /// </summary>
        private int numberOfSamples;
        /// <summary>
        /// Read from the settings on every access, so cropping follows the current settings rather
        /// than those in effect at creation.
        /// </summary>
        public double FrequencyLow { get => ToolCheckSettings.FrequencyLow; }
        public double FrequencyHigh { get => ToolCheckSettings.FrequencyHigh; }

        //Extra data source for when a hit is detected
        private readonly DataSource<int> hitDetectedNumberSource = new();
        public ISingleDataSource<int> HitDetectedNumber => hitDetectedNumberSource;

        //Constructor that takes sampleRate
        public ToolStatusMeasurement(double sampleRate)
        {
            SampleRate = sampleRate;
            // Floor of the rate times the 0.3 s window, e.g. 1000 Hz gives 300 samples.
            numberOfSamples = (int)(Math.Floor(SampleRate * (ToolCheckSettings.PreHitSampleTime + ToolCheckSettings.PostHitSampleTime).TotalSeconds));
        }

        //Add an impulse to the list of impulses
        public void AddImpulse(double[][] impulses)
        {
            // impulses[0] is the left channel and impulses[1] the right. A pair with unequal or
            // unexpected lengths is dropped without raising the hit count, and fewer than two
            // arrays throws.
            if (impulses[0].Length == impulses[1].Length && impulses[0].Length == numberOfSamples)
            {
                ImpulseList.Add(new Tuple<double[], double[]>(impulses[0], impulses[1]));
                // Publishes the new count after the add, so subscribers see 1, 2, 3 and so on as
                // hits arrive.
                hitDetectedNumberSource.AddData(ImpulseList.Count);
            }
        }

        //Returns the impulse average of the measurement
        public Tuple<double[], double[], double[]> ImpulseAverage()
        {
            // Like the median and last views, this indexes the first impulse and so throws on an
            // empty list; the time axis steps by one sample period, 1/SampleRate.
            int ImpulseLength = ImpulseList[0].Item1.Length;
            var TimeArray = SigPack.BuildLinearArray(0, ImpulseLength, 1 / SampleRate);
            // Element-wise average of all stored pairs, computed by the signal-processing helper.
            var impulseAverage = SigPack.AverageTupleArrayList(ImpulseList);
            return new Tuple<double[], double[], double[]>(TimeArray, impulseAverage.Item1, impulseAverage.Item2);
        }

        //Returns the impulse median of the measurement
        public Tuple<double[], double[], double[]> ImpulseMedian()
        {
            int ImpulseLength = ImpulseList[0].Item1.Length;
            var TimeArray = SigPack.BuildLinearArray(0, ImpulseLength, 1 / SampleRate);



            double[] medianLeft = new double[ImpulseList[0].Item1.Length];
            double[] medianRight = new double[ImpulseList[0].Item2.Length];
            // Median across all hits at each sample index; with 10 hits every point is the median
            // of 10 values, so a single outlying hit shifts it less than it shifts the average.
            for (int i = 0; i < medianLeft.Length; i++)
            {
                medianLeft[i] = medianLeft[i] = Statistics.Median(ImpulseList.Select(x => x.Item1[i]));
                medianRight[i] = medianRight[i] = Statistics.Median(ImpulseList.Select(y => y.Item2[i]));
            }
            return new Tuple<double[], double[], double[]>(TimeArray, medianLeft, medianRight);
        }

        //Returns the last impulse of the measurement
        public Tuple<double[], double[], double[]> ImpulseLast()
        {
            int ImpulseLength = ImpulseList[0].Item1.Length;
            var TimeArray = SigPack.BuildLinearArray(0, ImpulseLength, 1 / SampleRate);
            // The last item is the most recently added impulse.
            var lastImpulse = ImpulseList.Last();
            return new Tuple<double[], double[], double[]>(TimeArray, lastImpulse.Item1, lastImpulse.Item2);
        }




        public Tuple<double[], double[], double[]> FFTMedian()
        {
            // Unlike the time-domain views, the FFT views return null when there is no data
            // instead of throwing.
            if (ImpulseList == null || ImpulseList.Count == 0)
            {
                return null;
            }

            // The median is taken in the time domain first and then transformed once, unlike
            // FFTAverage, which transforms every hit.
            double[] medianLeft = new double[ImpulseList[0].Item1.Length];
            double[] medianRight = new double[ImpulseList[0].Item2.Length];
            for (int i = 0; i < medianLeft.Length; i++)
            {
                medianLeft[i] = medianLeft[i] = Statistics.Median(ImpulseList.Select(x => x.Item1[i]));
                medianRight[i] = medianRight[i] = Statistics.Median(ImpulseList.Select(y => y.Item2[i]));
            }

            int ImpulseLength = ImpulseList[0].Item1.Length;
            var TimeArray = SigPack.BuildLinearArray(0, ImpulseLength, 1 / SampleRate);

            //The signal is resampled to the FFT size

            int N = 1024; //We pick 1024 as the biggest FFT that will cover all cases
            // The resolution is the reciprocal of the window's last time value; if that is 0.3 s,
            // bins are about 3.33 Hz apart.
            double frequencyResolution = 1 / TimeArray[TimeArray.Length - 1];




            var frequencyArray = SigPack.BuildLinearArray(0, N / 2, frequencyResolution);//This is the new frequency axis for the FFT
            // N evenly spaced points over the same duration, so the impulse is resampled to
            // exactly the FFT length whatever the sample rate.
            var my_pseudo_time_array = SigPack.BuildLinearArray(0, N, (TimeArray[TimeArray.Length - 1]) / N);

            double[] leftMagnitude = new double[frequencyArray.Length];
            double[] rightMagnitude = new double[frequencyArray.Length];

            var resample_left = SigPack.ResampleArray(medianLeft, TimeArray, my_pseudo_time_array);
            var resample_right = SigPack.ResampleArray(medianRight, TimeArray, my_pseudo_time_array);

            double[] ShannonChannel_Left = new double[N];
            // Copied into a fresh N-length buffer because RealFFT works in place; any positions
            // beyond the resampled data stay zero.
            resample_left.CopyTo(ShannonChannel_Left, 0);

            var myFFTHandler_left = new SignalProcessingFunctionsDT.LomontFFT();
            myFFTHandler_left.RealFFT(ShannonChannel_Left, true);

            for (int i = 0; i < N / 2; i++)
            {
                // The transformed buffer holds bins as interleaved real and imaginary pairs; each
                // magnitude is the length of pair i, giving N/2 = 512 values.
                var ampL = Math.Sqrt(Math.Pow(ShannonChannel_Left[2 * i], 2) + Math.Pow(ShannonChannel_Left[2 * i + 1], 2));

                leftMagnitude[i] = ampL;
            }

            double[] ShannonChannel_Right = new double[N];
            resample_right.CopyTo(ShannonChannel_Right, 0);

            var myFFTHandler_right = new SignalProcessingFunctionsDT.LomontFFT();
            myFFTHandler_right.RealFFT(ShannonChannel_Right, true);

            for (int i = 0; i < N / 2; i++)
            {
                var ampL = Math.Sqrt(Math.Pow(ShannonChannel_Right[2 * i], 2) + Math.Pow(ShannonChannel_Right[2 * i + 1], 2));

                rightMagnitude[i] = ampL;
            }



            // The frequency axis comes first, then the left and right magnitudes, the same layout
            // as the time-domain views.
            return new Tuple<double[], double[], double[]>(frequencyArray, leftMagnitude, rightMagnitude);

        }

        //Returns the average FFT of all impulses, optionally as mobility
        public Tuple<double[], double[], double[]> FFTAverage(bool isMobility)
        {
            if (ImpulseList == null || ImpulseList.Count == 0)
            {
                return null;
            }

            int ImpulseLength = ImpulseList[0].Item1.Length;
            var TimeArray = SigPack.BuildLinearArray(0, ImpulseLength, 1 / SampleRate);

            //The signal is resampled to the FFT size

            int N = 1024; //We pick 1024 as the biggest FFT that will cover all cases
            double frequencyResolution = 1 / TimeArray[TimeArray.Length - 1];




            var frequencyArray = SigPack.BuildLinearArray(0, N / 2, frequencyResolution);//This is the new frequency axis for the FFT
            var my_pseudo_time_array = SigPack.BuildLinearArray(0, N, (TimeArray[TimeArray.Length - 1]) / N);
            double[] leftMagnitude = new double[frequencyArray.Length];
            double[] rightMagnitude = new double[frequencyArray.Length];


            //Every measurement is transformed and accumulated into the average FFT,
            //so every measurement contributes to the end result
            foreach (var impulse in ImpulseList)
            {

                // Every hit is resampled and transformed on its own.
                var resample_left = SigPack.ResampleArray(impulse.Item1, TimeArray, my_pseudo_time_array);
                var resample_right = SigPack.ResampleArray(impulse.Item2, TimeArray, my_pseudo_time_array);


                double[] ShannonChannel_Left = new double[N];
                resample_left.CopyTo(ShannonChannel_Left, 0);

                var myFFTHandler_left = new SignalProcessingFunctionsDT.LomontFFT();
                myFFTHandler_left.RealFFT(ShannonChannel_Left, true);

                for (int i = 0; i < N / 2; i++)
                {
                    // Each hit adds its magnitude divided by the hit count, so the result is the
                    // mean of the magnitudes; e.g. with 10 hits each contributes a tenth. Phase
                    // differences between hits cannot cancel here as they would in an average of
                    // the raw signals.
                    leftMagnitude[i] += Math.Sqrt(Math.Pow(ShannonChannel_Left[2 * i], 2) + Math.Pow(ShannonChannel_Left[2 * i + 1], 2)) / ImpulseList.Count;
                }

                double[] ShannonChannel_Right = new double[N];
                resample_right.CopyTo(ShannonChannel_Right, 0);

                var myFFTHandler_right = new SignalProcessingFunctionsDT.LomontFFT();
                myFFTHandler_right.RealFFT(ShannonChannel_Right, true);

                for (int i = 0; i < N / 2; i++)
                {
                    rightMagnitude[i] += Math.Sqrt(Math.Pow(ShannonChannel_Right[2 * i], 2) + Math.Pow(ShannonChannel_Right[2 * i + 1], 2)) / ImpulseList.Count;
                }
            }

            // Mobility divides each magnitude by its bin's frequency; the first bin, at the start
            // of the frequency axis, is then set to zero so it carries no quotient.
            if (isMobility)
            {
                leftMagnitude = SigPack.TwoArrayDivide(leftMagnitude, frequencyArray);
                leftMagnitude[0] = 0;
                rightMagnitude = SigPack.TwoArrayDivide(rightMagnitude, frequencyArray);
                rightMagnitude[0] = 0;
            }

            return new Tuple<double[], double[], double[]>(frequencyArray, leftMagnitude, rightMagnitude);

        }

        //Returns the FFT of the last impulse, optionally as mobility
        public Tuple<double[], double[], double[]> FFTLast(bool isMobility)
        {
            if (ImpulseList == null || ImpulseList.Count == 0)
            {
                return null;
            }

            int ImpulseLength = ImpulseList[0].Item1.Length;
            var TimeArray = SigPack.BuildLinearArray(0, ImpulseLength, 1 / SampleRate);

            int N = 1024; //We pick 1024 as the biggest FFT that will cover all cases
            double frequencyResolution = 1 / TimeArray[TimeArray.Length - 1];




            var frequencyArray = SigPack.BuildLinearArray(0, N / 2, frequencyResolution);//This is the new frequency axis for the FFT
            var my_pseudo_time_array = SigPack.BuildLinearArray(0, N, (TimeArray[TimeArray.Length - 1]) / N);
            double[] leftMagnitude = new double[frequencyArray.Length];
            double[] rightMagnitude = new double[frequencyArray.Length];


            // Only the newest hit is transformed, so this view changes with each added impulse.
            var LastItem = ImpulseList[ImpulseList.Count - 1].Item1;
            var LastItemRight = ImpulseList[ImpulseList.Count - 1].Item2;

            var resample_left = SigPack.ResampleArray(LastItem, TimeArray, my_pseudo_time_array);
            var resample_right = SigPack.ResampleArray(LastItemRight, TimeArray, my_pseudo_time_array);


            double[] ShannonChannel_Left = new double[N];
            resample_left.CopyTo(ShannonChannel_Left, 0);

            var myFFTHandler_left = new SignalProcessingFunctionsDT.LomontFFT();
            myFFTHandler_left.RealFFT(ShannonChannel_Left, true);

            for (int i = 0; i < N / 2; i++)
            {
                var ampL = Math.Sqrt(Math.Pow(ShannonChannel_Left[2 * i], 2) + Math.Pow(ShannonChannel_Left[2 * i + 1], 2));

                leftMagnitude[i] = ampL;
            }
            double[] ShannonChannel_Right = new double[N];
            resample_right.CopyTo(ShannonChannel_Right, 0);

            var myFFTHandler_right = new SignalProcessingFunctionsDT.LomontFFT();
            myFFTHandler_right.RealFFT(ShannonChannel_Right, true);

            for (int i = 0; i < N / 2; i++)
            {
                var ampL = Math.Sqrt(Math.Pow(ShannonChannel_Right[2 * i], 2) + Math.Pow(ShannonChannel_Right[2 * i + 1], 2));

                rightMagnitude[i] = ampL;
            }

            if (isMobility)
            {
                leftMagnitude = SigPack.TwoArrayDivide(leftMagnitude, frequencyArray);
                leftMagnitude[0] = 0;
                rightMagnitude = SigPack.TwoArrayDivide(rightMagnitude, frequencyArray);
                rightMagnitude[0] = 0;
            }

            return new Tuple<double[], double[], double[]>(frequencyArray, leftMagnitude, rightMagnitude);

        }

        //Compares the cropped median FFTs of this and another measurement, per channel
        public (double, double) CalculateDeviationValue(ToolStatusMeasurement otherMeasurement)
        {
            // Both spectra are median FFTs cropped to each measurement's own frequency limits,
            // which both read from the shared settings.
            var my_fft = SigPack.CropFFT(this.FFTMedian(), this.FrequencyLow, this.FrequencyHigh);

            var my_frequency = my_fft.Item1;
            var my_FFT_left = my_fft.Item2;
            var my_FFT_right = my_fft.Item3;

            var others_fft = SigPack.CropFFT(otherMeasurement.FFTMedian(), otherMeasurement.FrequencyLow, otherMeasurement.FrequencyHigh);

            var others_frequency = others_fft.Item1;
            var others_FFT_left = others_fft.Item2;
            var others_FFT_right = others_fft.Item3;



            // The comparison score is turned into a deviation by subtracting it from 1, separately
            // for the left and right channels.
            var deviationLeft = 1 - SigPack.TwoArrayCompare(my_FFT_left, others_FFT_left);
            var deviationRight = 1 - SigPack.TwoArrayCompare(my_FFT_right, others_FFT_right);


            return (deviationLeft, deviationRight);


        }

    }
}
