/*
 * Exercises the audio capture layer: recorders from the factory, the dummy device's generated
 * signals, format probing through a capabilities checker, sliding and trigger-synchronized
 * buffers, raw sample decoding and the native layout of the extensible wave format. Most tests
 * avoid hardware by feeding a SoundRecorder through SetData, or by calling its data handler
 * directly with hand-built byte frames and then reading its internal buffer. The dummy test
 * records through Start, SlidingBuffer and Stop and checks the result with an FFT, so it runs the
 * capture path end to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using milaNo.FFT;
using milaNo.SoundIO;
using milaNo.UI.Tools;
using NAudio.Wave;
using Xunit;

namespace SA01.Tests
{
    public class SoundIOTests
    {
        /// <summary>
        /// Selects a device and format the way loading settings does: a new Device list, then
        /// SetSampling.
        /// </summary>
        static SoundRecorder Dummy(string device)
        {
            var recorder = SoundRecorderFactory.GetRecorder(SoundRecorderFactory.DriverType.Dummy);
            var devices = new ListItemList(null, recorder.Device.Items.ToList(), true);
            devices.Value = devices.Items.Single(a => a.ID == device);
            recorder.Device = devices;
            recorder.SetSampling();
            // Single throws unless exactly one item has the ID, so a missing 48000 Hz or 16-bit
            // option fails the test here.
            recorder.SampleRate.Value = recorder.SampleRate.Items.Single(a => a.ID == "48000");
            recorder.BitDepth.Value = recorder.BitDepth.Items.Single(a => a.ID == "16");
            return recorder;
        }

        static double[] Record(SoundRecorder recorder, int length)
        {
            recorder.Start();
            try
            {
                var samples = new double[length];
                // Cancels after 10 s; the token is passed to every SlidingBuffer wait.
                using (var timeout = new CancellationTokenSource(10000))
                {
                    SoundRecorder.AudioBuffer buffer;
                    // Calls repeat until one returns at least length samples; shorter buffers from
                    // early reads are dropped.
                    do
                        buffer = recorder.SlidingBuffer(length, 1024, timeout.Token);
                    while (buffer.Length < length);
                    // Keeps the newest length samples.
                    buffer.CopyTailTo(samples);
                }
                return samples;
            }
            finally
            {
                // In finally, so the recorder stops even when a read throws.
                recorder.Stop();
            }
        }

        [Fact]
        public void DummyRecorderPlaysTheChosenGenerator()
        {
            const int length = 8192;
            // 1000 Hz at 8192 points and 48 kHz is bin 170.67, rounded to 171; the peak may sit
            // one bin either side.
            int toneBin = (int)Math.Round(1000.0 * length / 48000);

            var sine = new FFTMathNet().ForwardR2C(Record(Dummy("Sine"), length), FFT.WindowType.Blackman_Harris, FFT.ResultType.Power).Power;
            Assert.InRange(Array.IndexOf(sine, sine.Max()), toneBin - 1, toneBin + 1);

            var dist = new FFTMathNet().ForwardR2C(Record(Dummy("SineDist"), length), FFT.WindowType.Blackman_Harris, FFT.ResultType.Power).Power;
            Assert.InRange(Array.IndexOf(dist, dist.Max()), toneBin - 1, toneBin + 1);
            // Bins 400 to 499 lie between the second (342) and third (513) harmonics, so their max
            // gives a floor free of tones.
            double floor = dist.Skip(400).Take(100).Max();
            for (int h = 2; h <= 6; h++)
            {
                // Each window spans five bins centred on h·171: the distorted generator must rise
                // above ten times the floor there, and the plain sine must stay below it.
                Assert.True(dist.Skip(h * toneBin - 2).Take(5).Max() > 10 * floor, "harmonic " + h);
                Assert.True(sine.Skip(h * toneBin - 2).Take(5).Max() < 10 * floor, "sine harmonic " + h);
            }
        }

        [Fact]
        public void FactoryListsDriversAndNamesRecorders()
        {
            var factory = new SoundRecorderFactory();
            Assert.Contains(factory.Driver.Items, a => a.Name == "WASAPI Shrd" && a.ID == "3");
            Assert.Equal("Dummy", SoundRecorderFactory.GetRecorder(SoundRecorderFactory.DriverType.Dummy).Name);
            // With no device chosen, CreateInstance throws KeyNotFoundException carrying a message
            // for the user.
            var ex = Assert.Throws<KeyNotFoundException>(() => factory.CreateInstance());
            Assert.Equal("Please select input device.", ex.Message);
        }

        /// <summary>
        /// Test double that counts Init calls and lets each test decide which wave formats count as
        /// supported.
        /// </summary>
        class Checker : CapabilitiesChecker
        {
            public int Inits;
            public Func<WaveFormat, bool> Accepts;
            public override void Init(string deviceID) => Inits++;
            public override bool IsSupported(WaveFormat format) => Accepts(format);
        }

        [Fact]
        public void CapabilitiesRetryPlainFormatsThrowWhenNoneAndProbeOnce()
        {
            // Accepts only plain PCM at 48 kHz, so any other encoding or rate probed is refused.
            var plainOnly = new Checker { Accepts = f => f.Encoding == WaveFormatEncoding.Pcm && f.SampleRate == 48000 };
            var caps = plainOnly.ListCapabilities("a");
            // Three depths end up supported, so PCM formats at 16, 24 and 32 bits must have been
            // probed.
            Assert.Equal(new[] { 16, 24, 32 }, caps.Where(a => a.Supported).Select(a => (int)a.bitDepth));
            // A second call for the same ID hands back the same list object and does not run Init
            // again.
            Assert.Same(caps, plainOnly.ListCapabilities("a"));
            Assert.Equal(1, plainOnly.Inits);

            var none = new Checker { Accepts = f => false };
            // Assert.Throws matches the exact type, so a derived exception would fail this check.
            Assert.Throws<Exception>(() => none.ListCapabilities("b"));
        }

        static SoundRecorder Fed(Func<int, double> signal, int count)
        {
            var recorder = new SoundRecorder();
            // The whole sequence is handed over up front, with no device involved.
            recorder.SetData(Enumerable.Range(0, count).Select(signal));
            return recorder;
        }

        [Fact]
        public void SlidingBufferReturnsOnceAborted()
        {
            // FFT length 1K, slide 800: 1500 samples arrive, then Stop cancels while it waits for more.
            var recorder = Fed(n => 0.5, 1500);
            // The token cancels after 500 ms; the reader gets 5 s to return.
            var abort = new CancellationTokenSource(500);
            // A background thread, so a reader stuck waiting cannot keep the test process alive;
            // Join returns false if it is still running after 5000 ms.
            var reader = new Thread(() => recorder.SlidingBuffer(1024, 800, abort.Token)) { IsBackground = true };
            reader.Start();
            Assert.True(reader.Join(5000));
        }

        [Fact]
        public void SyncBufferAlignsFramesOnTheTrigger()
        {
            // Period of 100 samples: two frames agree to nine decimals only if they start at the
            // same phase, that is, at offsets a multiple of 100 apart.
            var recorder = Fed(n => Math.Sin(2 * Math.PI * n / 100), 30000);
            var first = recorder.SyncBuffer(4096, 1024, SoundRecorder.FilterType.None, 5, SoundRecorder.TriggerSource.LastMatch, 8, CancellationToken.None);
            var second = recorder.SyncBuffer(4096, 1024, SoundRecorder.FilterType.None, 5, SoundRecorder.TriggerSource.LastMatch, 8, CancellationToken.None);
            Assert.Equal(4096, first.Length);
            for (int i = 0; i < 4096; i++)
                Assert.Equal(first.ArrayBuffer[i], second.ArrayBuffer[i], 9);

            // The averaged shape as trigger, here with no filter: the raw frame.
            recorder = Fed(n => Math.Sin(2 * Math.PI * n / 100), 30000);
            first = recorder.SyncBuffer(4096, 1024, SoundRecorder.FilterType.None, 5, SoundRecorder.TriggerSource.Average, 8, CancellationToken.None);
            second = recorder.SyncBuffer(4096, 1024, SoundRecorder.FilterType.None, 5, SoundRecorder.TriggerSource.Average, 8, CancellationToken.None);
            for (int i = 0; i < 4096; i++)
                Assert.Equal(first.ArrayBuffer[i], second.ArrayBuffer[i], 9);
        }

        /// <summary>
        /// What is left of the signal once its best-fitting tone of period 100 is taken out.
        /// </summary>
        static double Residual(double[] x)
        {
            // Projections onto a sine and cosine of period 100, scaled by 2/length, estimate the
            // tone's amplitudes; for a pure unit sine s comes out near 1 and c near 0, exactly so
            // only when the length is a multiple of 100.
            double s = 0, c = 0;
            for (int n = 0; n < x.Length; n++)
            {
                s += x[n] * Math.Sin(2 * Math.PI * n / 100);
                c += x[n] * Math.Cos(2 * Math.PI * n / 100);
            }
            s *= 2.0 / x.Length;
            c *= 2.0 / x.Length;
            // RMS of what remains after the fitted tone is subtracted; uniform noise in [-0.5,
            // 0.5) alone gives about 1/√12 ≈ 0.29.
            return Math.Sqrt(Enumerable.Range(0, x.Length).Average(n => Math.Pow(x[n] - s * Math.Sin(2 * Math.PI * n / 100) - c * Math.Cos(2 * Math.PI * n / 100), 2)));
        }

        [Fact]
        public void FastMeanAveragesAlignedFrames()
        {
            // The fixed seed makes the noise, and so the residual ratio, the same on every run.
            var random = new Random(1);
            var noise = Enumerable.Range(0, 60000).Select(n => random.NextDouble() - 0.5).ToArray();
            var recorder = Fed(n => Math.Sin(2 * Math.PI * n / 100) + noise[n], 60000);
            var first = recorder.SyncBuffer(4096, 1024, SoundRecorder.FilterType.FastMean, 20, SoundRecorder.TriggerSource.LastMatch, 8, CancellationToken.None);
            SoundRecorder.AudioBuffer last = first;
            for (int i = 0; i < 9; i++)
                last = recorder.SyncBuffer(4096, 1024, SoundRecorder.FilterType.FastMean, 20, SoundRecorder.TriggerSource.LastMatch, 8, CancellationToken.None);
            // After ten FastMean frames at depth 20, the residual must be at most half that of the
            // first frame.
            Assert.InRange(Residual(last.ArrayBuffer), 0, 0.5 * Residual(first.ArrayBuffer));

            // Depth 1 averages nothing: each frame comes back as it is.
            recorder = Fed(n => Math.Sin(2 * Math.PI * n / 100), 30000);
            var single = recorder.SyncBuffer(4096, 1024, SoundRecorder.FilterType.FastMean, 1, SoundRecorder.TriggerSource.LastMatch, 8, CancellationToken.None);
            // A 4096-sample frame spans more than 40 periods, so it holds samples where sin is
            // exactly 1; a max of 1.0 shows the amplitude comes through unscaled.
            Assert.Equal(1.0, single.ArrayBuffer.Max(), 3);
        }

        static SoundRecorder Receiving(int bits, WaveFormatEncoding encoding)
        {
            var recorder = new SoundRecorder();
            // Sets capture fields directly: two channels, with blockSize the byte size of one
            // stereo frame, 4, 6 or 8 bytes for 16, 24 or 32 bits.
            recorder.bitDepth = bits;
            recorder.channels = 2;
            recorder.blockSize = 2 * bits / 8;
            recorder.format = encoding;
            return recorder;
        }

        static double[] Received(SoundRecorder recorder, byte[] data)
        {
            // Calls the capture handler directly with a null sender, then reads what it appended
            // to the internal buffer.
            recorder.Capture_DataAvailable(null, new WaveInEventArgs(data, data.Length));
            return recorder.buffer.ToArray();
        }

        [Fact]
        public void DataAvailableKeepsEveryFramesFirstChannel()
        {
            // Left 0.5, 0.25, -0.5; right 0.9 throughout.
            double[] left = { 0.5, 0.25, -0.5 };

            // Interleaved left/right 16-bit frames; 0.5·32767 truncates to 16383, which reads back
            // as about 0.49998, hence the rounding to three decimals.
            var pcm16 = left.SelectMany(v => BitConverter.GetBytes((short)(v * short.MaxValue)).Concat(BitConverter.GetBytes((short)(0.9 * short.MaxValue)))).ToArray();
            Assert.Equal(left, Received(Receiving(16, WaveFormatEncoding.Pcm), pcm16).Select(a => Math.Round(a, 3)));

            // Take(3) keeps the three low bytes of a little-endian int, which hold a signed 24-bit
            // value scaled by 2^23 − 1.
            var pcm24 = left.SelectMany(v => BitConverter.GetBytes((int)(v * 8388607)).Take(3).Concat(BitConverter.GetBytes((int)(0.9 * 8388607)).Take(3))).ToArray();
            Assert.Equal(left, Received(Receiving(24, WaveFormatEncoding.Pcm), pcm24).Select(a => Math.Round(a, 3)));

            var pcm32 = left.SelectMany(v => BitConverter.GetBytes((int)(v * int.MaxValue)).Concat(BitConverter.GetBytes((int)(0.9 * int.MaxValue)))).ToArray();
            // 32-bit integer samples are declared with the extensible encoding.
            Assert.Equal(left, Received(Receiving(32, WaveFormatEncoding.Extensible), pcm32).Select(a => Math.Round(a, 3)));

            var float32 = left.SelectMany(v => BitConverter.GetBytes((float)v).Concat(BitConverter.GetBytes(0.9f))).ToArray();
            // No rounding is needed: 0.5, 0.25 and -0.5 are exact in float.
            Assert.Equal(left, Received(Receiving(32, WaveFormatEncoding.IeeeFloat), float32));
        }

        [Fact]
        public void ExtensibleFormatIsPcmAt32Bits()
        {
            var format = new WaveFormatExtensibleEx(48000, 32, 2);
            IntPtr native = WaveFormat.MarshalToPtr(format);
            try
            {
                // The first 16-bit field is the format tag.
                Assert.Equal((ushort)WaveFormatEncoding.Extensible, (ushort)Marshal.ReadInt16(native));
                // Offset 16 holds cbSize: 22 extra bytes for valid bits (2), channel mask (4) and
                // the subformat GUID (16).
                Assert.Equal(22, Marshal.ReadInt16(native, 16));
                var subFormat = new byte[16];
                // The GUID starts at offset 24, after the 18-byte base header, 2 bytes of valid
                // bits and 4 bytes of channel mask.
                Marshal.Copy(native + 24, subFormat, 0, 16);
                // The standard PCM subformat GUID, so 32-bit samples are marked as integer PCM
                // rather than float.
                Assert.Equal(new Guid("00000001-0000-0010-8000-00aa00389b71"), new Guid(subFormat));
            }
            finally
            {
                // Freed in finally, so a failing assertion does not skip it.
                Marshal.FreeHGlobal(native);
            }
        }
    }
}
