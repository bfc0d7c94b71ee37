using System.IO.Ports;
using System.Timers;

using System.Windows;
using System.Windows.Controls;

using milaNo.FFT;
using milaNo.SoundIO.Input;
using milaNo.UI.Tools;
using milaNo.SoundIO.Generators;

namespace SA01.Gen
{
    public partial class Sweep : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; the sweep toggles have no code-behind handlers here.
        /// </summary>
        public Sweep()
        {
            InitializeComponent();
        }
    }
}
