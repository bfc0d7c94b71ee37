/*
 * A window for editing a list of draw presets. A ThemePreset wraps the list and serves as the
 * DataContext of the presets element. Adding or removing a preset resizes the window to the preset
 * count and keeps it in the bottom-right corner of the work area.
 */
using milaNo.UI.AudioPlotter;
using static milaNo.UI.AudioPlotter.AudioPlotter;
using milaNo.UI.Tools;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SA01
{
    /// <summary>
    /// Interaction logic for ThemeEditor.xaml
    /// </summary>
    public partial class ThemeEditor : Window
    {
        public void ResizeToContent()
        {
            // Width grows linearly with the preset count: 3 presets give 97 × 3 + 52 = 343.
            Width = (97 * themePreset.Presets.Count) + 52;
            var res = System.Windows.SystemParameters.WorkArea;
            // Aligns the right and bottom edges with the work area, using the window's current
            // Height.
            Left = res.Right - Width;
            Top = res.Bottom - Height;
        }
        /// <summary>
        /// The field initializer gives the parameterless constructor an empty list; the other
        /// constructor replaces it.
        /// </summary>
        ThemePreset themePreset = new ThemePreset();
        public ThemeEditor(ObservableCollection<BitmapOutput.DrawPreset> presetsList)
        {
            InitializeComponent();
            // The caller's collection object is used as is, so adding and removing presets here
            // changes that same collection.
            themePreset = new ThemePreset() { Presets = presetsList };
            presets.DataContext = themePreset;
            ResizeToContent();
        }

        public ThemeEditor()
        {
            InitializeComponent();
            presets.DataContext = themePreset;
        }

        public class ThemePreset : ChangesNotifier
        {
            public ObservableCollection<BitmapOutput.DrawPreset> Presets { get; set; } = new ObservableCollection<BitmapOutput.DrawPreset>();
            public string Description { get; set; }
            public EnumList<BitmapOutput.DrawShape> Shapes { get; set; } = new EnumList<BitmapOutput.DrawShape>();
            public EnumList<BitmapOutput.DrawSource> Sources { get; set; } = new EnumList<BitmapOutput.DrawSource>();

            public void NewPreset()
            {
                // New presets are named "New" with an opaque green scheme.
                Presets.Add(new BitmapOutput.DrawPreset() { Name = "New", Scheme = Color.FromArgb(255, 0, 255, 0) });
            }

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            themePreset.NewPreset();
            ResizeToContent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Each delete button's DataContext is the preset of its item, and that preset is the
            // one removed.
            var preset = (BitmapOutput.DrawPreset)((Button)sender).DataContext;
            themePreset.Presets.Remove(preset);
            ResizeToContent();
        }
    }
}
