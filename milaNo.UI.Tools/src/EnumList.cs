using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace milaNo.UI.Tools
{
    /// <summary>
    /// A choice among the values of an enum. Worker threads read SafeValue, the confirmed value:
    /// with autoConfirm a new Value is confirmed at once, otherwise only by ConfirmChange. A
    /// change of Value raises "Value", then the list's Name when it has one.
    /// </summary>
    public class EnumList<T> : ChangesNotifier where T : struct, Enum
    {
        private T _Value;
        private T _SafeValue;

        public bool AutoConfirm { get; set; } = true;

        /// <summary>
        /// The layout of the value picker: the way entries flow and how many stand in a column.
        /// </summary>
        public FlowDirection Direction { get; set; } = FlowDirection.TopToBottom;
        public int Count { get; set; } = Enum.GetValues(typeof(T)).Length;

        public EnumList() : this(Enum.GetValues(typeof(T)).Cast<T>().First(), true)
        {
        }

        public EnumList(T value, bool autoConfirm)
        {
            _Value = value;
            _SafeValue = value;
            AutoConfirm = autoConfirm;
        }

        public EnumList(T value, bool autoConfirm, FlowDirection direction, int count) : this(value, autoConfirm)
        {
            Direction = direction;
            Count = count;
        }

        public T Value
        {
            get { return _Value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_Value, value))
                    return;
                _Value = value;
                if (AutoConfirm)
                    _SafeValue = value;
                OnPropertyChanged("Value");
                if (Name != null)
                    OnPropertyChanged(Name);
            }
        }

        [XmlIgnore]
        public int IntValue => Convert.ToInt32(_Value);

        [XmlIgnore]
        public T SafeValue => _SafeValue;

        [XmlIgnore]
        public int SafeIntValue => Convert.ToInt32(_SafeValue);

        public void ConfirmChange()
        {
            _SafeValue = _Value;
        }

        /// <summary>
        /// A loaded value counts as confirmed.
        /// </summary>
        public override void Deserialized()
        {
            ConfirmChange();
            base.Deserialized();
        }
    }
}
