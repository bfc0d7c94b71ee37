/*
 * Main window that starts and stops live FFT analysis and keeps its settings in XML files. One
 * WindowModel holds the analyzer, plotter and phosphor settings. LoadSettings reads it from the
 * per-user application-data folder, falling back to a default file or to fresh defaults. It then
 * hands its parts to the plotter control ap and makes the model the binding data context, while
 * SaveSettings writes it back. The start/stop button builds a new FFTAnalyzerController from the
 * current analyzer settings on every start, and isAlive records whether one is running. Closing
 * the window disposes any controller.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;


using milaNo.UI.Tools;
using milaNo.UI.AudioPlotter;
using static milaNo.UI.AudioPlotter.AudioPlotter;
using milaNo.FFT;
using MaterialDesignThemes.Wpf;


namespace SA01
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        Random R = new Random();

        BackgroundWorker bw = new BackgroundWorker();
        DateTime stamp = DateTime.Now;

        /// <summary>
        /// LoadSettings replaces this object as a whole, then resets DataContext so that bindings
        /// follow the new instance.
        /// </summary>
        public WindowModel Settings { get; set; } = new WindowModel();

        double[] f;
        double[] mag;
        double[] ph;
     
        /// <summary>
        /// Null until the first start attempt and rebuilt on every later start; stopping leaves the
        /// instance in place.
        /// </summary>
        FFTAnalyzer.FFTAnalyzerController fFTAnalyzerController;

        public MainWindow()
        {
            // Shows a message and requests application shutdown once the current year passes a
            // fixed limit.
            if (DateTime.Now.Year > 2019)
            {
                System.Windows.MessageBox.Show("Uh oh, this version is expired :(");
                Application.Current.Shutdown();
            }

            // Any failure while building the UI or loading settings is shown in a message box with
            // its stack trace, and is not thrown out of the constructor.
            try
            {
                InitializeComponent();
                LoadSettings("User.xml", "Default.xml");
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message + "\r\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Set true only after the recorder and the FFT have both started and the threads and
        /// rendering are running.
        /// </summary>
        bool isAlive = false;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // On stop, the threads are killed before the recorder stops; the controller itself is
            // disposed only by the next start or by closing the window.
            if (isAlive)
            {
                fFTAnalyzerController.KillThreads();
                fFTAnalyzerController.StopRecorder();
                isAlive=!isAlive;
            }
            else
            {
                ap.Refresh(false);

                // A fresh controller on each start picks up the current Settings.Analyzer, for
                // example after a different settings file was loaded.
                if (fFTAnalyzerController != null) { fFTAnalyzerController.Dispose(); fFTAnalyzerController = null; }
                fFTAnalyzerController = new FFTAnalyzer.FFTAnalyzerController(Settings.Analyzer, ap);
                fFTAnalyzerController.ShowStats = text => stats.Text = text;
                // The && operator means StartFFT runs only if the recorder started; if either one
                // fails, isAlive stays false and the next click rebuilds everything.
                if (fFTAnalyzerController.StartRecorder() && fFTAnalyzerController.StartFFT())
                {
                    fFTAnalyzerController.InitThreads();
                    fFTAnalyzerController.SubscribeRender();
                    isAlive = true;
                }
            }
            
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {

        }
        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ap.ZoomOut();
        }


        private void Menu_SettingsLoadDefaults(object sender, MouseButtonEventArgs e)
        {
            LoadSettings(null, "Default.xml");
        }

        private void Menu_SettingsLoad(object sender, MouseButtonEventArgs e)
        {
            LoadSettings("User.xml", "Default.xml");
        }

        private void Menu_SettingsSave(object sender, MouseButtonEventArgs e)
        {
            SaveSettings("User.xml", "Default.xml");
        }

        /// <summary>
        /// Resolves a bare file name under the ApplicationData folder in SSA01. For example,
        /// ("User.xml", "Default.xml", false) gives ...\SSA01\User.xml if that file exists,
        /// otherwise ...\SSA01\Default.xml. With ForSave true, the User.xml path is returned
        /// without checking that it exists. A null or empty fileName uses defaultFileName.
        /// </summary>
        public string GetSettingsPath(string fileName, string defaultFileName, bool ForSave)
        {
            string path = fileName;

            if (path == null || path == "")
            {
                path = defaultFileName;
            }

            if (path.Contains(@"\") == false)
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SSA01\" + path;

            if (ForSave == false)
                if (System.IO.File.Exists(path) == false)
                    path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SSA01\" + defaultFileName;

            return path;
        }

        /// <summary>
        /// Settings root that is saved and loaded through XMLIO; the [XmlIgnore] properties below
        /// are UI-facing views onto PhosphorSettings.
        /// </summary>
        public class WindowModel : ChangesNotifier
        {
            FFTAnalyzer.FFTAnalyzerModel _Analyzer = new FFTAnalyzer.FFTAnalyzerModel();
            public FFTAnalyzer.FFTAnalyzerModel Analyzer { get { return _Analyzer; } set { SetField(ref _Analyzer, value); } }

            public AudioPlotter.AudioPlotterSettings PlotterSettings = new AudioPlotter.AudioPlotterSettings();
            public AudioPlotter.PhosphorSettings PhosphorSettings = new AudioPlotter.PhosphorSettings();

            public EnumList<PhosphorSettings.PhosphorMode> PhosphorMode { get; set; } = new EnumList<PhosphorSettings.PhosphorMode>(PhosphorSettings.PhosphorMode.Legacy, true);



            /// <summary>
            /// Maps the stored intensity to an angle for the UI, where stored = 1 - cos(angle). For
            /// example, angle π/3 stores 0.5 and angle π/2 stores 1, and the getter inverts this
            /// with Acos. It is skipped in XML because PhosphorSettings is serialized itself.
            /// </summary>
            [XmlIgnore]
            public double Intensity { get { return Math.Acos(1-PhosphorSettings.Intensity); } set { PhosphorSettings.Intensity = 1-Math.Cos(value); } }

            /// <summary>
            /// Uses the same cosine mapping as Intensity, applied to the decay value.
            /// </summary>
            [XmlIgnore]
            public double Decay { get { return Math.Acos(1 - PhosphorSettings.Decay); } set { PhosphorSettings.Decay = 1 - Math.Cos(value); } }


            [XmlIgnore]
            public bool Blur { get { return PhosphorSettings.Blur; } set { PhosphorSettings.Blur = value; } }

            public ObservableCollection<AudioPlotter.BitmapOutput.DrawPreset> DisplayCharts { get; set; } = new ObservableCollection<AudioPlotter.BitmapOutput.DrawPreset>();


            public WindowModel()
            {
                Init();
            }

            /// <summary>
            /// Keeps PhosphorSettings.Mode in step with the value selected in PhosphorMode.
            /// </summary>
            void Init()
            {
                PhosphorMode.PropertyChanged += PhosphorMode_PropertyChanged;
            }
            private void PhosphorMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "Value")
                {
                    PhosphorSettings.Mode = PhosphorMode.Value;
                }
            }
            /// <summary>
            /// Deserialization can replace PhosphorMode through its setter, so the change handler
            /// is attached again to whatever instance was loaded.
            /// </summary>
            public override void Deserialized()
            {
                Init();
                base.Deserialized();
            }
        }

        /// <summary>
        /// If even the default file is missing, fresh defaults are used. The plotter receives the
        /// new settings objects and is redrawn before DataContext switches to the loaded model.
        /// </summary>
        public void LoadSettings(string file, string defaultFile)
        {
            string path = GetSettingsPath(file, defaultFile, false);
            if (System.IO.File.Exists(path) == true)
                Settings = XMLIO.Load<WindowModel>(path);
            else
                Settings = new WindowModel();


            ap.DisplayCharts = Settings.DisplayCharts;
            ap.phosphorSettings = Settings.PhosphorSettings;
            ap.Settings = Settings.PlotterSettings;

            ap.Redraw();

            DataContext = Settings;
        }

        public void SaveSettings(string file, string defaultFile)
        {
            // With ForSave true, the target is always the user file path, even if that file does
            // not exist yet.
            XMLIO.Save<WindowModel>(GetSettingsPath(file, defaultFile, true), Settings);
        }



        private void BtConfigTraces_Click(object sender, RoutedEventArgs e)
        {
            // Closes the traces popup, then opens a non-modal ThemeEditor that is given the same
            // DisplayCharts collection.
            tracesWidget.IsPopupOpen = false;

            var f = new ThemeEditor(Settings.DisplayCharts);
            f.Show();
            f.Focus();
        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
          
            // Disposes the controller whether it is running or stopped, then forces a garbage
            // collection.
            if (fFTAnalyzerController != null)
            {
                fFTAnalyzerController.Dispose();
           
            }

            GC.Collect();
        }
    }
}
