/*
 * Records stereo audio from a WASAPI capture endpoint in shared mode. SetDevice lists active
 * capture endpoints by ID, and SetSampling asks the Caps checker which formats that endpoint
 * accepts in shared mode to fill the SampleRate and BitDepth lists. Start opens the endpoint, sets
 * the chosen format, copies it into the base fields and forwards buffers to the base
 * Capture_DataAvailable. Stop disposes capture and device after recording has stopped.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using milaNo.UI.Tools;
using System;
using System.Linq;


namespace milaNo.SoundIO
{
    public class SoundRecorderWASAPIShared : SoundRecorder
    {
        MMDevice device;
        WasapiCapture capture;

        public override void SetDevice()
        {
            var enumerator = new MMDeviceEnumerator();
            // The endpoint ID string kept as the item ID is what Start and Caps.Init pass to
            // GetDevice.
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            Device.SetRange(devices.Select(a => new ListItem() { Name = a.FriendlyName, ID = a.ID }));
            base.SetDevice();
        }
        public override void SetSampling()
        {
            var caps = Capabilities.ListCapabilities(Device.Value.ID);
            SampleRate.SetRange(caps.Where(a => a.Supported).Select(a => a.sampleRate).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            // A single option is pre-checked so the user need not choose.
            if (SampleRate.Items.Count == 1)
                SampleRate.Items[0].Checked = true;

            BitDepth.SetRange(caps.Where(a => a.Supported).Select(a => a.bitDepth).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            if (BitDepth.Items.Count == 1)
                BitDepth.Items[0].Checked = true;

            base.SetSampling();
        }
        public override void Start()
        {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(Device.Value.ID);

            // Event sync is off, so the capture polls, using a 10 ms buffer.
            capture = new WasapiCapture(device, useEventSync: false, audioBufferMillisecondsLength: 10);
            capture.ShareMode = AudioClientShareMode.Shared;

            // "-32" is the ID of BitDepth.B32F, which selects an IEEE float format; other IDs give
            // an integer format of that many bits.
            if (BitDepth.Value.ID == "-32")
                capture.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(int.Parse(SampleRate.Value.ID), 2);
            else
                capture.WaveFormat = new WaveFormatExtensibleEx(int.Parse(SampleRate.Value.ID), int.Parse(BitDepth.Value.ID), 2);

            capture.DataAvailable += new EventHandler<WaveInEventArgs>(Capture_DataAvailable);

            // The base fields come from the format actually assigned, so later processing matches
            // the stream.
            bitDepth = capture.WaveFormat.BitsPerSample;
            Fs = capture.WaveFormat.SampleRate;
            channels = capture.WaveFormat.Channels;
            blockSize = capture.WaveFormat.BlockAlign;
            format = capture.WaveFormat.Encoding;

            capture.StartRecording();
        }
        public override void Stop()
        {
            // The handler is attached just before stopping, so capture and device are disposed
            // only after the stopped event.
            capture.RecordingStopped += new EventHandler<StoppedEventArgs>(Capture_RecordingStopped);
            capture.StopRecording();
        }
        private void Capture_RecordingStopped(object sender, StoppedEventArgs e)
        {
            capture.Dispose();
            device.Dispose();
        }

        private Caps Capabilities = new Caps();

        public class Caps : CapabilitiesChecker
        {
            public override void Init(string deviceID)
            {
                MMDevice device = new MMDeviceEnumerator().GetDevice(deviceID);
                Device = device;
            }

            public override bool IsSupported(WaveFormat format)
            {
                // Shared mode matches the ShareMode Start sets, so listed formats are ones this
                // mode accepts.
                return ((MMDevice)Device).AudioClient.IsFormatSupported(AudioClientShareMode.Shared, format);
            }
        }
    }
}
