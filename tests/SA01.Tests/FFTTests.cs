/*
 * xUnit tests for milaNo.FFT. They check the shapes of window functions and their compensation
 * factors, and the list of window types. They also check forward real-to-complex transforms
 * through the MathNet and MKL back ends, including how MKL averaging restarts. Three helpers
 * support them: one builds a sine that lands exactly on a bin, one fetches a computed window of a
 * given width, and one turns a bin's RE and IM parts into a magnitude.
 */
using System;
using System.Linq;
using milaNo.FFT;
using Xunit;
using static milaNo.FFT.MKLWrapper;

namespace SA01.Tests
{
    public class FFTTests
    {
        const int N = 1024;

        /// <summary>
        /// The sine runs exactly bin cycles over length samples, so its energy falls on that one
        /// bin. For example, bin 37 with N = 1024 gives a peak at index 37.
        /// </summary>
        static double[] Sine(double amplitude, int bin, int length = N) =>
            Enumerable.Range(0, length).Select(n => amplitude * Math.Sin(2 * Math.PI * bin * n / length)).ToArray();

        /// <summary>
        /// Width is set before Precompute, so the array that is copied out has that many samples.
        /// </summary>
        static double[] Shape(FFT.WindowType type, int width)
        {
            var win = new FFT().GetWindow(type);
            win.Width = width;
            win.Precompute();
            return win.CopyToArray();
        }

        static double Magnitude(FFT.FFTResult r, int bin) => Math.Sqrt(r.RE[bin] * r.RE[bin] + r.IM[bin] * r.IM[bin]);

        [Fact]
        public void WindowShapes()
        {
            // At width 101, index 50 is the centre and index 0 an edge. The expected values are
            // 4.16344 and -0.01646, so this window peaks above 1 and dips slightly below zero at
            // its ends.
            var hft70 = Shape(FFT.WindowType.HFT70, 101);
            Assert.Equal(1 + 1.90796 + 1.07349 + 0.18199, hft70[50], 6);
            Assert.Equal(1 - 1.90796 + 1.07349 - 0.18199, hft70[0], 6);

            var kaiser = new MathNet.Filtering.Windowing.Kaiser(3.0);
            // Both ends must equal 1/I0(3π) and the centre exactly 1. The window is therefore
            // scaled to a peak of 1 and is symmetric over indexes 0 to 100.
            var k = Shape(FFT.WindowType.Kaiser3, 101);
            Assert.Equal(1 / kaiser.I0(Math.PI * 3.0), k[0], 9);
            Assert.Equal(1 / kaiser.I0(Math.PI * 3.0), k[100], 9);
            Assert.Equal(1.0, k[50], 9);

            // This window must reach exactly zero at both ends.
            var ftsrs = Shape(FFT.WindowType.FTSRS, 101);
            Assert.Equal(0.0, ftsrs[0], 9);
            Assert.Equal(0.0, ftsrs[100], 9);
        }

        [Fact]
        public void CompensationOfOnesAndHann()
        {
            // A window of all ones must need no correction: both factors are 1.
            var ones = new FFT.WindowCompensation(Enumerable.Repeat(1.0, 64).ToArray());
            Assert.Equal(1.0, ones.Amplitude, 12);
            Assert.Equal(1.0, ones.Noise, 12);
            // A long Hann window must give a Noise factor of about 1.5, checked to 2 decimals.
            var hann = new FFT.WindowCompensation(Shape(FFT.WindowType.Hann, 4096));
            Assert.Equal(1.5, hann.Noise, 2);

            // A double-precision window of another type in between must not leave the float cache stale.
            var fft = new FFT();
            // The input is all ones, so each windowed output equals the window itself and can be
            // compared with Shape directly.
            var flat = Enumerable.Repeat(1.0, 64).ToArray();
            fft.WindowFloat(flat, FFT.WindowType.Hann);
            fft.Window(flat, FFT.WindowType.Blackman);
            var blackman = fft.WindowFloat(flat, FFT.WindowType.Blackman);
            // The last float call must use Blackman, not the earlier Hann. Compensation must also
            // match the one computed from that last output.
            Assert.Equal(Shape(FFT.WindowType.Blackman, 64)[10], blackman[10], 6);
            Assert.Equal(new FFT.WindowCompensation(blackman).Amplitude, fft.Compensation.Amplitude, 9);
        }

        [Fact]
        public void WinTypesKeysEveryWindowButNoneByDescription()
        {
            // There is one entry per WindowType except None. The keys are display texts, such as
            // "Blm-Harris", rather than enum names.
            var types = new FFT().WinTypes(256);
            Assert.Equal(Enum.GetValues(typeof(FFT.WindowType)).Length - 1, types.Count);
            Assert.Contains("Blm-Harris", types.Keys);
            Assert.DoesNotContain("None", types.Keys);
        }

        [Fact]
        public void MathNetTransformPeaksAtTheSineBin()
        {
            // For N = 1024 there are N/2 = 512 power bins, and the largest must sit at the sine's
            // bin, 37.
            var result = new FFTMathNet().ForwardR2C(Sine(1, 37), FFT.WindowType.Hann, FFT.ResultType.Power);
            Assert.Equal(N / 2, result.Power.Length);
            Assert.Equal(37, Array.IndexOf(result.Power, result.Power.Max()));
        }

        [Fact]
        public void MklAveragedTransformGivesPowerAndAmplitude()
        {
            var ft = new FFTMKLF();
            // Depth 0 means no averaging. A sine of amplitude 0.5 must give Power 0.25 (0.5²) at
            // bin 100 after the Hann window.
            var power = ft.ForwardR2C_AVG(Sine(0.5, 100), FFT.WindowType.Hann, 0, FFT.ResultType.Power);
            Assert.Equal(FFT.ResultType.Power, power.ResultType);
            Assert.Equal(N / 2, power.Power.Length);
            Assert.Equal(0.25, power.Power[100], 3);

            // The complex result at the same bin must have magnitude 0.5, equal to the amplitude.
            var complex = ft.ForwardR2C_AVG(Sine(0.5, 100), FFT.WindowType.Hann, 0, FFT.ResultType.Complex);
            Assert.Equal(0.5, Magnitude(complex, 100), 3);

            // A constant 0.3 must give 0.09 (0.3²) at bin 0.
            var dc = ft.ForwardR2C_AVG(Enumerable.Repeat(0.3, N).ToArray(), FFT.WindowType.Hann, 0, FFT.ResultType.Power);
            Assert.Equal(0.09, dc.Power[0], 4);
        }

        [Fact]
        public void MklAveragingRestartsOnDepthOrLengthChangeAndClearsAtZero()
        {
            var ft = new FFTMKLF();
            // Depth 4 is primed with three frames of amplitude 1, then fed one frame of amplitude
            // 3. The range accepts a mix of the two, for example a plain mean of (1+1+1+3)/4 =
            // 1.5.
            for (int i = 0; i < 3; i++)
                ft.ForwardR2C_AVG(Sine(1, 64), FFT.WindowType.None, 4, FFT.ResultType.Complex);
            var mixed = ft.ForwardR2C_AVG(Sine(3, 64), FFT.WindowType.None, 4, FFT.ResultType.Complex);
            Assert.InRange(Magnitude(mixed, 64), 1.1, 1.9);

            // After the depth changes to 2, the result must be exactly 3, so none of the earlier
            // frames remain.
            var newDepth = ft.ForwardR2C_AVG(Sine(3, 64), FFT.WindowType.None, 2, FFT.ResultType.Complex);
            Assert.Equal(3, Magnitude(newDepth, 64), 6);

            // A 2048-sample input gives 1024 bins. The magnitude must be exactly 5, so a change of
            // length also restarts the average.
            var newLength = ft.ForwardR2C_AVG(Sine(5, 64, 2048), FFT.WindowType.None, 2, FFT.ResultType.Complex);
            Assert.Equal(1024, newLength.RE.Length);
            Assert.Equal(5, Magnitude(newLength, 64), 6);

            // Depth 0 returns the frame as it is (magnitude 2). The next call at depth 2 must give
            // exactly 1, so the depth-0 call cleared the history.
            var off = ft.ForwardR2C_AVG(Sine(2, 64, 2048), FFT.WindowType.None, 0, FFT.ResultType.Complex);
            Assert.Equal(2, Magnitude(off, 64), 6);
            var again = ft.ForwardR2C_AVG(Sine(1, 64, 2048), FFT.WindowType.None, 2, FFT.ResultType.Complex);
            Assert.Equal(1, Magnitude(again, 64), 6);
        }

        [Fact]
        public void MklPlainTransforms()
        {
            // An unwindowed sine of amplitude 1 at bin 10 must give Power 4.0 from the plain
            // transform.
            var plain = new FFTMKLF().ForwardR2C(Sine(1, 10), FFT.WindowType.None, FFT.ResultType.Power);
            Assert.Equal(4.0, plain.Power[10], 4);

            // For 1024 input samples the raw output has N + 2 = 1026 floats. Bin k sits at indexes
            // 2k and 2k+1, so bin 10 is at 20 and 21.
            var raw = MKL_FFT_R2C(Sine(1, 10).Select(a => (float)a).ToArray());
            Assert.Equal(N + 2, raw.Length);
            // A unit sine must reach N/2 = 512 there.
            Assert.Equal(N / 2, Math.Sqrt(raw[20] * raw[20] + raw[21] * raw[21]), 1);
        }

        [Fact]
        public void FailingDescriptorThrowsWithTheStep()
        {
            // Init(0) must throw a plain Exception whose message starts with the name of the step
            // that failed.
            var ex = Assert.Throws<Exception>(() => new FFTMKLF().Init(0));
            Assert.StartsWith("DftiCreateDescriptor() ", ex.Message);
        }
    }
}
