using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using static milaNo.UI.SignalAnalyzer;

namespace milaNo.UI.AudioPlotter
{
    /// <summary>
    /// Spectrum plot: a grid with logarithmic frequency and dB axes, the spectrum drawn into an
    /// off-screen bitmap with phosphor persistence, and markers the user places, drags and
    /// removes. DrawLayerBitMap runs on the processing thread; Invalidate puts its latest frame on
    /// screen from the UI thread.
    /// </summary>
    public partial class AudioPlotter : UserControl
    {
        public delegate void ChangeEventHandler(string Name, double dB, double F, double Q);
        /// <summary>
        /// A marker moved (its name) or was removed ("--" and its name).
        /// </summary>
        public event ChangeEventHandler OnChange;
        /// <summary>
        /// The plot was double-clicked, with Name "!" and the clicked point.
        /// </summary>
        public event ChangeEventHandler OnDoubleClick;

        public List<Layer> Layers = new List<Layer>();
        public Dictionary<string, ControlPoint> ControlPoints = new Dictionary<string, ControlPoint>();
        public ObservableCollection<BitmapOutput.DrawPreset> DisplayCharts = new ObservableCollection<BitmapOutput.DrawPreset>();
        public PhosphorSettings phosphorSettings = new PhosphorSettings();
        public AudioPlotterSettings Settings = new AudioPlotterSettings();

        /// <summary>
        /// The pixel column of each bin; null makes GetVal2PointCache build it again.
        /// </summary>
        public int[] Val2PointXCache;
        private AxisStorage cacheAxis;

        private volatile AxisStorage axis;
        /// <summary>
        /// The axes for the control's size and the frequencies in view.
        /// </summary>
        public AxisStorage Axis => axis;

        private double viewFMin, viewFMax;
        private volatile int pixelWidth = 1, pixelHeight = 1;

        private readonly Image image = new Image { Stretch = Stretch.None };
        private readonly Canvas gridCanvas = new Canvas();
        private readonly Canvas markerCanvas = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        private WriteableBitmap bitmap;

        private readonly object drawLock = new object();
        private float[][] glow = new float[0][];
        private byte[] pixels = new byte[4];
        private int frameWidth = 1, frameHeight = 1;
        private bool frameReady;

        private string dragging;

        public AudioPlotter()
        {
            var root = new Grid { Background = Brushes.Black, ClipToBounds = true };
            root.Children.Add(image);
            root.Children.Add(gridCanvas);
            root.Children.Add(markerCanvas);
            Content = root;

            SizeChanged += (s, e) => LayOut();
            markerCanvas.MouseLeftButtonDown += Plot_MouseLeftButtonDown;
            markerCanvas.MouseMove += Plot_MouseMove;
            markerCanvas.MouseLeftButtonUp += (s, e) => { dragging = null; markerCanvas.ReleaseMouseCapture(); };
            markerCanvas.MouseRightButtonUp += Plot_MouseRightButtonUp;
            markerCanvas.MouseWheel += Plot_MouseWheel;
            Redraw();
        }

        /// <summary>
        /// Adds the named layer, or replaces the one of that name.
        /// </summary>
        public void SetLayer(string name, Brush stroke, Brush fill, double[] f, double[] mag, double[] ph, GraphTypes graphType)
        {
            var layer = new Layer { Name = name, Stroke = stroke, Fill = fill, Frequency = f, Magnitude = mag, Phase = ph, GraphType = graphType, HasChanges = true };
            int index = Layers.FindIndex(a => a.Name == name);
            if (index >= 0)
                Layers[index] = layer;
            else
                Layers.Add(layer);
        }

        /// <summary>
        /// The pixel column of each frequency on the X axis; below the axis, and at 0 Hz, the column
        /// is negative. Built again when the bin count or the axes change.
        /// </summary>
        public int[] GetVal2PointCache(double[] frequencies)
        {
            var current = axis;
            var cache = Val2PointXCache;
            if (cache == null || cache.Length != frequencies.Length || cacheAxis != current)
            {
                var x = current.X[0];
                cache = frequencies.Select(f => f > 0 ? (int)Math.Floor(x.ToPixel(f)) : -1).ToArray();
                cacheAxis = current;
                Val2PointXCache = cache;
            }
            return cache;
        }

        /// <summary>
        /// Draws the span into the off-screen frame: one trace per DisplayCharts preset in its
        /// colour (a green Max trace when there are none), kept and faded as phosphorSettings
        /// says, with the harmonics and spurs marked when asked.
        /// </summary>
        public void DrawLayerBitMap(ViewSpan span, AxisScale xAxis, AxisScale yAxis, bool showHarmonics, bool showSpurs)
        {
            if (span?.Span == null)
                return;
            var presets = new List<BitmapOutput.DrawPreset>(DisplayCharts);
            if (presets.Count == 0)
                presets.Add(new BitmapOutput.DrawPreset { Name = "Max", Scheme = Colors.LimeGreen });
            var phosphor = phosphorSettings;
            int width = pixelWidth, height = pixelHeight;

            lock (drawLock)
            {
                if (width != frameWidth || height != frameHeight || glow.Length != presets.Count)
                {
                    frameWidth = width;
                    frameHeight = height;
                    glow = presets.Select(a => new float[width * height]).ToArray();
                    pixels = new byte[width * height * 4];
                }
                float keep = phosphor.Mode == PhosphorSettings.PhosphorMode.Legacy ? 0 : (float)Math.Max(0, 1 - phosphor.Decay / 2);
                float hit = phosphor.Mode == PhosphorSettings.PhosphorMode.Legacy ? 1 : (float)phosphor.Intensity;

                for (int p = 0; p < presets.Count; p++)
                {
                    var buffer = glow[p];
                    for (int i = 0; i < buffer.Length; i++)
                        buffer[i] *= keep;
                    var source = (BitmapOutput.DrawSource)(p % 3);
                    int prevY = -1;
                    foreach (var sample in span.Span)
                    {
                        int y = Row(yAxis, Level(sample, source), height);
                        // The 0 Hz sample is the Slider's starting column 0, which holds no bins
                        // (0 Hz maps to column -1); like the web chart, it is left out.
                        if (sample.Frequency <= 0 || sample.XPos < 0 || sample.XPos >= width)
                            continue;
                        // A vertical run joins this column to the previous one.
                        int from = prevY < 0 ? y : Math.Min(prevY, y);
                        int to = prevY < 0 ? y : Math.Max(prevY, y);
                        for (int row = from; row <= to; row++)
                            Hit(buffer, sample.XPos, row, width, height, hit, phosphor.Blur);
                        prevY = y;
                    }
                    if (showHarmonics && span.Harmonics != null)
                        foreach (var m in span.Harmonics.Values)
                            Cross(buffer, (int)xAxis.ToPixel(m.Data.Frequency), Row(yAxis, m.Data.MaxDB, height), width, height);
                    if (showSpurs && span.Spurs != null)
                        foreach (var m in span.Spurs.Values)
                            Cross(buffer, m.Data.XPos, Row(yAxis, m.Data.MaxDB, height), width, height);
                }

                Array.Clear(pixels, 0, pixels.Length);
                for (int p = 0; p < presets.Count; p++)
                {
                    var c = presets[p].Scheme;
                    var buffer = glow[p];
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        float g = buffer[i];
                        if (g <= 0)
                            continue;
                        pixels[i * 4] = (byte)Math.Min(255, pixels[i * 4] + c.B * g);
                        pixels[i * 4 + 1] = (byte)Math.Min(255, pixels[i * 4 + 1] + c.G * g);
                        pixels[i * 4 + 2] = (byte)Math.Min(255, pixels[i * 4 + 2] + c.R * g);
                    }
                }
                for (int i = 3; i < pixels.Length; i += 4)
                    pixels[i] = 255;
                frameReady = true;
            }
        }

        private static double Level(ViewSample sample, BitmapOutput.DrawSource source)
        {
            switch (source)
            {
                case BitmapOutput.DrawSource.Average:
                    return sample.RMSDB;
                case BitmapOutput.DrawSource.Min:
                    return sample.MinDB;
                default:
                    return sample.MaxDB;
            }
        }

        private static int Row(AxisScale yAxis, double dB, int height)
        {
            double y = yAxis.ToPixel(dB);
            if (double.IsNaN(y) || y >= height)
                return height - 1;
            return Math.Max(0, (int)y);
        }

        private static void Hit(float[] buffer, int x, int y, int width, int height, float amount, bool blur)
        {
            buffer[y * width + x] = Math.Min(1, buffer[y * width + x] + amount);
            if (!blur)
                return;
            if (y > 0)
                buffer[(y - 1) * width + x] = Math.Min(1, buffer[(y - 1) * width + x] + amount / 2);
            if (y < height - 1)
                buffer[(y + 1) * width + x] = Math.Min(1, buffer[(y + 1) * width + x] + amount / 2);
        }

        private static void Cross(float[] buffer, int x, int y, int width, int height)
        {
            for (int d = -3; d <= 3; d++)
            {
                if (x + d >= 0 && x + d < width)
                    buffer[y * width + x + d] = 1;
                if (y + d >= 0 && y + d < height && x >= 0 && x < width)
                    buffer[(y + d) * width + x] = 1;
            }
        }

        /// <summary>
        /// Puts the latest frame from DrawLayerBitMap on screen, or the current one again when
        /// force is set, and places the markers. Runs on the UI thread.
        /// </summary>
        public void Invalidate(bool force)
        {
            lock (drawLock)
            {
                if (frameReady || force)
                {
                    if (bitmap == null || bitmap.PixelWidth != frameWidth || bitmap.PixelHeight != frameHeight)
                    {
                        bitmap = new WriteableBitmap(frameWidth, frameHeight, 96, 96, PixelFormats.Bgra32, null);
                        image.Source = bitmap;
                    }
                    if (pixels.Length == frameWidth * frameHeight * 4)
                        bitmap.WritePixels(new Int32Rect(0, 0, frameWidth, frameHeight), pixels, frameWidth * 4, 0);
                    frameReady = false;
                }
            }
            PlaceMarkers();
        }

        /// <summary>
        /// Clears the drawing and its phosphor history; with clearMarkers also the markers.
        /// </summary>
        public void Refresh(bool clearMarkers)
        {
            lock (drawLock)
            {
                foreach (var buffer in glow)
                    Array.Clear(buffer, 0, buffer.Length);
                Array.Clear(pixels, 0, pixels.Length);
                frameReady = true;
            }
            if (clearMarkers)
                ControlPoints.Clear();
            Invalidate(true);
        }

        /// <summary>
        /// Shows Settings' full frequency range again, lays out axes and grid, and repaints.
        /// </summary>
        public void Redraw()
        {
            viewFMin = Settings.FMin;
            viewFMax = Settings.FMax;
            LayOut();
            Refresh(false);
        }

        /// <summary>
        /// Returns to Settings' full frequency range after zooming in.
        /// </summary>
        public void ZoomOut()
        {
            Redraw();
        }

        private void LayOut()
        {
            pixelWidth = Math.Max(1, (int)ActualWidth);
            pixelHeight = Math.Max(1, (int)ActualHeight);
            axis = new AxisStorage(pixelWidth, pixelHeight, viewFMin, viewFMax, Settings.DBMin, Settings.DBMax);

            gridCanvas.Children.Clear();
            foreach (var line in GridFor(axis).Lines)
            {
                var shape = new Line { Stroke = Brushes.DimGray, StrokeThickness = 1 };
                var label = new TextBlock { Text = line.Label, Foreground = Brushes.Gray, FontSize = 10 };
                if (line.Vertical)
                {
                    shape.X1 = shape.X2 = line.Position;
                    shape.Y2 = pixelHeight;
                    Canvas.SetLeft(label, line.Position + 2);
                    Canvas.SetTop(label, pixelHeight - 14);
                }
                else
                {
                    shape.Y1 = shape.Y2 = line.Position;
                    shape.X2 = pixelWidth;
                    Canvas.SetLeft(label, 2);
                    Canvas.SetTop(label, line.Position);
                }
                gridCanvas.Children.Add(shape);
                gridCanvas.Children.Add(label);
            }
            PlaceMarkers();
        }

        /// <summary>
        /// The chart for a plot of width × height showing settings' ranges.
        /// </summary>
        public ChartInfo GridCalc(double width, double height, AudioPlotterSettings settings)
        {
            return GridFor(new AxisStorage(width, height, settings.FMin, settings.FMax, settings.DBMin, settings.DBMax));
        }

        /// <summary>
        /// Vertical lines at 1, 2 and 5 of each decade, horizontal lines every 10 dB.
        /// </summary>
        private static ChartInfo GridFor(AxisStorage axes)
        {
            var info = new ChartInfo { axisStorage = axes };
            var x = axes.X[0];
            for (double decade = Math.Pow(10, Math.Floor(Math.Log10(x.Min))); decade <= x.Max; decade *= 10)
                foreach (var step in new[] { 1, 2, 5 })
                {
                    double f = decade * step;
                    if (f >= x.Min && f <= x.Max)
                        info.Lines.Add(new GridLine { Vertical = true, Position = x.ToPixel(f), Label = f >= 1000 ? (f / 1000) + "k" : f.ToString() });
                }
            var y = axes.Y[0];
            for (double dB = Math.Ceiling(y.Min / 10) * 10; dB <= y.Max; dB += 10)
                info.Lines.Add(new GridLine { Vertical = false, Position = y.ToPixel(dB), Label = dB.ToString() });
            return info;
        }

        /// <summary>
        /// The span for the web chart at phosphorSettings' ImageWidth × ImageHeight on the given
        /// axes: the highest level in each column, with the harmonics and spurs when asked.
        /// </summary>
        public WebChart DrawLayerWeb(ViewSpan span, AxisScale xAxis, AxisScale yAxis, bool showHarmonics, bool showSpurs)
        {
            int width = phosphorSettings.ImageWidth, height = phosphorSettings.ImageHeight;
            var chart = new WebChart { Levels = Enumerable.Repeat(-1, Math.Max(0, width)).ToArray() };
            if (span?.Span == null)
                return chart;
            foreach (var sample in span.Span)
            {
                int x = (int)xAxis.ToPixel(sample.Frequency);
                if (sample.Frequency <= 0 || x < 0 || x >= width)
                    continue;
                int y = Row(yAxis, sample.MaxDB, height);
                if (chart.Levels[x] < 0 || y < chart.Levels[x])
                    chart.Levels[x] = y;
            }
            var marked = new List<Marker>();
            if (showHarmonics && span.Harmonics != null)
                marked.AddRange(span.Harmonics.Values);
            if (showSpurs && span.Spurs != null)
                marked.AddRange(span.Spurs.Values);
            foreach (var m in marked)
                chart.Points.Add(new WebPoint { Name = m.Name, X = (int)xAxis.ToPixel(m.Data.Frequency), Y = Row(yAxis, m.Data.MaxDB, height) });
            return chart;
        }

        /// <summary>
        /// Shows a ControlPointControl for each ControlPoint, at its frequency and level.
        /// </summary>
        private void PlaceMarkers()
        {
            var shown = markerCanvas.Children.OfType<ControlPointControl>().ToList();
            foreach (var control in shown.Where(a => !ControlPoints.ContainsKey(a.PointName)))
                markerCanvas.Children.Remove(control);
            foreach (var point in ControlPoints)
            {
                var control = shown.FirstOrDefault(a => a.PointName == point.Key);
                if (control == null)
                {
                    control = new ControlPointControl(point.Key);
                    markerCanvas.Children.Add(control);
                }
                Canvas.SetLeft(control, axis.X[0].ToPixel(point.Value.F) - ControlPointControl.Size / 2);
                Canvas.SetTop(control, axis.Y[0].ToPixel(point.Value.dB) - ControlPointControl.Size / 2);
            }
        }

        private string MarkerAt(MouseEventArgs e)
        {
            var hit = e.OriginalSource as DependencyObject;
            while (hit != null && !(hit is ControlPointControl))
                hit = VisualTreeHelper.GetParent(hit);
            return (hit as ControlPointControl)?.PointName;
        }

        private void Plot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var p = e.GetPosition(markerCanvas);
            if (e.ClickCount == 2)
            {
                OnDoubleClick?.Invoke("!", axis.Y[0].ToValue(p.Y), axis.X[0].ToValue(p.X), 0);
                PlaceMarkers();
                return;
            }
            dragging = MarkerAt(e);
            if (dragging != null)
                markerCanvas.CaptureMouse();
        }

        private void Plot_MouseMove(object sender, MouseEventArgs e)
        {
            if (dragging == null || !ControlPoints.TryGetValue(dragging, out var point))
                return;
            var p = e.GetPosition(markerCanvas);
            point.F = axis.X[0].ToValue(p.X);
            point.dB = axis.Y[0].ToValue(p.Y);
            PlaceMarkers();
            OnChange?.Invoke(dragging, point.dB, point.F, point.Q);
        }

        /// <summary>
        /// A right click on a marker removes it.
        /// </summary>
        private void Plot_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            string name = MarkerAt(e);
            if (name == null || !ControlPoints.TryGetValue(name, out var point))
                return;
            ControlPoints.Remove(name);
            PlaceMarkers();
            OnChange?.Invoke("--" + name, point.dB, point.F, point.Q);
        }

        /// <summary>
        /// The wheel zooms the frequency axis in or out around the pointer, within Settings'
        /// range. A step in that would leave fewer than two of the spectrum's bins in view is not
        /// taken, so the span always has columns to analyse and draw.
        /// </summary>
        private void Plot_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double centre = Math.Log10(axis.X[0].ToValue(e.GetPosition(markerCanvas).X));
            double factor = e.Delta > 0 ? 0.8 : 1.25;
            double low = centre - (centre - Math.Log10(viewFMin)) * factor;
            double high = centre + (Math.Log10(viewFMax) - centre) * factor;
            double fMin = Math.Max(Settings.FMin, Math.Pow(10, low));
            double fMax = Math.Min(Settings.FMax, Math.Pow(10, high));
            var bins = Layers.Count > 0 ? Layers[0].Frequency : null;
            if (e.Delta > 0 && bins != null && bins.Count(f => f >= fMin && f <= fMax) < 2)
                return;
            viewFMin = fMin;
            viewFMax = fMax;
            LayOut();
            Refresh(false);
        }
    }
}
