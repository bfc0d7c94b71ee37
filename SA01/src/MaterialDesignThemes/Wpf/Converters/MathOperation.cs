/*
 * Names the four arithmetic operations, add, subtract, multiply and divide, available for
 * selection.
 */
using milaNo.UI.Tools;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using SA01.FFTAnalyzer;

namespace MaterialDesignThemes.Wpf.Converters
{
    public enum MathOperation
    {
        Add,
        Subtract,
        Multiply,
        Divide
    }  
}
