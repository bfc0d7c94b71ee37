/*
 * Lets the user type a value into a focused input through a shared numpad popup. Focusing a field
 * opens the popup next to it, and the numpad's change event writes the entered text back into that
 * field and closes the popup.
 */
using System.IO.Ports;
using System.Timers;

using System.Windows;
using System.Windows.Controls;

using milaNo.FFT;
using milaNo.UI.Tools;

namespace SA01.Gen
{
    public partial class Sine : UserControl
    {
        UIElement CurrentControl;

        public Sine()
        {
            InitializeComponent();
            numpad.OnChange += Numpad_OnChange;
        }

        private void Numpad_OnChange(string value)
        {
            // Only TextBox targets receive the value, but the popup closes either way.
            if (CurrentControl != null && CurrentControl is TextBox)
            {
                ((TextBox)CurrentControl).Text = value;
            }

            popup.IsOpen = false;
        }

        /// <summary>
        /// Clears the numpad before it opens, so the next entry never starts from the previous
        /// field's value.
        /// </summary>
        private void Frequency_GotFocus(object sender, RoutedEventArgs e)
        {
            CurrentControl = (UIElement)sender;
            numpad.sign.Text = "";
            numpad.textBox.Text = "";
            popup.PlacementTarget = CurrentControl;
            popup.IsOpen = true;
        }
    }
}
