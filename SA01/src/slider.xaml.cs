using System.Windows;
using System.Windows.Controls;

namespace SA01
{
    /// <summary>
    /// Interaction logic for Slider.xaml
    /// </summary>
    public partial class Slider : UserControl
    {
        /// <summary>
        /// Only loads the XAML. The rectangle has no behaviour here.
        /// </summary>
        public Slider()
        {
            InitializeComponent();
        }
    }
}
