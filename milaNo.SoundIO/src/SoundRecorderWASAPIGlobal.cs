/*
 * Records what a WASAPI render endpoint is playing, through loopback capture. SetDevice lists
 * active render endpoints, and SetSampling fills SampleRate from the Caps checker in shared mode
 * but fixes BitDepth to 32-bit float. Start opens loopback capture on the chosen endpoint and
 * copies its format into the base fields before forwarding buffers to the base
 * Capture_DataAvailable. Stop disposes capture and device after recording has stopped.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using milaNo.UI.Tools;
using System;
using System.Linq;


namespace milaNo.SoundIO
{
    public class SoundRecorderWASAPIGlobal : SoundRecorder
    {
        MMDevice device;
        WasapiLoopbackCapture capture;

        public override void SetDevice()
        {
            var enumerator = new MMDeviceEnumerator();
            // Render endpoints are listed, since loopback records output devices.
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            Device.SetRange(devices.Select(a => new ListItem() { Name = a.FriendlyName, ID = a.ID }));
            base.SetDevice();
        }
        public override void SetSampling()
        {
            var caps = Capabilities.ListCapabilities(Device.Value.ID);
            SampleRate.SetRange(caps.Where(a => a.Supported).Select(a => a.sampleRate).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            if (SampleRate.Items.Count == 1)
                SampleRate.Items[0].Checked = true;

            // The list is emptied and the value set directly, so 32F is the one bit depth for this
            // recorder.
            BitDepth.Items.Clear();
            BitDepth.Value = new ListItem() { ID = "-32", Name = "32F", Checked = true };

            base.SetSampling();
        }
        public override void Start()
        {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(Device.Value.ID);

            // No WaveFormat is assigned here, so the base fields below take the endpoint's own
            // loopback format rather than the SampleRate selection.
            capture = new WasapiLoopbackCapture(device);
            capture.DataAvailable += new EventHandler<WaveInEventArgs>(Capture_DataAvailable);

            bitDepth = capture.WaveFormat.BitsPerSample;
            Fs = capture.WaveFormat.SampleRate;
            channels = capture.WaveFormat.Channels;
            blockSize = capture.WaveFormat.BlockAlign;
            format = capture.WaveFormat.Encoding;

            capture.StartRecording();
        }
        public override void Stop()
        {
            // Disposal waits for the stopped event so the capture is not freed while still
            // running.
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
                // Formats are checked in shared mode, the mode loopback capture runs in.
                return ((MMDevice)Device).AudioClient.IsFormatSupported(AudioClientShareMode.Shared, format);
            }
        }
    }
}
