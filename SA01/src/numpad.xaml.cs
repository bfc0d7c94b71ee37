/*
 * Edits a number on a keypad, keeping the unsigned text in textBox and the minus sign separately
 * in sign. OK raises OnChange with the two joined. Dragging vertically on the slider element also
 * changes the value, stepping in proportion to the value at the time of the press.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SA01
{
    /// <summary>
    /// Interaction logic for NumPad.xaml
    /// </summary>
    public partial class NumPad : UserControl
    {
        public delegate void OnChangeEventHandler(string value);
        public event OnChangeEventHandler OnChange;
        private double minStep = 0.1;
        public NumPad()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            double val = 0;
            string content = (string)((Button)sender).Content;
            // This is a substring test on the string, so the "00" key, each digit and the point
            // all match.
            if ("00123456789.".Contains(content))
            {
                textBox.Text += content;
            }
            else if (content == "-")
            {
                if (sign.Text == "")
                {
                    sign.Text = "-";
                }
                else
                {
                    sign.Text = "";
                }
            }
            else if (content == "k")
            {
                // If the text does not parse, val stays 0 and the text becomes "0"; "2.5" becomes
                // "2500".
                double.TryParse(textBox.Text, out val);
                val = 1000 * val;
                textBox.Text = val.ToString();
            }
            else if (content == "C")
            {
                textBox.Text = "";
                sign.Text = "";
            }
     
        }

        TextBox valueTextbox;
        public void Display(object sender)
        {            
            if (sender is UIElement)
            {
                UIElement element = (UIElement)sender;
                if (element is TextBox)
                {
                    // Only a TextBox sender is remembered; other elements leave the field
                    // unchanged.
                    valueTextbox = (TextBox)element;
                }
               var clickPoint = element.TransformToAncestor(Application.Current.MainWindow).Transform(new Point(0, 0));
 
            }
        }

        private void Button_Click_Delete(object sender, RoutedEventArgs e)
        {
            if (textBox.Text.Length > 0)
            {
                // Removes the last character; once the text is empty, a further press clears the
                // sign.
                textBox.Text = textBox.Text.Substring(0, textBox.Text.Length - 1);
            }
            else
            {
                sign.Text = "";
            }

        }


        private void Button_Click_OK(object sender, RoutedEventArgs e)
        {
            if (OnChange != null)
            {
                // The raw text is passed unparsed: sign "-" and text "12.5" give "-12.5".
                OnChange.Invoke(sign.Text + textBox.Text);
            }

        }

        bool isMoving = false;
        double startValue = 0;
        double sliderHeight = 0;
        double startPos = 0;
        private void Slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isMoving = true;
            var p= e.GetPosition(slider);
            startPos = p.Y;
            double.TryParse( textBox.Text, out startValue );
            if (sliderHeight == 0)
            {
                // The height is read on the first press only and reused on later drags.
                sliderHeight = slider.ActualHeight;
            }
            // The step per pixel scales with the starting value and has a floor of 0.1. Value 500
            // on a 250-pixel slider gives 2, so dragging 10 pixels up gives 520. Value 10 gives
            // 0.04, which is raised to 0.1.
            minStep = (startValue / sliderHeight);
            if (minStep < 0.1)
            {
                minStep = 0.1;
            }

        }

        private void Slider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            isMoving = false;
        }

        private void Slider_MouseMove(object sender, MouseEventArgs e)
        {
            // The drag follows the actual button state on each move, so a release that MouseUp did
            // not see still ends it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                isMoving = true;
            }
            else
            {
                isMoving = false;
            }
            if (isMoving == true)
            {
                var p = e.GetPosition(slider);
                var newValue = startValue - (minStep * (p.Y - startPos));
                // The result is shown with one decimal place, for example 520.0.
                textBox.Text = $"{newValue:F1}";
            }
        }

        private void Slider_MouseLeave(object sender, MouseEventArgs e)
        {
            isMoving = false;
        }

        private void Slider_MouseEnter(object sender, MouseEventArgs e)
        {

        }
    }
}
