using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace milaNo.UI.Tools
{
    /// <summary>
    /// One entry of a ListItemList. Setting Checked true makes it its list's Value.
    /// </summary>
    public class ListItem
    {
        public string ID { get; set; }
        public string Name { get; set; }

        private bool _Checked;
        public bool Checked
        {
            get { return _Checked; }
            set
            {
                _Checked = value;
                if (value && Owner != null)
                    Owner.Value = this;
            }
        }

        internal ListItemList Owner;

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A list of entries with one selected Value. A change of Value raises "Value", then the
    /// list's Name when it has one.
    /// </summary>
    public class ListItemList : ChangesNotifier
    {
        public ObservableCollection<ListItem> Items { get; } = new ObservableCollection<ListItem>();

        public ListItemList()
        {
            Items.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (ListItem item in e.NewItems)
                        item.Owner = this;
            };
        }

        /// <summary>
        /// autoConfirm matches EnumList's constructor; a ListItemList's Value always takes effect
        /// at once.
        /// </summary>
        public ListItemList(ListItem value, IEnumerable<ListItem> items, bool autoConfirm) : this()
        {
            SetRange(items);
            if (value != null)
                Value = value;
        }

        private ListItem _Value;
        public ListItem Value
        {
            get { return _Value; }
            set
            {
                if (_Value == value)
                    return;
                _Value = value;
                foreach (var item in Items)
                    item.Checked = item == value;
                OnPropertyChanged("Value");
                if (Name != null)
                    OnPropertyChanged(Name);
            }
        }

        /// <summary>
        /// Replaces the entries. The selection stays on the entry with the same ID when there is
        /// one, and is cleared otherwise.
        /// </summary>
        public void SetRange(IEnumerable<ListItem> items)
        {
            string selectedID = Value?.ID;
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            Value = Items.FirstOrDefault(a => selectedID != null && a.ID == selectedID);
        }
    }
}
