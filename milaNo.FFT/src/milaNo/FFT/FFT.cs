/*
 * Windows real signals before Fourier transforms and records how the window scales amplitude,
 * power and noise. GetWindow turns a WindowType into a Window, which is sized by Width, filled by
 * Precompute and read with CopyToArray. Window, WindowComplex32 and WindowFloatD share the double
 * cache window, and WindowFloat keeps a float cache windowf. Each of them compares the cache with
 * currentWindow and the signal length to decide whether to rebuild. The base transform methods
 * return null; FFTMathNet overrides ForwardR2C to window the signal, transform it in place and
 * return scaled magnitudes of the lower half of the bins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using MathNet.Filtering.Windowing;
using MathNet.Numerics;
using milaNo.UI.Tools;

namespace milaNo.FFT
{
    public class FFT
    {
        /// <summary>
        /// Double-precision window, reused while the length and type stay the same; null when no
        /// window applies.
        /// </summary>
        private double[] window;
        /// <summary>
        /// Float window used only by WindowFloat; every rebuild on the double path sets it to null.
        /// </summary>
        private float[] windowf;
        /// <summary>
        /// Type of the last built window, shared by both caches. It starts as None because None is
        /// 0.
        /// </summary>
        private WindowType currentWindow;
        /// <summary>
        /// Factors of the window last built by Window, WindowFloat or WindowFloatD. It stays null
        /// on a new instance whose first call to Window or WindowFloatD passes None, because no
        /// rebuild happens then.
        /// </summary>
        public WindowCompensation Compensation;

        /// <summary>
        /// The base transforms return null, and FFTMathNet overrides only ForwardR2C.
        /// </summary>
        public virtual Complex[] ForwardC2C(double[] Data)
        {
            return null;
        }

        public virtual FFTResult ForwardR2C(double[] Data, WindowType windowType, ResultType resultType)
        {
            return null;
        }

        public virtual FFTResult ForwardR2C_AVG(double[] Data, WindowType windowType, int AVG_Depth, ResultType resultType)
        {
            return null;
        }

        public string WisdomFile = "c:\\xcalc\\ws-I22.txt";
        public int CpuCores = 1;
        internal HashSet<int> Learned = new HashSet<int>();

        /// <summary>
        /// Asks Math.NET for its native MKL provider and ignores any exception, so construction
        /// goes on with whatever provider Math.NET already uses.
        /// </summary>
        public FFT()
        {
            try
            {
                Control.UseNativeMKL();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps the description of every WindowType except None to the compensation of that window
        /// at length len. A separate FFT builds the windows, so this instance's caches are left
        /// alone. Add throws if two types share a description.
        /// </summary>
        public Dictionary<string, WindowCompensation> WinTypes(int len)
        {
            var result = new Dictionary<string, WindowCompensation>();
            FFT fft = new FFT();
            foreach (WindowType type in Enum.GetValues(typeof(WindowType)))
            {
                if (type != WindowType.None)
                {
                    var win = fft.GetWindow(type);
                    win.Width = len;
                    win.Precompute();
                    result.Add(EnumExtensionMethods.GetDescription(type), new WindowCompensation(win.CopyToArray()));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a new Window on every call. None gives null, and any value without a case falls
        /// back to Hann.
        /// </summary>
        public MathNet.Filtering.Windowing.Window GetWindow(WindowType wType)
        {
            switch (wType)
            {
                case WindowType.None:
                    return null;
                case WindowType.Bartlett_Hann:
                    return new BartlettHannWindow();
                case WindowType.Bartlett:
                    return new BartlettWindow();
                case WindowType.Blackman_Harris:
                    return new BlackmanHarrisWindow();
                case WindowType.Blackman_Nuttall:
                    return new BlackmanNuttallWindow();
                case WindowType.Blackman:
                    return new BlackmanWindow();
                case WindowType.Cosine:
                    return new CosineWindow();
                case WindowType.Hamming:
                    return new HammingWindow();
                case WindowType.Hann:
                    return new HannWindow();
                case WindowType.Lanczos:
                    return new LanczosWindow();
                case WindowType.Kaiser2:
                    return new Kaiser(2.0);
                case WindowType.Kaiser25:
                    return new Kaiser(2.5);
                case WindowType.Kaiser3:
                    return new Kaiser(3.0);
                case WindowType.Kaiser4:
                    return new Kaiser(4.0);
                case WindowType.Kaiser5:
                    return new Kaiser(5.0);
                case WindowType.Kaiser6:
                    return new Kaiser(6.0);
                case WindowType.Kaiser7:
                    return new Kaiser(7.0);
                case WindowType.FTHP:
                    return new FTHP();
                case WindowType.FTNI:
                    return new FTNI();
                case WindowType.FTSRS:
                    return new FTSRS();
                case WindowType.HFT70:
                    return new HFTn(HFTn.HFTnType.N70);
                case WindowType.HFT95:
                    return new HFTn(HFTn.HFTnType.N95);
                case WindowType.HFT90D:
                    return new HFTn(HFTn.HFTnType.N90D);
                case WindowType.HFT116D:
                    return new HFTn(HFTn.HFTnType.N116D);
                case WindowType.HFT144D:
                    return new HFTn(HFTn.HFTnType.N144D);
                case WindowType.HFT169D:
                    return new HFTn(HFTn.HFTnType.N169D);
                case WindowType.HFT196D:
                    return new HFTn(HFTn.HFTnType.N196D);
                case WindowType.HFT223D:
                    return new HFTn(HFTn.HFTnType.N223D);
                case WindowType.HFT248D:
                    return new HFTn(HFTn.HFTnType.N248D);
                default:
                    return new HannWindow();
            }
        }

        /// <summary>
        /// Returns the signal times the cached window as single-precision complex values with zero
        /// imaginary part. Unlike Window, it leaves Compensation unchanged, so Compensation
        /// reflects whichever method rebuilt last.
        /// </summary>
        public Complex32[] WindowComplex32(double[] resp, WindowType windowType)
        {
            // Rebuilds when there is no cache but a window is wanted, or when the cache differs in
            // length or type. With a cache and None, GetWindow returns null, so window is cleared
            // while currentWindow keeps the old type.
            if ((window == null && windowType != WindowType.None)
                || (window != null && (window.Length != resp.Length || currentWindow != windowType)))
            {
                windowf = null;
                var win = GetWindow(windowType);
                if (win != null)
                {
                    win.Width = resp.Length;
                    win.Precompute();
                    window = win.CopyToArray();
                    currentWindow = windowType;
                }
                else
                {
                    window = null;
                }
            }

            if (window == null)
                return resp.Select(a => new Complex32((float)a, 0f)).ToArray();

            // Zip pairs samples by index, and each product is formed in double before it is cast
            // to float.
            return resp.Zip(window, (a, b) => new Complex32((float)(a * b), 0f)).ToArray();
        }

        public Complex[] Window(double[] resp, WindowType windowType)
        {
            int length = resp.Length;
            // Three checks decide a rebuild: no cache while a window is wanted, a cache of another
            // length or type, or a cache while None is asked for. A cached 1024-sample Hann and a
            // 2048-sample Hann call fail the first check and pass the second.
            bool recalc = window == null && windowType != WindowType.None;
            if (!recalc && window != null)
                recalc = window.Length != length || currentWindow != windowType;
            if (!recalc)
                recalc = window != null && windowType == WindowType.None;

            if (recalc)
            {
                // Dropping windowf makes the next WindowFloat call with a real window rebuild its
                // float cache and Compensation.
                windowf = null;
                if (windowType != WindowType.None)
                {
                    var win = GetWindow(windowType);
                    win.Width = length;
                    win.Precompute();
                    window = win.CopyToArray();
                    Compensation = new WindowCompensation(window);
                    currentWindow = windowType;
                }
                else
                {
                    window = null;
                    // The default compensation keeps every factor at 1.0 and every dB field at 0,
                    // matching an all-ones window.
                    Compensation = new WindowCompensation();
                    currentWindow = windowType;
                }
            }

            if (window == null)
                return resp.Select(a => new Complex(a, 0.0)).ToArray();

            // After the checks above, window always has the same length as resp, so Zip weights
            // every sample.
            return resp.Zip(window, (a, b) => new Complex(a * b, 0.0)).ToArray();
        }

        /// <summary>
        /// Float variant with its own windowf cache. It shares currentWindow with the
        /// double-precision methods, whose rebuilds drop windowf, so the next call here rebuilds it
        /// and Compensation.
        /// </summary>
        public float[] WindowFloat(double[] resp, WindowType windowType)
        {
            int length = resp.Length;
            bool recalc = windowf == null && windowType != WindowType.None;
            // A null Compensation forces a rebuild, so even a first call with None sets the
            // default factors.
            if (Compensation == null)
                recalc = true;
            if (!recalc && windowf != null)
                recalc = windowf.Length != length || currentWindow != windowType;
            // This check reads the double cache, which this method never clears, so every None
            // call rebuilds while window is set.
            if (!recalc)
                recalc = window != null && windowType == WindowType.None;

            if (recalc)
            {
                if (windowType != WindowType.None)
                {
                    var win = GetWindow(windowType);
                    win.Width = length;
                    win.Precompute();
                    // Values are rounded to float before Compensation is computed, so its factors
                    // match the float window that is applied.
                    windowf = win.CopyToArray().Select(a => (float)a).ToArray();
                    Compensation = new WindowCompensation(windowf);
                    currentWindow = windowType;
                }
                else
                {
                    windowf = null;
                    Compensation = new WindowCompensation();
                    currentWindow = windowType;
                }
            }

            float[] result = new float[length];
            if (windowf == null)
            {
                for (int i = 0; i < resp.Length; i++)
                    result[i] = (float)resp[i];
            }
            else
            {
                // The sample is cast to float before the multiply, so the product is single
                // precision, unlike in WindowFloatD.
                for (int i = 0; i < resp.Length; i++)
                    result[i] = (float)resp[i] * windowf[i];
            }
            return result;
        }

        /// <summary>
        /// Uses the same cache rules and the same double cache as Window, so alternating the two
        /// with one type and length never rebuilds. The product is taken in double and then cast to
        /// float.
        /// </summary>
        public float[] WindowFloatD(double[] resp, WindowType windowType)
        {
            int length = resp.Length;
            bool recalc = window == null && windowType != WindowType.None;
            if (!recalc && window != null)
                recalc = window.Length != length || currentWindow != windowType;
            if (!recalc)
                recalc = window != null && windowType == WindowType.None;

            if (recalc)
            {
                windowf = null;
                if (windowType != WindowType.None)
                {
                    var win = GetWindow(windowType);
                    win.Width = length;
                    win.Precompute();
                    window = win.CopyToArray();
                    Compensation = new WindowCompensation(window);
                    currentWindow = windowType;
                }
                else
                {
                    window = null;
                    Compensation = new WindowCompensation();
                    currentWindow = windowType;
                }
            }

            float[] result = new float[length];
            if (window == null)
            {
                for (int i = 0; i < resp.Length; i++)
                    result[i] = (float)resp[i];
            }
            else
            {
                for (int i = 0; i < resp.Length; i++)
                    result[i] = (float)(resp[i] * window[i]);
            }
            return result;
        }

        /// <summary>
        /// Returns the centre frequency of bins 0 to FFTLength/2 - 1 as fs*i/FFTLength. FFTLength
        /// 1024 and fs 48000 give 512 values spaced 46.875 Hz apart, ending at 23953.125 Hz. An odd
        /// length rounds the count down.
        /// </summary>
        public double[] FFTFrequency(int FFTLength, double fs)
        {
            return Enumerable.Range(0, FFTLength / 2).Select(i => fs * i / FFTLength).ToArray();
        }

        /// <summary>
        /// Holds either Power or RE and IM. The constructor used sets ResultType and leaves the
        /// other arrays null.
        /// </summary>
        public class FFTResult
        {
            public ResultType ResultType;
            public WindowCompensation Compensation;
            public double[] Power;
            public double[] RE;
            public double[] IM;

            public FFTResult(double[] power, WindowCompensation compensation)
            {
                Power = power;
                this.ResultType = ResultType.Power;
                Compensation = compensation;
            }

            public FFTResult(double[] re, double[] im, WindowCompensation compensation)
            {
                RE = re;
                IM = im;
                this.ResultType = ResultType.Complex;
                Compensation = compensation;
            }
        }

        /// <summary>
        /// Amplitude is 1 over the mean of the window, and Power is 1 over its RMS value. Noise is
        /// the mean square over the squared mean, the equivalent noise bandwidth in bins.
        /// </summary>
        public class WindowCompensation
        {
            public double AmplitudeDB;
            public double PowerDB;
            public double NoiseDB;

            /// <summary>
            /// Amplitude is a field ratio, so it takes 20*log10, while Power and Noise take
            /// 10*log10. For the window {0, 1, 0} that gives about 9.54, 2.39 and 4.77 dB.
            /// </summary>
            private void CalcDB()
            {
                AmplitudeDB = Math.Log10(Amplitude) * 20.0;
                PowerDB = Math.Log10(Power) * 10.0;
                NoiseDB = Math.Log10(Noise) * 10.0;
            }

            public double Amplitude = 1.0;
            public double Power = 1.0;
            public double Noise = 1.0;

            /// <summary>
            /// Every factor stays 1.0 and CalcDB is not run, so the dB fields stay at 0, which is
            /// also the value CalcDB gives for 1.0.
            /// </summary>
            public WindowCompensation()
            {
            }

            /// <summary>
            /// The window {0, 1, 0} has sum 1, sum of squares 1 and count 3, giving Amplitude 3,
            /// Power sqrt(3) ≈ 1.732 and Noise 3. An empty array gives NaN, and a window that sums
            /// to 0 gives infinite Amplitude and Noise.
            /// </summary>
            public WindowCompensation(double[] data)
            {
                double sum = 0;
                double sumSquares = 0;
                double count = data.Length;
                for (int i = 0; i < data.Length; i++)
                {
                    double value = data[i];
                    sum += value;
                    sumSquares += value * value;
                }
                Amplitude = 1.0 / (sum / count);
                Power = Math.Sqrt(1.0 / (sumSquares / count));
                Noise = sumSquares / ((sum / count) * (sum / count)) / count;
                CalcDB();
            }

            /// <summary>
            /// Each float is widened to double, so the sums match the double constructor for the
            /// same values.
            /// </summary>
            public WindowCompensation(float[] data)
            {
                double sum = 0;
                double sumSquares = 0;
                double count = data.Length;
                for (int i = 0; i < data.Length; i++)
                {
                    double value = data[i];
                    sum += value;
                    sumSquares += value * value;
                }
                Amplitude = 1.0 / (sum / count);
                Power = Math.Sqrt(1.0 / (sumSquares / count));
                Noise = sumSquares / ((sum / count) * (sum / count)) / count;
                CalcDB();
            }

            /// <summary>
            /// Copies all six values without running CalcDB, so the dB fields keep whatever the
            /// source held.
            /// </summary>
            public WindowCompensation Clone()
            {
                return new WindowCompensation()
                {
                    Amplitude = Amplitude,
                    Power = Power,
                    Noise = Noise,
                    NoiseDB = NoiseDB,
                    PowerDB = PowerDB,
                    AmplitudeDB = AmplitudeDB
                };
            }
        }

        /// <summary>
        /// Values are sample counts, powers of two from 1024 to 16777216.
        /// </summary>
        public enum FFTResolution
        {
            [Display("1K")]
            K001 = 1024,
            [Display("2K")]
            K002 = 2048,
            [Display("4K")]
            K004 = 4096,
            [Display("8K")]
            K008 = 8192,
            [Display("16K")]
            K016 = 16384,
            [Display("32K")]
            K032 = 32768,
            [Display("65K")]
            K064 = 65536,
            [Display("131K")]
            K131 = 131072,
            [Display("262K")]
            K262 = 262144,
            [Display("524K")]
            K524 = 524288,
            [Display("1M")]
            M001 = 1048576,
            [Display("2M")]
            M002 = 2097152,
            [Display("4M")]
            M004 = 4194304,
            [Display("8M")]
            M008 = 8388608,
            [Display("16M")]
            M016 = 16777216,
        }

        public enum ResultType
        {
            Power = 0,
            Complex = 1,
        }

        /// <summary>
        /// GetWindow has a case for every value here. None is 0, so it is also the default for
        /// fields such as currentWindow.
        /// </summary>
        public enum WindowType
        {
            [Display("None")]
            None = 0,
            [Display("Bartlett")]
            Bartlett = 100,
            [Display("Brlt-Hann")]
            Bartlett_Hann = 101,
            [Display("Blackman")]
            Blackman = 102,
            [Display("Blm-Harris")]
            Blackman_Harris = 103,
            [Display("Blm-Nuttall")]
            Blackman_Nuttall = 104,
            [Display("Cosine")]
            Cosine = 105,
            [Display("Hamming")]
            Hamming = 106,
            [Display("Hann")]
            Hann = 107,
            [Display("Lanczos")]
            Lanczos = 108,
            [Display("Kaiser 2")]
            Kaiser2 = 210,
            [Display("Kaiser 2.5")]
            Kaiser25 = 220,
            [Display("Kaiser 3")]
            Kaiser3 = 230,
            [Display("Kaiser 4")]
            Kaiser4 = 240,
            [Display("Kaiser 5")]
            Kaiser5 = 250,
            [Display("Kaiser 6")]
            Kaiser6 = 260,
            [Display("Kaiser 7")]
            Kaiser7 = 270,
            [Display("FT-HP")]
            FTHP = 302,
            [Display("FT-SRS")]
            FTSRS = 303,
            [Display("FT-NI")]
            FTNI = 304,
            [Display("HFT70")]
            HFT70 = 401,
            [Display("HFT95 (HP)")]
            HFT95 = 402,
            [Display("HFT90D")]
            HFT90D = 403,
            [Display("HFT116D")]
            HFT116D = 404,
            [Display("HFT144D")]
            HFT144D = 405,
            [Display("HFT169D")]
            HFT169D = 406,
            [Display("HFT196D")]
            HFT196D = 407,
            [Display("HFT223D")]
            HFT223D = 408,
            [Display("HFT248D")]
            HFT248D = 409,
        }
    }

    public class FFTMathNet : FFT
	{
		public FFTMathNet()
			: base()
		{
		}

        /// <summary>
        /// Windows the signal into Complex32, transforms it in place and returns the magnitudes of
        /// bins 0 to N/2 - 1, the same count FFTFrequency gives for N. The result is a Power result
        /// with null compensation.
        /// </summary>
        public override FFTResult ForwardR2C(double[] signal, WindowType windowType, ResultType resultType)
        {
            int N = signal.Length;
            // For N = 1024 this is 0.0078125, so an unwindowed constant signal of 1 gives bin 0 a
            // magnitude of 1024 and a result of 8.
            double normFactor = 8.0 / N;
            var SignalC32 = WindowComplex32(signal, windowType);

            // AsymmetricScaling leaves the forward result unscaled, so magnitudes grow with N
            // until normFactor is applied.
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(SignalC32, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);

            var retVal = SignalC32.Take(N / 2).Select(a => normFactor * a.Magnitude).ToArray();

            return new FFTResult(retVal,null);
        }
	}
}
