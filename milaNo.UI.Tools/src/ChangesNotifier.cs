using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace milaNo.UI.Tools
{
    /// <summary>
    /// Base of every settings object. A child tells its parent of a change by raising
    /// PropertyChanged with its own Name.
    /// </summary>
    public class ChangesNotifier : INotifyPropertyChanged
    {
        public string Name { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the field and notifies under the caller's property name, only when the value
        /// changes.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Called after loading: passes the call on to every public property value that is itself
        /// a ChangesNotifier, so the whole settings tree rebinds its events.
        /// </summary>
        public virtual void Deserialized()
        {
            foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.CanRead && p.GetIndexParameters().Length == 0 && typeof(ChangesNotifier).IsAssignableFrom(p.PropertyType))
                {
                    (p.GetValue(this) as ChangesNotifier)?.Deserialized();
                }
            }
        }
    }
}
