using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace milaNo.UI.AudioPlotter
{
    public partial class AudioPlotter
    {
        public enum GraphTypes
        {
            BarsQFIB,
            Line,
            Bars
        }

        /// <summary>
        /// The ranges the plot shows.
        /// </summary>
        public class AudioPlotterSettings
        {
            public double FMin { get; set; } = 10;
            public double FMax { get; set; } = 24000;
            public double DBMin { get; set; } = -160;
            public double DBMax { get; set; } = 10;
        }

        /// <summary>
        /// How traces persist. Intensity is what one hit adds to a pixel's glow and Decay the share
        /// of the glow that fades each frame, both from 0 to 2. ImageWidth and ImageHeight are the
        /// size of the web chart.
        /// </summary>
        public class PhosphorSettings
        {
            public enum PhosphorMode
            {
                /// <summary>Only the latest trace is shown.</summary>
                Legacy,
                /// <summary>Traces add up and fade by Decay.</summary>
                Phosphor
            }

            public double Intensity { get; set; } = 1;
            public double Decay { get; set; } = 0.2;
            public bool Blur { get; set; }
            public PhosphorMode Mode { get; set; } = PhosphorMode.Legacy;
            public int ImageWidth { get; set; } = 800;
            public int ImageHeight { get; set; } = 400;
        }

        public class BitmapOutput
        {
            /// <summary>
            /// One trace of the bitmap, drawn in Scheme. Preset i draws the level DrawSource i
            /// names, in turn.
            /// </summary>
            public class DrawPreset
            {
                public string Name { get; set; }
                public Color Scheme { get; set; }
            }

            public enum DrawShape
            {
                Line,
                Bars
            }

            public enum DrawSource
            {
                Max,
                Average,
                Min
            }
        }

        /// <summary>
        /// A marker on the plot at frequency F and level dB.
        /// </summary>
        public class ControlPoint
        {
            public double dB;
            public double F;
            public double Q;
            public ControlPointControl.CPType Style;
            public string Description;
        }

        public class Layer
        {
            public string Name;
            public Brush Stroke;
            public Brush Fill;
            public double[] Frequency;
            public double[] Magnitude;
            public double[] Phase;
            public GraphTypes GraphType;
            public bool HasChanges;
            public int XAxisKind;
            public int YAxisKind;
        }

        /// <summary>
        /// Maps values to pixels: logarithmically for frequency, linearly for dB, where the top row
        /// is Max.
        /// </summary>
        public class AxisScale
        {
            public double Min;
            public double Max;
            public double Pixels;
            public bool Logarithmic;

            public double ToPixel(double value)
            {
                if (Logarithmic)
                    return (Math.Log10(value) - Math.Log10(Min)) / (Math.Log10(Max) - Math.Log10(Min)) * Pixels;
                return (Max - value) / (Max - Min) * Pixels;
            }

            public double ToValue(double pixel)
            {
                if (Logarithmic)
                    return Math.Pow(10, Math.Log10(Min) + pixel / Pixels * (Math.Log10(Max) - Math.Log10(Min)));
                return Max - pixel / Pixels * (Max - Min);
            }
        }

        /// <summary>
        /// The axes of a plot of the given size: X[0] frequency, Y[0] dB.
        /// </summary>
        public class AxisStorage
        {
            public AxisScale[] X;
            public AxisScale[] Y;

            public AxisStorage(double width, double height, double fMin, double fMax, double dbMin, double dbMax)
            {
                X = new[] { new AxisScale { Min = fMin, Max = fMax, Pixels = width, Logarithmic = true } };
                Y = new[] { new AxisScale { Min = dbMin, Max = dbMax, Pixels = height } };
            }
        }

        public class GridLine
        {
            public bool Vertical;
            public double Position;
            public string Label;
        }

        /// <summary>
        /// A chart for one size: its axes and its grid lines.
        /// </summary>
        public class ChartInfo
        {
            public AxisStorage axisStorage;
            public List<GridLine> Lines = new List<GridLine>();
        }

        public class WebPoint
        {
            public string Name;
            public int X;
            public int Y;
        }

        /// <summary>
        /// One web chart frame: the row of each pixel column (-1 where there is none) and the
        /// marked points.
        /// </summary>
        public class WebChart
        {
            public int[] Levels;
            public List<WebPoint> Points = new List<WebPoint>();
        }
    }
}
