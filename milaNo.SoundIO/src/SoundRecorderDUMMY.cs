/*
 * Simulates a recording device with a signal generator. Start builds the wave format from the
 * chosen rate and depth and copies its fields into the base class. It then starts a background
 * thread that pulls as many generator samples as the wall clock allows and hands them to SetData
 * every 10 ms. Stop clears the running flag and waits for that thread.
 */
using NAudio.Wave;
using milaNo.UI.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace milaNo.SoundIO
{
    /// <summary>
    /// Needs no sound card: its devices are two generators, a 1 kHz sine and a 1 kHz sine with
    /// its harmonics, played into the buffer in real time.
    /// </summary>
    public class SoundRecorderDUMMY : SoundRecorder
    {
        Thread worker;
        /// <summary>
        /// Volatile so the worker thread sees Stop's write without a lock.
        /// </summary>
        volatile bool running;

        public override void SetDevice()
        {
            Device.SetRange(new[]
            {
                new ListItem() { ID = "Sine", Name = "Sine 1 kHz" },
                new ListItem() { ID = "SineDist", Name = "Sine 1 kHz + harmonics" },
            });
            base.SetDevice();
        }
        public override void SetSampling()
        {
            var caps = Capabilities.ListCapabilities(Device.Value.ID);
            SampleRate.SetRange(caps.Where(a => a.Supported).Select(a => a.sampleRate).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            // A single supported rate is checked at once, leaving nothing to choose.
            if (SampleRate.Items.Count == 1)
                SampleRate.Items[0].Checked = true;

            BitDepth.SetRange(caps.Where(a => a.Supported).Select(a => a.bitDepth).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            if (BitDepth.Items.Count == 1)
                BitDepth.Items[0].Checked = true;

            base.SetSampling();
        }
        public override void Start()
        {
            WaveFormat waveFormat;
            // A depth ID of -32 selects 32-bit float; any other ID is parsed as an integer PCM
            // depth in an extensible format.
            if (BitDepth.Value.ID == "-32")
                waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(int.Parse(SampleRate.Value.ID), 2);
            else
                waveFormat = new WaveFormatExtensibleEx(int.Parse(SampleRate.Value.ID), int.Parse(BitDepth.Value.ID), 2);

            bitDepth = waveFormat.BitsPerSample;
            Fs = waveFormat.SampleRate;
            channels = waveFormat.Channels;
            blockSize = waveFormat.BlockAlign;
            format = waveFormat.Encoding;

            SignalGen generator;
            // Any device other than SineDist plays the plain sine.
            if (Device.Value.ID == "SineDist")
                generator = new SineDist(Fs, 1000, 0);
            else
                generator = new Sine(Fs, 1000, 0);

            running = true;
            // As a background thread it does not keep the process alive if Stop is never called.
            worker = new Thread(() => Play(generator)) { IsBackground = true, Name = "Dummy recorder" };
            worker.Start();
        }

        /// <summary>
        /// Hands over as many samples as the clock says are due, every 10 ms, until Stop.
        /// </summary>
        private void Play(SignalGen generator)
        {
            var clock = Stopwatch.StartNew();
            long played = 0;
            using (var samples = generator.Signal().GetEnumerator())
            {
                while (running)
                {
                    // Counts samples due since start from elapsed time. At 0.25 s and an Fs of
                    // 48000 that is 12000, so each 10 ms tick hands over about 480 samples, and a
                    // late tick catches up in one larger block.
                    long due = (long)(clock.Elapsed.TotalSeconds * Fs);
                    var block = new List<double>();
                    // Once the generator ends, MoveNext returns false and each later block is
                    // empty, but SetData is still called every tick.
                    while (played < due && samples.MoveNext())
                    {
                        block.Add(samples.Current);
                        played++;
                    }
                    SetData(block);
                    Thread.Sleep(10);
                }
            }
        }
        public override void Stop()
        {
            running = false;
            // Join waits for the loop to see running false; the null check covers Stop without a
            // prior Start.
            worker?.Join();
        }

        private Caps Capabilities = new Caps();

        /// <summary>
        /// A generator plays every format.
        /// </summary>
        public class Caps : CapabilitiesChecker
        {
            public override void Init(string deviceID)
            {
                // Stores the device ID itself; no hardware is probed.
                Device = deviceID;
            }

            public override bool IsSupported(WaveFormat format)
            {
                return true;
            }
        }
    }
}
