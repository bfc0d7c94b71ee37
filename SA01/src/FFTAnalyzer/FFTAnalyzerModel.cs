/*
 * Serializable settings model for the FFT analyzer. It holds averaging, trigger, math, resolution
 * and window choices, plus a recorder factory and a runtime recorder. The constructor and
 * Deserialized both call BindEvents, which uses reflection to subscribe the model to every
 * non-null property value whose type derives from ChangesNotifier. Prop_PropertyChanged then
 * re-raises those child changes as the model's own and refreshes the derived AVG_Info and
 * Device_Info texts. Rebinding after deserialization is needed because deserialized values can
 * replace the instances hooked up in the constructor.
 */
using System;
using System.Xml.Serialization;
using milaNo.UI.Tools;
using milaNo.SoundIO;
using milaNo.UI.AudioPlotter;
using milaNo.FFT;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
namespace SA01.FFTAnalyzer
{
    [Serializable()]
    public class FFTAnalyzerModel : ChangesNotifier
    {

        #region Serialized Properties

        public EnumList<AverageGroup> AVG_VBW { get; set; } = new EnumList<AverageGroup>(AverageGroup.D001, true);
        public EnumList<AverageDepth> AVG_SyncTime { get; set; } = new EnumList<AverageDepth>(AverageDepth.D000, true);
        public EnumList<AverageDepth> AVG_SyncFFT { get; set; } = new EnumList<AverageDepth>(AverageDepth.D000, true);
        public EnumList<AverageDepth> AVG_ViewFFT { get; set; } = new EnumList<AverageDepth>(AverageDepth.D000, true);
        public EnumList<AverageDepth> AVG_Bins { get; set; } = new EnumList<AverageDepth>(AverageDepth.D000, true);
        public EnumList<TriggerResolution> AVG_SyncTriggerResolution { get; set; } = new EnumList<TriggerResolution>(TriggerResolution.N064, true);
        public EnumList<SoundRecorder.TriggerSource> AVG_SyncTriggerSource { get; set; } = new EnumList<SoundRecorder.TriggerSource>(SoundRecorder.TriggerSource.LastMatch, true);        
        public EnumList<MathFunctions> MathFunction { get; set; } = new EnumList<MathFunctions>(MathFunctions.Left, true);        

        public double FPS = 60;
        /// <summary>
        /// Marked volatile so that reads on other threads see the most recent write.
        /// </summary>
        public volatile int ThreadCount = 1;
        public SoundRecorderFactory RecorderFactory { get; set; } = new SoundRecorderFactory();  

        /// <summary>
        /// Tab-aligned summary of the averaging settings. It is re-raised for any child event name
        /// starting with "AVG_", including AVG_SyncTriggerResolution, even though that setting is
        /// not part of the text.
        /// </summary>
        public string AVG_Info
        {
            get{
                return $"VBW:\t{AVG_VBW.IntValue}\r\nDisplay:\t{AVG_ViewFFT.IntValue}\r\nSpectra:\t{AVG_SyncFFT.IntValue}\r\nWave:\t{AVG_SyncTime.IntValue}\r\nBins:\t{AVG_Bins.IntValue}";
            }
            
        }
        /// <summary>
        /// Re-raised only when a child event arrives named exactly "RecorderFactory".
        /// </summary>
        public string Device_Info
        {
            get
            {
                return $"{RecorderFactory.Driver.Value} {RecorderFactory.SampleRate.Value}/{RecorderFactory.BitDepth.Value}\r\n{RecorderFactory.Device.Value}";                 
            }            
        }


        public EnumList<FFT.FFTResolution> FFTResolution { get; set; } = new EnumList<FFT.FFTResolution>( FFT.FFTResolution.K064,false,FlowDirection.BottomToTop, 5);
        public EnumList<FFT.WindowType> WindowType { get; set; }  = new EnumList<FFT.WindowType>(FFT.WindowType.Blackman_Harris, true, FlowDirection.TopToBottom, 10);

        public bool HasWWW { get; set; } = true;       
        [XmlIgnore()]
        public ConcurrentDictionary<string, double> Markers = new ConcurrentDictionary<string, double>();        

        #endregion
        /// <summary>
        /// This public field carries its own XmlIgnore because XmlSerializer writes public fields
        /// as well as properties.
        /// </summary>
        [XmlIgnore()]
        public SoundRecorder _Recorder;
        [XmlIgnore()]
        public SoundRecorder Recorder
        {
            get { return _Recorder; }
            set
            {
                SetField(ref _Recorder, value);                
            }
        }

        /// <summary>
        /// Names of the properties bound in BindEvents, used to decide which child event names are
        /// forwarded under the same name.
        /// </summary>
        private HashSet<string> SubscribedProperties = new HashSet<string>();
        #region Constructor

        public FFTAnalyzerModel()
        {          
            BindEvents();         
        }

        /// <summary>
        /// It can run more than once, from the constructor and again after deserialization. It also
        /// copies each property's name onto its value's Name.
        /// </summary>
        private void BindEvents(bool isDeserialized = false)
        {
            var props = this.GetType().GetProperties();
            foreach (var p in props)
            {
                if(typeof(ChangesNotifier).IsAssignableFrom(p.PropertyType))
                {
                    var val = (ChangesNotifier)p.GetValue(this);
                    if (val != null)
                    {
                        if(!SubscribedProperties.Contains(p.Name))
                            SubscribedProperties.Add(p.Name);
                        val.Name = p.Name;
                        // The handler is removed before it is added, so rebinding the same
                        // instance leaves exactly one subscription and change events do not fire
                        // twice.
                        val.PropertyChanged -= Prop_PropertyChanged;
                        val.PropertyChanged += Prop_PropertyChanged;
                    }
                }
            }
        }

        private void Prop_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Events whose names match no bound property are not forwarded, but they can still
            // trigger the two derived notifications below.
            if (SubscribedProperties.Contains(e.PropertyName))
            {
                OnPropertyChanged(e.PropertyName);
            }

            if (e.PropertyName.StartsWith("AVG_"))
            {
                OnPropertyChanged("AVG_Info");
            }
            
            if (e.PropertyName == "RecorderFactory")
            {
                OnPropertyChanged("Device_Info");
            }
        }
        #endregion

        public override void Deserialized()
        {
            // Rebinding happens before the base class is notified, so the new values are already
            // subscribed by then.
            BindEvents(true);
            base.Deserialized();

        }
    }
}
