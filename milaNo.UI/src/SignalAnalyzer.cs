/*
 * Reduces spectrum bins, given as powers or complex values, to one statistics sample per pixel
 * column and measures chosen frequencies for display. ViewSpan's constructor feeds every bin
 * through a Slider, which merges consecutive bins that XCache and PixelGroup map to the same
 * column. It also calls Slider.Integrate around each multiple of the strongest bin's frequency and
 * around each named marker frequency. Display queues recent spans of equal FFT length and column
 * count and sums them with ViewSpan.Sum. It then runs FindSpurs, whose CalcNoiseFloor writes
 * noise-floor levels and Noise or Spurs labels into the samples in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace milaNo.UI
{
    public class SignalAnalyzer
    {
        /// <summary>
        /// Holds the displayed span, Current, and the queue of recent spans it is summed from; the
        /// queue only makes sense while every queued span shares FFTLength and SpanLength.
        /// </summary>
        public class Display
        {
            public ViewSpan Current;
            public Queue<ViewSpan> Data = new Queue<ViewSpan>();
            public int FFTLength;
            public List<double> Markers = new List<double>();
            /// <summary>
            /// Number of extra spans kept for summing; Insert overwrites it on every call, even
            /// when it then rejects the span.
            /// </summary>
            public int Depth = 10;
            public int SpanLength;

            public void Insert(ViewSpan span, int depth)
            {

                Depth = depth;
                // A span whose constructor returned early has a null Span; it is ignored, and
                // Current and the history stay as they were.
                if (span.Span == null) return;
                // Summing needs equal-length arrays, so a change of FFT length or column count
                // drops the history and starts over with this span.
                if ((FFTLength != span.FFTLength) || (SpanLength != span.Span.Length))
                {
                    Current = null;
                    Data.Clear();
                    FFTLength = span.FFTLength;
                    SpanLength = span.Span.Length;
                }
                // The first span after a reset is shown as is. With Depth 0 or less it is not
                // queued, so the next span is summed alone.
                if (Current == null)
                {
                    Current = span;
                    if (Depth > 0)
                        Data.Enqueue(Current);
                }
                else
                {
                    // Trimming happens before the enqueue, so the sum covers up to Depth + 2
                    // spans: with Depth 10 the queue is cut to 11 and then grows to 12.
                    while ((Data.Count - 1) > Depth)
                        Data.Dequeue();
                    Data.Enqueue(span);
                    // Sum builds a new span without Fs or FFTLength, so the length is copied back
                    // to keep the ProcessingGainDB term in CalcNoiseFloor from seeing 0.
                    Current = ViewSpan.Sum(Data);
                    Current.FFTLength = FFTLength;
                }
                // FindSpurs also writes the noise floor and the Noise or Spurs category into
                // Current's samples and markers. When Current is the unsummed first span, those
                // writes land in the queued span object itself.
                Current.Spurs = ViewSpan.FindSpurs(Current, 10);
            }
        }

        /// <summary>
        /// A named reading: the ViewSample measured for it, the width in Hz it was integrated over
        /// (the column's bin width for spurs) and its category.
        /// </summary>
        public class Marker
        {
            public string Name;
            public double Bandwidth = 100;
            public ViewSample Data;
            public MarkerCategory Category = MarkerCategory.Carrier;

            public enum MarkerCategory
            {
                Carrier = 1,
                Harmonics = 2,
                Level = 3,
                Noise = 4,
                Spurs = 5
            }

            public Marker(MarkerCategory category, string name, ViewSample data, double bandwidth)
            {
                Category = category;
                Data = data;
                Name = name;
                Bandwidth = bandwidth;
            }
        }

        /// <summary>
        /// Statistics for one pixel column or one integration window. MinPower, MaxPower and
        /// SumPower hold linear power, SumVoltage holds the sum of the square roots of power, and
        /// Bins holds the number of bins added, which the mean-based properties divide by.
        /// </summary>
        public struct ViewSample
        {
            public Marker.MarkerCategory Category;
            public int XPos;
            public double Frequency;
            public double BinWidth;
            public double ENBW;
            public double SumVoltage;
            public double SumPower;
            public double NoiseFloorMaxDB;
            public double NoiseFloorMaxDBMax;
            public double ProcessingGainDB;
            public double MinPower;
            public double MaxPower;
            public double Bins;
            public bool Rosenfell;
            public double AngleAVG;
            public double AngleMax;
            public PrecisionInfo precisionInfo;

            /// <summary>
            /// dB correction for removing the noise floor from a peak. With dif the peak's height
            /// above the floor, it returns 20·log10(10^(dif/20) − 1) − dif. The 3 dB lower bound
            /// keeps the log argument positive: dif 3 gives about −10.7 dB and dif 20 about −0.9
            /// dB.
            /// </summary>
            public double NoiseDeEmbeddedDBCorrection {
                get {
                    double dif = (MaxDB - NoiseFloorMaxDB);
                    if (dif < 3) dif = 3;
                    return Math.Log10(Math.Pow(10, dif / 20) - 1) * 20 - dif;
                }
            }
            /// <summary>
            /// AVGV averages amplitudes, RMSV is the square root of mean power, and RMSV_HZ spreads
            /// the power over Bins · BinWidth Hz. A sample with Bins 0 gives NaN or infinity here.
            /// </summary>
            public double AVGV => SumVoltage / Bins;
            public double RMSV => Math.Sqrt(SumPower / Bins);
            public double RMSV_HZ => Math.Sqrt(SumPower / (Bins * BinWidth));
            public double SumPowerV => Math.Sqrt(SumPower);
            /// <summary>
            /// Power quantities use 10·log10. AvgDB uses 20·log10 because SumVoltage holds
            /// amplitudes. A power of zero gives negative infinity.
            /// </summary>
            public double MinDB => Math.Log10(MinPower) * 10;
            public double MaxDB => Math.Log10(MaxPower) * 10;
            public double AvgDB => Math.Log10(SumVoltage / Bins) * 20;
            public double ENBWDB => Math.Log10(ENBW) * 10;
            public double RMSDB => Math.Log10(SumPower / Bins) * 10;
            /// <summary>
            /// The Noise variants also divide the mean power by ENBW, and the Norm variants divide
            /// by Bins · BinWidth to give power per Hz.
            /// </summary>
            public double RMSNoiseDB => Math.Log10(SumPower / Bins / ENBW) * 10;
            public double RMSDBNorm => Math.Log10(SumPower / (Bins * BinWidth)) * 10;
            public double RMSNoiseDBNorm => Math.Log10(SumPower / (Bins * BinWidth) / ENBW) * 10;
            public double SquareGroupDB => Math.Log10(SumPower) * 10;
        }

        /// <summary>
        /// Refines a spectral peak between bins from the magnitudes of the peak bin and its two
        /// neighbours, giving frequency, amplitude and phase in degrees.
        /// </summary>
        public class PrecisionInfo
        {
            public double Amplitude;
            public double Frequency;
            public double Phase;

            /// <summary>
            /// Searches for a bin offset d whose ratio sin(πd/N) / sin(π(d−1)/N) matches ratio. It
            /// takes 19 Newton-like steps from d = 0, with the slope approximated by a / Vm1², and
            /// clamps each step to [−0.5, 0.5]. There is no convergence test, so the last iterate
            /// is returned.
            /// </summary>
            public double fractional_frequency(double ratio, double N)
            {
                const double Pi = Math.PI;

                double a = Pi*1 / N * Math.Sin(Pi*1 / N);
                double d = 0;
                for (int i = 1; i < 20; i++)
                {
                    double Vm = Math.Sin(Pi * d * (1 / N));
                    double Vm1 = Math.Sin(Pi * (d - 1) * (1 / N));
                    double Approx = ratio - Vm / Vm1;
                    double f2m = a / Vm1 / Vm1;
                    d = Math.Max(-1 / 2d, Math.Min(d - Approx / f2m, 1 / 2d));
                }
                return d;
            }

            /// <summary>
            /// m needs valid neighbours m − 1 and m + 1. The offset delta leans toward the larger
            /// neighbour: v1 = 0.2, v2 = 1 and v3 = 0.6 take the first branch and give delta = (1.2
            /// − 1) / 1.6 = 0.125.
            /// </summary>
            public PrecisionInfo(double[] re, double[] im, int m, double Fs, double N)
            {
                double v1 = Math.Sqrt(re[m - 1] * re[m - 1] + im[m - 1] * im[m - 1]);
                double v2 = Math.Sqrt(re[m] * re[m] + im[m] * im[m]);
                double v3 = Math.Sqrt(re[m + 1] * re[m + 1] + im[m + 1] * im[m + 1]);
                double delta = 0.0;
                if (v3 >= v1)
                {
                    delta = (2 * v3 - v2) / (v3 + v2);
                }
                else
                {
                    delta = (v2 - 2 * v1) / (v1 + v2);
                }
                // N counts bins spanning Fs/2, so each bin is Fs / (2N) wide. For example, m =
                // 100, delta 0.125, Fs 48000 and N 1024 give 100.125 · 48000 / 2048 ≈ 2346.7 Hz.
                Frequency = ((m + delta) * Fs) / (N * 2d);
                // Rescales the peak magnitude v2 by a factor, 2πδ / (2N·sin(πδ)) · (1 − δ²), that
                // depends only on delta and N.
                Amplitude = 2 * Math.PI * delta * v2 / (2 * N * Math.Sin(Math.PI * delta)) *
                                       (1 - (delta * delta));
                // The peak bin's phase is shifted back by delta · π radians and then converted to
                // degrees.
                Phase = Math.Atan2(im[m], re[m]) - (delta * Math.PI);
                Phase = 180 * Phase / Math.PI;
            }
        }

        public class FFTCompensation
        {
            public double CoherentPowerGain;
            public double ENBW;
            public double ProcessingGain;
            public double BinHzWidth;
            public double FFTLength;
            public double Fs;
        }
        /// <summary>
        /// One analysed spectrum: per-column samples in Span plus harmonic, named-marker and spur
        /// readings, each keyed by name.
        /// </summary>
        public class ViewSpan
        {
            public int FFTLength = 0;
            public double Fs;
            public ViewSample[] Span;
            public Dictionary<string, Marker> Harmonics;
            public Dictionary<string, Marker> Markers;
            public Dictionary<string, Marker> Spurs;

            public ViewSpan() { }

            /// <summary>
            /// Mean of squared values over [pos − bw/2, pos + bw/2), clipped to the array. For
            /// example, pos 2 with bw 10 averages the squares of indexes 0 to 6. A bw below 2
            /// leaves the window empty and the result is NaN.
            /// </summary>
            public double Decimate(double[] data, int pos, int bw)
            {
                double ret = 0;
                int start = Math.Max(0, pos - bw / 2);
                int end = Math.Min(pos + bw / 2, data.Length);
                for (int i = start; i < end; i++)
                    ret += data[i] * data[i];
                return ret / (end - start);
            }

            /// <summary>
            /// PixelGroup sets the column width in pixels, BW sets how many neighbouring bins each
            /// Slider step sums (0 turns summing off), and enbw is copied into every sample.
            /// </summary>
            public ViewSpan(double[] data, double[] data_im, double fs, double fftLength, int PixelGroup, int[] XCache, Dictionary<string, double> markers, int BW, double enbw)
            {
                FFTLength = (int)fftLength;
                Fs = fs;
                var slider = new Slider(PixelGroup, BW, enbw);
                List<ViewSample> temp = new List<ViewSample>();
                int n = data.Length;
                var binwidth = fs / fftLength;
                // XCache maps each bin index to a pixel X and must cover every bin. Otherwise
                // Span, Harmonics and Markers stay null.
                if (XCache.Length < n) return;
                // Slide returns true when bin i starts a new column. The Sample read then
                // describes the column just finished, while its Frequency is taken from bin i.
                for (int i = 0; i < n; i++)
                    if (slider.Slide(XCache[i], data, data_im, i))
                    {
                        var data_item = slider.Sample;
                        data_item.BinWidth = binwidth;
                        data_item.Frequency = binwidth * i;
                        if (data_item.XPos >= 0) temp.Add(data_item);
                    }
                // GlobalMaxN is the index of the strongest single bin, taken before any BW
                // summing, so mf is that bin's frequency and harmonics are sought at its
                // multiples.
                var mf = slider.GlobalMaxN * fs / fftLength;
                var R_BW = 100;
                Harmonics = new Dictionary<string, Marker>();
                // H1 to H9 are each integrated over a 100 Hz window. Integrate reports an
                // out-of-range window with Bins −100, so those harmonics are skipped.
                for (int i = 1; i < 10; i++)
                {
                    double fc = mf * i;
                    var integrate = Slider.Integrate(data, data_im, fftLength, Fs, fc, R_BW, XCache, enbw);
                    if (integrate.Bins > 0) Harmonics.Add("H" + i, new Marker(Marker.MarkerCategory.Harmonics, "H" + i, integrate, R_BW));
                }
                // A weak fundamental close to its second harmonic discards the set. For example,
                // H1 at −70 dB and H2 at −80 dB differ by 10 dB, which is under 20, and H1 is
                // below −60 dB, so all harmonics are cleared.
                if (Harmonics.Count > 1) if ((Harmonics["H1"].Data.MaxDB - Harmonics["H2"].Data.MaxDB) < 20)
                    if (Harmonics["H1"].Data.MaxDB < -60) Harmonics.Clear();
                // Harmonics are reported only when at least two of them survive.
                if (Harmonics.Count < 2) Harmonics.Clear();

                Markers = new Dictionary<string, Marker>();
                // Each named frequency gets the same 100 Hz integration and the Level category.
                // Frequencies whose window falls outside the data are left out.
                foreach (var m in markers.Keys)
                {
                    double fc = markers[m];
                    var integrate = Slider.Integrate(data, data_im, fftLength, Fs, fc, R_BW, XCache, enbw);
                    if (integrate.Bins > 0) Markers.Add(m, new Marker(Marker.MarkerCategory.Level, m, integrate, R_BW));
                }

                this.Span = temp.ToArray();
            }

            /// <summary>
            /// Adds spans column by column. The first array is copied, so the source spans are not
            /// changed, and later arrays are added into the copy over its length, so each must be
            /// at least that long. MinPower and MaxPower keep the extremes, BinWidth takes the last
            /// span's value, and fields not summed keep the first span's values. An empty sequence
            /// returns null.
            /// </summary>
            public static ViewSample[] SumSpans(IEnumerable<ViewSample[]> spans)
            {
                ViewSample[] ret = null;
                int l = 0;


                foreach (var item in spans)
                {
                    if (ret == null)
                    {
                        ret = item.Select(a => a).ToArray();
                        l = ret.Length;
                    }
                    else
                        for (int i = 0; i < l; i++)
                        {
                            ret[i].BinWidth = item[i].BinWidth;
                            ret[i].Bins += item[i].Bins;
                            ret[i].SumPower += item[i].SumPower;
                            ret[i].SumVoltage += item[i].SumVoltage;
                            // ENBW grows by each later span's ENBW divided by the column count l.
                            // For example, three spans of 1.5 with l = 500 give 1.5 + 2 · 1.5 /
                            // 500 = 1.506.
                            ret[i].ENBW += item[i].ENBW / l;
                            if (ret[i].MinPower > item[i].MinPower) ret[i].MinPower = item[i].MinPower;
                            if (ret[i].MaxPower < item[i].MaxPower) ret[i].MaxPower = item[i].MaxPower;
                        }
                }
                return ret;
            }

            /// <summary>
            /// The result holds a copy of each key's first Marker, so the sums never change the
            /// source spans. Keys that appear in only some spans carry fewer bins.
            /// </summary>
            public static Dictionary<string, Marker> SumMarkers(IEnumerable<Dictionary<string, Marker>> markers)
            {
                var ret = new Dictionary<string, Marker>();


                foreach (var item in markers)
                {
                    foreach (var k in item.Keys)
                    {
                        if (!ret.ContainsKey(k)) ret.Add(k, new Marker(item[k].Category, item[k].Name, item[k].Data, item[k].Bandwidth));
                        else
                        {
                            // Marker is a class and Data is a struct field, so writing through
                            // d1.Data updates the stored copy in place. Frequency and ENBW keep
                            // the first span's values.
                            var d1 = ret[k];
                            var d2 = item[k];
                            d1.Data.BinWidth = d2.Data.BinWidth;
                            d1.Data.Bins += d2.Data.Bins;
                            d1.Data.SumPower += d2.Data.SumPower;
                            d1.Data.SumVoltage += d2.Data.SumVoltage;
                            if (d1.Data.MinPower > d2.Data.MinPower) d1.Data.MinPower = d2.Data.MinPower;
                            if (d1.Data.MaxPower < d2.Data.MaxPower) d1.Data.MaxPower = d2.Data.MaxPower;
                        }
                    }
                }

                return ret;
            }

            /// <summary>
            /// One line per harmonic, then per marker: its name, frequency in Hz and level in dB
            /// (MaxDB), tab-separated. Empty when the span has neither.
            /// </summary>
            public string Readings()
            {
                // Throws when Harmonics or Markers is null, as after the constructor's early
                // return.
                return string.Join("\r\n", Harmonics.Values.Concat(Markers.Values).Select(m => $"{m.Name}\t{m.Data.Frequency:0.0} Hz\t{m.Data.MaxDB:0.0} dB"));
            }

            /// <summary>
            /// Only Span, Harmonics and Markers are combined; the other fields keep their defaults.
            /// The sequence is enumerated once per selection.
            /// </summary>
            public static ViewSpan Sum(IEnumerable<ViewSpan> spans)
            {
                var harmonics = spans.Select(a => a.Harmonics);
                var data = spans.Select(a => a.Span);
                var markers = spans.Select(a => a.Markers);
                return new ViewSpan
                {
                    Span = SumSpans(data).ToArray(),
                    Harmonics = SumMarkers(harmonics),
                    Markers = SumMarkers(markers),
                };
            }

            public static double[] FixMax(double[] data, double[] fil_data, int width, HashSet<int> spursFilter)
            {
                return null;
            }


            /// <summary>
            /// Moving average of dB values over ±width columns. Column 0 is never read, and ret[0]
            /// and the last entry stay 0, so at least two values are needed. Columns already in
            /// spursFilter count as szum_max − prevThreshold instead of their own value. Here
            /// szum_max is the previous column's window mean with those spur columns counted at
            /// szum_max itself.
            /// </summary>
            public static double[] Filter(double[] data, int width, HashSet<int> spursFilter, double threshold, double prevThreshold)
            {
                var ret = new double[data.Length];
                // Spur columns in the first window use column 1's value.
                double szum_max = data[1];
                for (int i = 1; i < data.Length - 1; i++)
                {
                    double sum = 0;
                    double sum_max = 0;
                    int n = 0;
                    for (int j = Math.Max(i - width, 1); j <= Math.Min(data.Length - 1, i + width); j++)
                    {
                        if (!spursFilter.Contains(j))
                        {
                            sum += data[j];
                            sum_max += data[j];
                        }
                        else
                        {
                            // Lowering spurs by prevThreshold keeps spurs found earlier from
                            // lifting the floor. For example, szum_max −90 with prevThreshold 6
                            // counts the spur as −96.
                            sum += szum_max - prevThreshold;
                            sum_max += szum_max;
                        }
                        n++;
                    }
                    ret[i] = sum / n;
                    szum_max = sum_max / n;
                }
                // The set only grows and is shared by the caller's passes, so each later pass
                // smooths around every spur found before it.
                for (int i = 1; i < data.Length; i++)
                    if (data[i] > ret[i] + threshold)
                        spursFilter.Add(i);
                return ret;
            }

            /// <summary>
            /// Estimates the noise floor from each column's MaxDB with three Filter passes sharing
            /// one spur set. The passes are width 28 with threshold 6; width 12 with threshold 6,
            /// counting spurs 6 dB down; and width 16 with threshold 3, counting spurs 3 dB down.
            /// Only the last pass's curve is kept.
            /// </summary>
            public static void CalcNoiseFloor(ref ViewSpan span)
            {
                var spursFilter = new HashSet<int>();
                var y_db = span.Span.Select(a => a.MaxDB).ToArray();
                var y_fil = Filter(y_db, 28, spursFilter, 6, 0);
                y_fil = Filter(y_db, 12, spursFilter, 6, 6);
                y_fil = Filter(y_db, 16, spursFilter, 3, 3);
                for (int i = 0; i < y_db.Length; i++)
                {
                    // Columns flagged by any pass become Spurs and the rest become Noise. The
                    // writes go into the span's own Span array.
                    if (spursFilter.Contains(i)) span.Span[i].Category = Marker.MarkerCategory.Spurs;
                    else span.Span[i].Category = Marker.MarkerCategory.Noise;

                    span.Span[i].NoiseFloorMaxDB = y_fil[i];
                    // With FFTLength 65536 this is 10·log10(32768) − 45.5 ≈ 45.15 − 45.5 = −0.35
                    // dB.
                    span.Span[i].ProcessingGainDB = 10 * Math.Log10(span.FFTLength / 2d) - 45.5;
                }
                // Each harmonic takes the curve value at the first column whose Frequency reaches
                // its own, minus its ENBW in dB. A marker above every column keeps its earlier
                // values. Named markers get the same lookup below.
                foreach (var marker in span.Harmonics)
                {
                    var f = marker.Value.Data.Frequency;
                    for (int i = 0; i < y_db.Length; i++)
                        if (span.Span[i].Frequency >= f)
                        {
                            marker.Value.Data.NoiseFloorMaxDB = y_fil[i] - marker.Value.Data.ENBWDB;
                            marker.Value.Data.ProcessingGainDB = 10 * Math.Log10(span.FFTLength / 2d);
                            break;
                        }
                }
                foreach (var marker in span.Markers)
                {
                    var f = marker.Value.Data.Frequency;
                    for (int i = 0; i < y_db.Length; i++)
                        if (span.Span[i].Frequency >= f)
                        {
                            marker.Value.Data.NoiseFloorMaxDB = y_fil[i] - marker.Value.Data.ENBWDB;
                            marker.Value.Data.ProcessingGainDB = 10 * Math.Log10(span.FFTLength / 2d);
                            break;
                        }
                }
            }


            /// <summary>
            /// Marks the noise floor, then returns at most count of the columns marked Spurs,
            /// strongest first, as markers "S1", "S2", ...
            /// </summary>
            public static Dictionary<string, Marker> FindSpurs(ViewSpan span, int count)
            {
                CalcNoiseFloor(ref span);
                var spurs = new Dictionary<string, Marker>();
                // OrderByDescending is stable, so columns with equal MaxPower keep their
                // left-to-right order. Each spur marker's Bandwidth is its column's BinWidth.
                var strongest = span.Span.Where(a => a.Category == Marker.MarkerCategory.Spurs).OrderByDescending(a => a.MaxPower).Take(count);
                foreach (var sample in strongest)
                {
                    string name = "S" + (spurs.Count + 1);
                    spurs.Add(name, new Marker(Marker.MarkerCategory.Spurs, name, sample, sample.BinWidth));
                }
                return spurs;
            }
        }

        public class FFTSettings
        {
            public int FFTLength = 0;
            public double Fs;
        }

        /// <summary>
        /// Mutable struct that walks bins in index order and accumulates per-column statistics; it
        /// must be called on one variable, since a copy carries its own state. It also tracks the
        /// strongest bin and, when BW is non-zero, a sliding sum of BW neighbouring bins.
        /// </summary>
        public struct Slider
        {
            int minPixel;
            bool Rose, Fell;
            /// <summary>
            /// prevp is the last pixel X seen, and point is its column start.
            /// </summary>
            int prevp;
            /// <summary>
            /// True until the current column receives its second bin.
            /// </summary>
            bool isNew;
            public bool hasData;
            /// <summary>
            /// Position and power of the current column's first bin, held until a second bin
            /// arrives.
            /// </summary>
            int tempX;
            double tempY;
            public double Min;
            public double Max;
            public int Bins;
            public double SumSquared;
            public double Sum;
            public double GlobalMaxY;
            public int GlobalMaxX;
            public int GlobalMaxN;
            public double GlobalMaxF;
            /// <summary>
            /// Position and first-bin power of the column just finished, used when it had only one
            /// bin.
            /// </summary>
            public int NoDataX;
            public double NoDataY;
            int PrevX;
            public int DataX;
            int point;
            /// <summary>
            /// start and stop bound the half-open range of bins summed when bw is non-zero.
            /// </summary>
            int start, stop, bw;
            double actual_bw, enbw;

            /// <summary>
            /// The global maxima start at −1000000 so the first bin replaces them. Min and Max get
            /// real values from a column's second bin.
            /// </summary>
            public Slider(int PixelGroup, int BW, double _enbw)
            {
                minPixel = PixelGroup;
                prevp = 0;
                Rose = Fell = false;
                bw = BW;
                enbw = _enbw;
                start = 0;
                // The first window covers bins 0 to BW/2. It grows by one bin per step until stop
                // reaches BW, then slides.
                stop = 1 + BW / 2;
                actual_bw = 1 + BW / 2;
                isNew = true;
                hasData = false;
                GlobalMaxY = -1000000;
                GlobalMaxX = -1000000;
                GlobalMaxF = -1000000;
                GlobalMaxN = -1000000;
                this.Min = 100000;
                this.Max = -100000;
                Bins = 0;
                Sum = 0;
                SumSquared = 0;
                NoDataX = 0;
                NoDataY = 0;
                PrevX = 0;
                DataX = 0;
                point = 0;
                tempX = 0;
                tempY = 0;
            }

            /// <summary>
            /// Describes the last finished column. With two or more bins it reports the accumulated
            /// sums at DataX; otherwise it reports the single bin NoDataY at NoDataX with Bins 1.
            /// </summary>
            public ViewSample Sample
            {
                get
                {
                    if (hasData)
                        return new ViewSample
                        {
                            XPos = DataX,
                            Bins = Bins,
                            SumVoltage = Sum,
                            MaxPower = Max,
                            MinPower = Min,
                            SumPower = SumSquared,
                            Rosenfell = Rose && Fell,
                            ENBW = enbw,
                        };
                    else
                        return new ViewSample
                        {
                            XPos = NoDataX,
                            Bins = 1f,
                            SumVoltage = Math.Sqrt(NoDataY),
                            MaxPower = NoDataY,
                            MinPower = NoDataY,
                            SumPower = NoDataY,
                            Rosenfell = false,
                            ENBW = enbw
                        };

                }
            }



            /// <summary>
            /// Builds the format "{0},{1},…,{12}," from Enumerable.Range and fills it with 13
            /// fields, so the output ends with a comma.
            /// </summary>
            public override string ToString()
            {
                return
                string.Format(string.Concat((from a in Enumerable.Range(0, 13) select "{" + a + "},").Aggregate((a, b) => a + b)),
                    isNew,
                    hasData,
                    tempX,
                    tempY,
                    Min,
                    Max,
                    Bins,
                    SumSquared,
                    PrevX,
                    point,
                    DataX,
                    NoDataX,
                    NoDataY);
            }

            /// <summary>
            /// Rounds x down to a multiple of minPixel: 37 with minPixel 4 gives 36. Negative x
            /// rounds toward zero (−5 gives −4), and minPixel 0 throws DivideByZeroException. Slide
            /// repeats this rounding inline.
            /// </summary>
            public int RoundPixel(int x)
            {
                return x - x % minPixel;
            }
            /// <param name="x">Pixel X</param>
            /// <param name="n">X Index</param>
            /// <returns>True if data was added</returns>
            public bool Slide(int x, double[] data, double[] data_im, int n)
            {
                var power = 0.0;
                var re = 0.0;
                var im = 0.0;
                // For complex bins the power is re² + im²; without data_im, data already holds
                // power.
                if (data_im != null)
                {
                    re = data[n];
                    im = data_im[n];
                    power = re * re + im * im;
                }
                else power = data[n];
                // The global maximum uses the single-bin power, before any BW summing.
                if (GlobalMaxY < power)
                {
                    GlobalMaxY = power;
                    GlobalMaxX = point;
                    GlobalMaxN = n;
                }
                if (bw != 0)
                {
                    // Once stop passes data.Length the window stays advancing but is no longer
                    // summed, and power keeps the single-bin value.
                    if (stop <= data.Length)
                    {
                        // Power data is summed directly. Complex data is summed as re and im
                        // before squaring, so phases can cancel.
                        if (data_im == null)
                        {
                            var sum2 = 0.0;
                            for (int i = start; i < stop; i++) sum2 += data[i];
                            power = sum2;
                        }
                        else
                        {
                            var sum1 = 0.0;
                            var sum2 = 0.0;
                            for (int i = start; i < stop; i++) sum1 += data[i];
                            re = sum1;
                            for (int i = start; i < stop; i++) sum2 += data_im[i];
                            im = sum2;
                            power = re * re + im * im;
                        }
                    }
                    // With BW 4 the windows are [0,3), [0,4), [1,5), [2,6) and so on, so from step
                    // 1 onward bin n is summed with n−1, n+1 and n+2.
                    if (stop >= bw) start++;
                    else actual_bw++;
                    stop++;

                }

                if (prevp != x)
                {
                    prevp = x;
                    point = x - (x % minPixel);
                }
                // This bin is in the same column as the previous one. On the column's second bin
                // the accumulators are seeded from the saved first bin (tempY at tempX), and then
                // each bin is added.
                if (point == PrevX)
                {
                    if (isNew)
                    {
                        Bins = 1;
                        SumSquared = tempY;
                        Sum = Math.Sqrt(tempY);
                        Min = tempY;
                        Max = tempY;
                        hasData = true;
                        isNew = false;
                        DataX = tempX;
                    }
                    Bins++;
                    Sum += Math.Sqrt(power);
                    SumSquared += power;
                    // Rose is set when a bin is not below the running minimum, and Fell when it is
                    // not above the running maximum. Both stay set for the rest of the walk.
                    if (Min > power) Min = power;
                    else Rose = true;
                    if (Max < power) Max = power;
                    else Fell = true;
                    // False means the column is still growing and Sample is not ready.
                    return false;
                }
                else
                {
                    // A new column starts. This bin is saved as its first, the finished column's
                    // first-bin power moves to NoDataY, and hasData records whether the finished
                    // column got a second bin.
                    tempX = point;
                    NoDataY = tempY;
                    tempY = power;
                    hasData = !isNew;
                    isNew = true;
                    NoDataX = PrevX;
                    PrevX = point;
                }
                return true;
            }

            /// <summary>
            /// Measures the bins within ±FSpan/2 Hz of Fc, truncating bin indexes toward zero. For
            /// example, Fc 1000, FSpan 100, fftLength 8192 and Fs 48000 give k = 170, start = 162
            /// and end = 179, which is 18 bins.
            /// </summary>
            public static ViewSample Integrate(double[] data, double[] data_im, double fftLength, double Fs, double Fc, double FSpan, int[] XCache, double enbw)
            {
                int k = (int)(Fc * fftLength / Fs);
                int start = (int)((Fc - FSpan*0.5) * fftLength / Fs);
                int end = (int)((Fc + FSpan*0.5) * fftLength / Fs);
                bool error = false;
                start = Math.Max(start, 0);
                // A negative bin, a window past XCache, or an XCache not matching data returns a
                // sample with XPos and Bins −100, which callers skip by testing Bins > 0. Because
                // k ≤ end, passing the end check keeps XCache[k] in range.
                if ((end < 0) || (k < 0)) error = true;
                if (error || (end >= XCache.Length)) error = true;
                if (XCache.Length != data.Length) error = true;
                if (error) return new ViewSample()
                {
                    XPos = -100,
                    Bins = -100,
                };
                int x = XCache[k];
                double max = 0; double re; double im;
                double min = 0;
                double angleMax = 0, angle = 0;
                double angle_re = 0, angle_im = 0;
                double sum_pow = 0;
                int bins = 0;
                PrecisionInfo precisionInfo = null;
                // Real data already holds power per bin; only the complex path fills the angles
                // and PrecisionInfo.
                if (data_im == null)
                    for (int i = start; i <= end; i++)
                    {
                        var re1 = data[i];
                        sum_pow += re1;
                        bins++;
                        // min and max start from the window's first bin.
                        if (i == start) { min = re1; max = re1; }
                        if (min > re1) min = re1;
                        if (max < re1) max = re1;
                    }
                if (data_im != null)
                    for (int i = start; i <= end; i++)
                    {
                        re = data[i]; im = data_im[i];
                        var re1 = re * re + im * im;
                        // AngleAVG comes from the re and im sums over the whole window, converted
                        // to degrees.
                        angle_re += re; angle_im += im;
                        sum_pow += re1;
                        bins++;
                        if (i == start) {  min = re1; max = re1; }
                        if (min > re1) min = re1;
                        if (max < re1)
                        {
                            max = re1;
                            // PrecisionInfo is rebuilt at each new maximum, with data.Length
                            // passed as N. A maximum within two bins of the array end does not
                            // replace the previous value, which may be null.
                            if (i + 2 < data.Length)
                            {
                                var f = data[i] + data[i - 1] + data[i + 1];
                                var f1 = data_im[i] + data_im[i - 1] + data_im[i + 1];
                                angleMax = 360 * Math.Atan2(f, f1) / (2 * Math.PI);
                                precisionInfo = new PrecisionInfo(data, data_im, i, Fs, data.Length);
                            }
                            // AngleMax ends as the phase, in degrees, of the peak bin itself.
                            angleMax = 360 * Math.Atan2(im, re) / (2 * Math.PI);
                        }
                    }
                // Frequency is the requested Fc rather than the peak position, and XPos is the
                // pixel of bin k.
                return new ViewSample()
                {
                    BinWidth = Fs / fftLength,
                    Frequency = Fc,
                    Bins = bins,
                    MaxPower = max,
                    MinPower = min,
                    SumPower = sum_pow,
                    XPos = x,
                    AngleMax = angleMax,
                    AngleAVG = (360 * Math.Atan2(angle_im, angle_re) / (2 * Math.PI)),
                    precisionInfo = precisionInfo,
                    ENBW = enbw,
                };
            }
        }
    }
}
