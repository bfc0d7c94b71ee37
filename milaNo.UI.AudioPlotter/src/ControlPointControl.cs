using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace milaNo.UI.AudioPlotter
{
    /// <summary>
    /// The element that shows one ControlPoint on the plot: a ring with the marker's name.
    /// </summary>
    public class ControlPointControl : Canvas
    {
        /// <summary>
        /// FreeOneWay: the user drags it anywhere, and the plot reports each move.
        /// </summary>
        public enum CPType
        {
            FreeOneWay
        }

        public const double Size = 10;

        public string PointName { get; }

        public ControlPointControl(string name)
        {
            PointName = name;
            Children.Add(new Ellipse { Width = Size, Height = Size, Stroke = Brushes.Yellow, StrokeThickness = 2, Fill = Brushes.Transparent });
            var label = new TextBlock { Text = name, Foreground = Brushes.Yellow };
            SetLeft(label, Size);
            SetTop(label, -Size);
            Children.Add(label);
        }
    }
}
