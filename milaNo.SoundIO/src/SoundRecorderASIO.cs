using NAudio.Wave;
using NAudio.Wave.Asio;
using milaNo.UI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace milaNo.SoundIO
{
    /// <summary>
    /// ASIO capture; devices are the installed ASIO drivers. ASIO hands over float samples.
    /// </summary>
    public class SoundRecorderASIO : SoundRecorder
    {
        AsioOut device;

        public override void SetDevice()
        {
            Device.SetRange(AsioOut.GetDriverNames().Select(a => new ListItem() { Name = a, ID = a }));
            base.SetDevice();
        }
        public override void SetSampling()
        {
            var caps = Capabilities.ListCapabilities(Device.Value.ID);
            SampleRate.SetRange(caps.Where(a => a.Supported).Select(a => a.sampleRate).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            if (SampleRate.Items.Count == 1)
                SampleRate.Items[0].Checked = true;

            // The driver delivers float samples, so the depth is fixed to 32F instead of being
            // probed.
            BitDepth.Items.Clear();
            BitDepth.Value = new ListItem() { ID = "-32", Name = "32F", Checked = true };

            base.SetSampling();
        }
        public override void Start()
        {
            device = new AsioOut(Device.Value.ID);
            // Recording only, in stereo at the chosen rate.
            device.InitRecordAndPlayback(null, 2, int.Parse(SampleRate.Value.ID));
            device.AudioAvailable += Device_AudioAvailable;

            bitDepth = 32;
            Fs = int.Parse(SampleRate.Value.ID);
            channels = 2;
            blockSize = 8;
            format = WaveFormatEncoding.IeeeFloat;

            device.Play();
        }

        /// <summary>
        /// Keeps the first channel of each frame.
        /// </summary>
        private void Device_AudioAvailable(object sender, AsioAudioAvailableEventArgs e)
        {
            var samples = e.GetAsInterleavedSamples();
            int frameLength = e.InputBuffers.Length;
            SetData(Enumerable.Range(0, e.SamplesPerBuffer).Select(i => (double)samples[i * frameLength]));
        }
        public override void Stop()
        {
            device.Stop();
            device.Dispose();
        }

        private Caps Capabilities = new Caps();

        /// <summary>
        /// Opens the driver once per device and keeps the sample rates it accepts.
        /// </summary>
        public class Caps : CapabilitiesChecker
        {
            public override void Init(string deviceID)
            {
                var driver = new AsioDriverExt(AsioDriver.GetAsioDriverByName(deviceID));
                try
                {
                    Device = Enum.GetValues(typeof(SampleRate)).Cast<int>().Where(rate => driver.IsSampleRateSupported(rate)).ToList();
                }
                finally
                {
                    driver.ReleaseDriver();
                }
            }

            public override bool IsSupported(WaveFormat format)
            {
                return ((List<int>)Device).Contains(format.SampleRate);
            }
        }
    }
}
