/*
 * Code-behind for the Sweep generator view; its constructor only builds the layout defined in
 * XAML.
 */
using System.IO.Ports;
using System.Timers;

using System.Windows;
using System.Windows.Controls;

using milaNo.FFT;
using milaNo.UI.Tools;

namespace SA01.Gen
{
    public partial class Sweep : UserControl
    {
        public Sweep()
        {
            InitializeComponent();
        }
    }
}
