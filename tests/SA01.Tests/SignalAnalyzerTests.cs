/*
 * Checks the spectrum view code against synthetic power spectra with known levels: a 0 dB tone,
 * harmonics from -40 dB down, a -30 dB extra tone and a -100 dB floor, so each expected dB value
 * is 10·log10 of a chosen power. ViewSpan is built from these arrays and must find harmonics,
 * measure markers, class columns as noise or spurs and rank spurs. Display then averages several
 * ViewSpans and formats readings. The last test passes a Hann-windowed tone that falls between
 * bins through a MathNet FFT into PrecisionInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.IntegralTransforms;
using Xunit;
using static milaNo.UI.SignalAnalyzer;
using Complex = System.Numerics.Complex;

namespace SA01.Tests
{
    public class SignalAnalyzerTests
    {
        const int N = 1024;
        const double Fs = 48000;
        /// <summary>
        /// 46.875 Hz per bin at 48 kHz and 1024 points, so the tone at bin 21 sits at 984.375 Hz.
        /// </summary>
        const double BinWidth = Fs / N;
        const int Tone = 21;
        /// <summary>
        /// Floor power of 1e-10, which is -100 dB; the MinDB and noise-floor checks below expect
        /// this value.
        /// </summary>
        const double Noise = 1e-10;

        // Two bins a column, so bin b lands in column b / 2.
        static readonly int[] XCache = Enumerable.Range(0, N / 2).Select(i => i / 2).ToArray();

        /// <summary>
        /// Power spectrum: a tone at bin 21 with power toneLevel, harmonic h at 1e-4/(h-1), a marker
        /// tone at bin 64 of 1e-3, and a flat floor.
        /// </summary>
        static double[] Spectrum(double toneLevel = 1.0)
        {
            // Harmonics land on bins 42, 63, ..., 189, so H2 is 1e-4 (-40 dB) and H3 is 5e-5
            // (about -43 dB); bin 64 lies next to H3 at bin 63 but in the next column (32, not
            // 31).
            var data = Enumerable.Repeat(Noise, N / 2).ToArray();
            data[Tone] = toneLevel;
            for (int h = 2; h < 10; h++)
                data[Tone * h] = 1e-4 / (h - 1);
            data[64] = 1e-3;
            return data;
        }

        /// <summary>
        /// Only data, FFT length and markers vary between tests; every ViewSpan gets the same
        /// remaining arguments.
        /// </summary>
        static ViewSpan Span(double[] data, int fftLength = N, Dictionary<string, double> markers = null) =>
            new ViewSpan(data, null, Fs, fftLength, 1, XCache, markers ?? new Dictionary<string, double>(), 0, 1.5);

        [Fact]
        public void ViewSpanFindsHarmonicsAndIntegratesMarkers()
        {
            // M1 is set to exactly bin 64's frequency, 64 × 46.875 = 3000 Hz.
            var span = Span(Spectrum(), markers: new Dictionary<string, double> { { "M1", 64 * BinWidth } });
            Assert.Equal(Enumerable.Range(1, 9).Select(i => "H" + i), span.Harmonics.Keys);
            // H1 is 10·log10(1) = 0 dB.
            Assert.Equal(0.0, span.Harmonics["H1"].Data.MaxDB, 6);
            Assert.Equal(-40.0, span.Harmonics["H2"].Data.MaxDB, 6);
            Assert.Equal(Tone * 3 * BinWidth, span.Harmonics["H3"].Data.Frequency, 6);

            var marker = span.Markers["M1"].Data;
            // Column 32 holds bin 64 (1e-3, -30 dB) and bin 65 at the floor, so the column's max
            // and min are -30 and -100 dB.
            Assert.Equal(-30.0, marker.MaxDB, 6);
            Assert.Equal(-100.0, marker.MinDB, 6);
            Assert.Equal(32, marker.XPos);
            // H2's column 21 pairs bin 42 with floor bin 43.
            Assert.Equal(-100.0, span.Harmonics["H2"].Data.MinDB, 6);
        }

        [Fact]
        public void ViewSpanNeedsAnXCacheEntryForEveryBin()
        {
            // A 100-entry column table against 512 bins gives no view at all: Span comes back
            // null.
            var span = new ViewSpan(Spectrum(), null, Fs, N, 1, XCache.Take(100).ToArray(), new Dictionary<string, double>(), 0, 1.5);
            Assert.Null(span.Span);
        }

        [Fact]
        public void NoiseFloorMarksToneColumnsAsSpursAndFindSpursReturnsTheStrongest()
        {
            var span = Span(Spectrum());
            var spurs = ViewSpan.FindSpurs(span, 3);

            // Columns 10, 21, 31, 42, 52, 63, 73, 84 and 94 hold H1 to H9 (bin 21·h halved,
            // truncated) and column 32 holds the bin-64 tone; every other column holds only floor
            // bins.
            var toneColumns = new HashSet<int>(Enumerable.Range(1, 9).Select(h => Tone * h / 2).Concat(new[] { 32 }));
            foreach (var sample in span.Span)
                Assert.Equal(toneColumns.Contains(sample.XPos) ? Marker.MarkerCategory.Spurs : Marker.MarkerCategory.Noise, sample.Category);
            Assert.Equal(-100.0, span.Span[100].NoiseFloorMaxDB, 0);

            // Strongest first: column 10 (0 dB), column 32 (-30 dB), column 21 (H2, -40 dB); H3 at
            // about -43 dB misses the cut of three.
            Assert.Equal(new[] { "S1", "S2", "S3" }, spurs.Keys);
            Assert.Equal(new[] { Tone / 2, 32, Tone * 2 / 2 }, spurs.Values.Select(a => a.Data.XPos));
            Assert.All(spurs.Values, a => Assert.Equal(Marker.MarkerCategory.Spurs, a.Category));
        }

        [Fact]
        public void DisplayAveragesQueuedSpansAndRestartsOnANewLength()
        {
            var display = new Display();
            var spans = new[] { 1.0, 2.0, 6.0 }.Select(level => Span(Spectrum(level))).ToArray();
            // Read before inserting, so the check below shows that Insert did not add the other
            // spans into the first span's own data.
            var firstH1 = spans[0].Harmonics["H1"].Data.SumPower;
            foreach (var span in spans)
                display.Insert(span, 10);

            var h1 = display.Current.Harmonics["H1"].Data;
            Assert.Equal(spans.Sum(a => a.Harmonics["H1"].Data.SumPower), h1.SumPower, 9);
            Assert.Equal(spans.Sum(a => a.Harmonics["H1"].Data.Bins), h1.Bins);
            Assert.Equal(firstH1, spans[0].Harmonics["H1"].Data.SumPower);
            var toneColumn = display.Current.Span.First(a => a.XPos == Tone / 2);
            // Column 10 sums the tone powers 1 + 2 + 6 = 9 over the three spans, and 9 / 3 = 3;
            // the floor terms are far below six decimals.
            Assert.Equal(3.0, toneColumn.SumPower / 3 - 2 * Noise, 6);
            Assert.NotNull(display.Current.Spurs);

            // An FFT length of 2048 doesn't match the queued 1024-point spans, so the queue
            // restarts holding just this span.
            display.Insert(Span(Spectrum(), 2 * N), 10);
            Assert.Single(display.Data);
            Assert.Equal(2 * N, display.Current.FFTLength);
        }

        [Fact]
        public void ReadingsListTheHarmonicsAndMarkersThatViewSpanMeasured()
        {
            var display = new Display();
            display.Insert(Span(Spectrum(), markers: new Dictionary<string, double> { { "M1", 64 * BinWidth } }), 0);
            // Ten lines, split on CRLF: one for each harmonic H1 to H9, then one for M1.
            var lines = display.Current.Readings().Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(10, lines.Length);
            // H2 at 2 × 21 × 46.875 = 1968.75 Hz, formatted to one decimal in the current culture.
            Assert.Equal($"H2\t{2 * Tone * BinWidth:0.0} Hz\t{-40.0:0.0} dB", lines[1]);
            Assert.Equal($"M1\t{64 * BinWidth:0.0} Hz\t{-30.0:0.0} dB", lines[9]);

            var floor = new Display();
            floor.Insert(Span(Enumerable.Repeat(Noise, N / 2).ToArray()), 0);
            // With only the floor in the spectrum, Readings gives an empty string.
            Assert.Equal("", floor.Current.Readings());
        }

        [Fact]
        public void PrecisionInfoFindsAToneBetweenBins()
        {
            double bin = 20.3;
            // A sine of 20.3 cycles per frame times a Hann window, so the peak falls between bins
            // 20 and 21.
            var signal = Enumerable.Range(0, N)
                .Select(n => new Complex(Math.Sin(2 * Math.PI * bin * n / N) * (0.5 - 0.5 * Math.Cos(2 * Math.PI * n / N)), 0))
                .ToArray();
            Fourier.Forward(signal, FourierOptions.AsymmetricScaling);
            var re = signal.Take(N / 2).Select(a => a.Real).ToArray();
            var im = signal.Take(N / 2).Select(a => a.Imaginary).ToArray();

            // Starts from bin 20, the lower neighbour of the true peak; the result must round to
            // the same whole hertz as 20.3 × 46.875 = 951.5625 Hz.
            var info = new PrecisionInfo(re, im, 20, Fs, N / 2);
            Assert.Equal(bin * BinWidth, info.Frequency, 0);
        }
    }
}
