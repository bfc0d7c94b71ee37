/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace milaNo.UI
{
    /// <summary>
    /// Interaction logic for TraceSettingsControl.xaml
    /// </summary>
    public partial class TraceSettingsControl : UserControl
    {
        public TraceSettingsControl()
        {
            InitializeComponent();
        }
    }
}
