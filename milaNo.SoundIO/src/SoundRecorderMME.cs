/*
 * Records stereo audio from a WinMM waveIn device through NAudio. SetDevice fills the base Device
 * list, and SetSampling then fills the SampleRate and BitDepth lists from the Caps checker for the
 * selected device. Start opens WaveIn with the selected format, copies that format into the base
 * fields and sends buffers to the base Capture_DataAvailable. Stop ends recording and disposes the
 * device once it reports stopped. Calls must come in that order, because each step reads the
 * selection made after the one before it.
 */
using NAudio.Wave;
using milaNo.UI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace milaNo.SoundIO
{
    public class SoundRecorderMME : SoundRecorder
    {
        WaveIn device;
        
        public override void SetDevice()
        {
            // Range(-1, DeviceCount + 1) yields -1 through DeviceCount - 1, so with two devices
            // the IDs are -1, 0 and 1; -1 is the WinMM wave mapper.
            List<ListItem> deviceList = Enumerable.Range(-1, WaveIn.DeviceCount + 1).Select(n => new ListItem() { Name = WaveIn.GetCapabilities(n).ProductName, ID = n.ToString() }).ToList();
            Device.SetRange(deviceList);
            base.SetDevice();
        }
        public override void SetSampling()
        {
            var caps = Capabilities.ListCapabilities(Device.Value.ID);
            SampleRate.SetRange(caps.Where(a => a.Supported).Select(a => a.sampleRate).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            // A single option is pre-checked so the user need not pick it.
            if (SampleRate.Items.Count == 1)
                SampleRate.Items[0].Checked = true;

            BitDepth.SetRange(caps.Where(a => a.Supported).Select(a => a.bitDepth).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            if (BitDepth.Items.Count == 1)
                BitDepth.Items[0].Checked = true;

            base.SetSampling();
        }
        public override void Start()
        {
            device = new WaveIn() { DeviceNumber = int.Parse(Device.Value.ID) };
            // "-32" is the ID of BitDepth.B32F, which needs a float format.
            if (BitDepth.Value.ID == "-32")
                device.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(int.Parse(SampleRate.Value.ID), 2);
            else
                device.WaveFormat = new WaveFormatExtensibleEx(int.Parse(SampleRate.Value.ID), int.Parse(BitDepth.Value.ID), 2);

            device.DataAvailable += new EventHandler<WaveInEventArgs>(Capture_DataAvailable);

            // The base fields are read back from the applied format, so later processing uses what
            // the device was given.
            bitDepth = device.WaveFormat.BitsPerSample;
            Fs = device.WaveFormat.SampleRate;
            channels = device.WaveFormat.Channels;
            blockSize = device.WaveFormat.BlockAlign;
            format = device.WaveFormat.Encoding;

            device.StartRecording();
        }
        public override void Stop()
        {
            // Disposal waits for the stopped event; Start builds a new WaveIn each time.
            device.RecordingStopped += new EventHandler<StoppedEventArgs>(Capture_RecordingStopped);
            device.StopRecording();
        }
        private void Capture_RecordingStopped(object sender, StoppedEventArgs e)
        {
            device.Dispose();
        }

        private Caps Capabilities = new Caps();

        public class Caps : CapabilitiesChecker
        {
            public override void Init(string deviceID)
            {
                Device = WaveIn.GetCapabilities(int.Parse(deviceID));
            }

            /// <summary>
            /// Every queried format is reported as supported, so the lists rest on which formats
            /// ListCapabilities queries.
            /// </summary>
            public override bool IsSupported(WaveFormat format)
            {
                return true;
            }
        }
    }
}
