using milaNo.UI.Tools;
using System.Collections.Generic;

namespace milaNo.SoundIO
{
    /// <summary>
    /// Base of the generators and recorders: a settings object that can hand out a signal. The
    /// base signal is empty.
    /// </summary>
    public class SignalGen : ChangesNotifier
    {
        public virtual IEnumerable<double> Signal()
        {
            yield break;
        }
    }
}
