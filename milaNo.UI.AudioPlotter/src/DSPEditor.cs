/*
 * Keeps the AudioPlotter passed to its constructor in a private field.
 */
using milaNo.UI.Tools;
using System.Windows;

namespace milaNo.UI
{
    public class DSPEditor
    {
        AudioPlotter.AudioPlotter ap;

        public DSPEditor(AudioPlotter.AudioPlotter _ap)
        {
            this.ap = _ap;
        }
    }
}
