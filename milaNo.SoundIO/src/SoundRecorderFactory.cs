/*
 * Lets the user pick a capture driver, device, sample rate and bit depth, and builds the matching
 * recorder. Driver lists every DriverType; a Value change there replaces Recorder with one from
 * GetRecorder and rebinds handlers. Device, SampleRate and BitDepth read through to the current
 * recorder's lists, and their Value changes are forwarded as notifications, including one keyed by
 * Name. CreateInstance checks the selections, defaults missing sample rate and bit depth to the
 * first item, and returns a separate configured recorder.
 */
using milaNo.UI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace milaNo.SoundIO
{
    public class SoundRecorderFactory : ChangesNotifier
    {
        /// <summary>
        /// Enum numbers become the Driver item IDs as strings. GetDescription of each value gives
        /// the item's name and the Name of recorders built for it.
        /// </summary>
        public enum DriverType
        {
            [Display("ASIO")]
            ASIO = 1,
            [Display("WASAPI Shrd")]
            WASAPI_SHARED = 3,
            [Display("WASAPI Excl")]
            WASAPI_EXCLUSIVE = 4,
            [Display("WASAPI Global")]
            WASAPI_Global = 5,
            [Display("MME")]
            MME = 6,
            [Display("Dummy")]
            Dummy = 10
        }

        /// <summary>
        /// Rebuilds the driver choices from the enum before the base step, then attaches handlers
        /// to the current recorder's lists.
        /// </summary>
        public override void Deserialized()
        {
            if (Driver != null)
            {
                Driver.SetRange(Enum.GetValues(typeof(SoundRecorderFactory.DriverType)).Cast<int>().Select(r => new ListItem()
                {
                    ID = r.ToString(),
                    Name = ((SoundRecorderFactory.DriverType)r).GetDescription()
                }));
            }

            base.Deserialized();

            BindEvents();
        }

        ListItemList _Driver = new ListItemList();
        public ListItemList Driver
        {
            get
            {
                return _Driver;
            }
            set
            {
                _Driver = value;
                // Removing before adding stops a list assigned more than once from raising the
                // handler twice.
                _Driver.PropertyChanged -= Driver_PropertyChanged;
                _Driver.PropertyChanged += Driver_PropertyChanged;
            }
        }

        /// <summary>
        /// Replaced when a different driver is selected, so Device, SampleRate and BitDepth always
        /// read from whichever recorder is current.
        /// </summary>
        public SoundRecorder Recorder { get; set; } = new SoundRecorder();

        public ListItemList Device
        {
            get
            {
                return Recorder.Device;
            }
        }

        public ListItemList SampleRate
        {
            get
            {
                return Recorder.SampleRate;
            }
        }

        public ListItemList BitDepth
        {
            get
            {
                return Recorder.BitDepth;
            }
        }

        public SoundRecorderFactory()
        {
            // Assigned through the setter, which attaches Driver_PropertyChanged.
            Driver = new ListItemList(null, Enum.GetValues(typeof(SoundRecorderFactory.DriverType)).Cast<int>().Select(r => new ListItem()
            {
                ID = r.ToString(),
                Name = ((SoundRecorderFactory.DriverType)r).GetDescription()
            }), true);
        }

        private void BindEvents()
        {
            // Detaching first leaves one subscription per list however often this runs.
            Recorder.Device.PropertyChanged -= Device_PropertyChanged;
            Recorder.SampleRate.PropertyChanged -= SampleRate_PropertyChanged;
            Recorder.BitDepth.PropertyChanged -= BitDepth_PropertyChanged;
            Recorder.Device.PropertyChanged += Device_PropertyChanged;
            Recorder.SampleRate.PropertyChanged += SampleRate_PropertyChanged;
            Recorder.BitDepth.PropertyChanged += BitDepth_PropertyChanged;
        }

        private void Driver_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                // Recorders carry the same name text as the driver items, so reselecting the
                // current driver keeps the existing recorder and its settings.
                if (Recorder != null && Recorder.Name != null && Recorder.Name == this.Driver.Value.Name)
                    return;
                // The item ID is the enum number, so parsing it recovers the DriverType.
                Recorder = GetRecorder((SoundRecorderFactory.DriverType)int.Parse(this.Driver.Value.ID));
                BindEvents();
                // Tells bindings to reread the lists from the new recorder.
                OnPropertyChanged("Device");
                OnPropertyChanged("SampleRate");
                OnPropertyChanged("BitDepth");
                OnPropertyChanged(Name);
            }
        }

        private void BitDepth_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Value changes on the recorder's lists are raised under the property's name and under
            // Name.
            if (e.PropertyName == "Value")
            {
                OnPropertyChanged("BitDepth");
                OnPropertyChanged(Name);
            }
        }

        private void SampleRate_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                OnPropertyChanged("SampleRate");
                OnPropertyChanged(Name);
            }
        }

        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                OnPropertyChanged(Name);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the driver, device, sample rate or bit depth is
        /// missing. If no sample rate is chosen but items exist, the first item is selected on the
        /// current recorder before the check; bit depth works the same way.
        /// </summary>
        public SoundRecorder CreateInstance()
        {
            if (Driver.Value == null)
            {
                throw new KeyNotFoundException("Please select input device.");
            }
            if (Device == null)
            {
                throw new KeyNotFoundException("Please select input device.");
            }
            if (Device.Value == null)
            {
                throw new KeyNotFoundException("Please select input device.");
            }

            bool noSampleRate = false;
            if (SampleRate == null)
                noSampleRate = true;
            else if (SampleRate.Value == null)
                noSampleRate = true;
            else if (SampleRate.Value.Name == null)
                noSampleRate = true;

            if (noSampleRate && SampleRate != null && SampleRate.Items.Count > 0)
                SampleRate.Value = SampleRate.Items[0];

            bool noBitDepth = false;
            if (BitDepth == null)
                noBitDepth = true;
            else if (BitDepth.Value == null)
                noBitDepth = true;
            else if (BitDepth.Value.Name == null)
                noBitDepth = true;

            if (noBitDepth && BitDepth != null && BitDepth.Items.Count > 0)
                BitDepth.Value = BitDepth.Items[0];

            if (SampleRate == null)
            {
                throw new KeyNotFoundException("Please select input sample rate.");
            }
            if (SampleRate.Value == null)
            {
                throw new KeyNotFoundException("Please select input sample rate.");
            }

            if (BitDepth == null)
            {
                throw new KeyNotFoundException("Please select input bit depth.");
            }
            if (BitDepth.Value == null)
            {
                throw new KeyNotFoundException("Please select input bit depth.");
            }
            // A new recorder, not Recorder. In the base SoundRecorder a Device Value change reruns
            // SetSampling, so the device is set before sample rate and bit depth.
            SoundRecorder tempRecorder = GetRecorder((SoundRecorderFactory.DriverType)int.Parse(this.Driver.Value.ID));
            tempRecorder.Device.Value = Device.Value;
            tempRecorder.SampleRate.Value = SampleRate.Value;
            tempRecorder.BitDepth.Value = BitDepth.Value;
            return tempRecorder;
        }

        public static SoundRecorder GetRecorder(DriverType provider)
        {
            // Returns null for a value without a case; each recorder's Name is its driver's
            // GetDescription text, which Driver_PropertyChanged compares.
            switch (provider)
            {
                case DriverType.ASIO:
                    return new SoundRecorderASIO() { Name = provider.GetDescription() };
                case DriverType.Dummy:
                    return new SoundRecorderDUMMY() { Name = provider.GetDescription() };
                case DriverType.WASAPI_SHARED:
                    return new SoundRecorderWASAPIShared() { Name = provider.GetDescription() };
                case DriverType.WASAPI_EXCLUSIVE:
                    return new SoundRecorderWASAPIEx() { Name = provider.GetDescription() };
                case DriverType.WASAPI_Global:
                    return new SoundRecorderWASAPIGlobal() { Name = provider.GetDescription() };
                case DriverType.MME:
                    return new SoundRecorderMME() { Name = provider.GetDescription() };
                default:
                    return null;
            }
        }
    }
}
