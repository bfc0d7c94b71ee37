/*
 * Builds a header button that opens and closes a popup holding the widget's content, plus an
 * attached property that turns a setting object into a grid of its selectable entries. IsPopupOpen
 * is bound two-way to the popup, so the button click and the popup share one state. Setting Pick
 * on a ContentControl builds a ListBox through Picker. That list then tracks the setting's Value
 * and, for a ListItemList, rebuilds itself when the item collection changes, until the host's Pick
 * points to another object.
 */
using milaNo.UI.Tools;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using FlowDirection = milaNo.UI.Tools.FlowDirection;

namespace SA01
{
    /// <summary>
    /// A compact widget: a face showing Header; clicking it opens a popup that holds the widget's
    /// settings (its content). Inside, a ContentControl with MicroWidget.Pick bound to an EnumList
    /// or ListItemList shows that setting's entries; picking one sets its Value.
    /// </summary>
    [ContentProperty("Settings")]
    public class MicroWidget : UserControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(MicroWidget));

        /// <summary>
        /// Two-way by default, so an outside binding on IsPopupOpen follows the button's toggles
        /// without setting a Mode.
        /// </summary>
        public static readonly DependencyProperty IsPopupOpenProperty =
            DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(MicroWidget),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof(UIElement), typeof(MicroWidget),
                new PropertyMetadata(null, (d, e) => ((MicroWidget)d).popup.Child = (UIElement)e.NewValue));

        public static readonly DependencyProperty PickProperty =
            DependencyProperty.RegisterAttached("Pick", typeof(object), typeof(MicroWidget),
                new PropertyMetadata(null, Pick_Changed));

        private readonly Popup popup;

        public MicroWidget()
        {
            var face = new Button { HorizontalContentAlignment = HorizontalAlignment.Left };
            face.SetBinding(ContentProperty, new Binding("Header") { Source = this });
            // With StaysOpen set, a click elsewhere does not close the popup, so it stays open
            // until IsPopupOpen is toggled again.
            face.Click += (s, e) => IsPopupOpen = !IsPopupOpen;
            popup = new Popup { PlacementTarget = face, Placement = PlacementMode.Left, StaysOpen = true };
            popup.SetBinding(Popup.IsOpenProperty, new Binding("IsPopupOpen") { Source = this, Mode = BindingMode.TwoWay });
            var root = new StackPanel();
            root.Children.Add(face);
            root.Children.Add(popup);
            Content = root;
        }

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }

        public UIElement Settings
        {
            get { return (UIElement)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }

        public static object GetPick(DependencyObject element)
        {
            return element.GetValue(PickProperty);
        }

        public static void SetPick(DependencyObject element, object value)
        {
            element.SetValue(PickProperty, value);
        }

        private static void Pick_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast means Pick may only be set on a ContentControl; null clears the host's
            // content instead of building a list.
            var host = (ContentControl)d;
            host.Content = e.NewValue == null ? null : Picker(host, e.NewValue);
        }

        /// <summary>
        /// The entries of an EnumList (its values, laid out in columns of its Count, flowing in its
        /// Direction) or of a ListItemList (one column), with the current Value selected.
        /// </summary>
        private static FrameworkElement Picker(ContentControl host, object setting)
        {
            // A ListItemList is read through its own members; any other setting is handled as an
            // enum list through dynamic calls to Count, Direction and Value, resolved at run time.
            var items = setting as ListItemList;
            dynamic enumList = items == null ? setting : null;
            List<object> values;
            Func<object, string> text;
            int count;
            FlowDirection direction;
            Func<object> current;
            Action<object> pick;
            if (items != null)
            {
                values = items.Items.Cast<object>().ToList();
                text = a => ((ListItem)a).Name;
                count = values.Count;
                direction = milaNo.UI.Tools.FlowDirection.TopToBottom;
                current = () => items.Value;
                pick = a => items.Value = (ListItem)a;
            }
            else
            {
                // The values come from the setting type's first generic argument, so that type
                // must be generic with an enum as its first argument.
                values = Enum.GetValues(setting.GetType().GetGenericArguments()[0]).Cast<object>().ToList();
                text = a => ((Enum)a).GetDescription();
                count = enumList.Count;
                direction = enumList.Direction;
                current = () => (object)enumList.Value;
                pick = a => enumList.Value = (dynamic)a;
            }

            // Count caps the rows, clamped between 1 and the number of values; columns are values
            // divided by rows, rounded up. With 7 values and Count 3 this gives 3 rows and 3
            // columns, so 9 cells with 2 left empty; no values give a single 1 × 1 cell.
            int rows = Math.Max(1, Math.Min(count, values.Count));
            int columns = Math.Max(1, (values.Count + rows - 1) / rows);
            var cells = new ListBoxItem[rows * columns];
            for (int i = 0; i < values.Count; i++)
            {
                // Values fill the grid column by column: value i goes to row i % rows of column i
                // / rows, and BottomToTop mirrors the row, so value 0 lands at the bottom. The
                // cell index is row-major because UniformGrid places children row by row.
                int row = i % rows;
                if (direction == milaNo.UI.Tools.FlowDirection.BottomToTop)
                    row = rows - 1 - row;
                cells[row * columns + i / rows] = new ListBoxItem { Content = text(values[i]), Tag = values[i] };
            }
            var panel = new FrameworkElementFactory(typeof(UniformGrid));
            panel.SetValue(UniformGrid.RowsProperty, rows);
            panel.SetValue(UniformGrid.ColumnsProperty, columns);
            var box = new ListBox { ItemsPanel = new ItemsPanelTemplate(panel) };
            // Empty cells get a hidden, disabled placeholder so the later values keep their grid
            // positions.
            foreach (var cell in cells)
                box.Items.Add(cell ?? new ListBoxItem { IsEnabled = false, Visibility = Visibility.Hidden });

            // Set while select changes the selection in code, so the SelectionChanged handler does
            // not write the same value back into the setting.
            bool selecting = false;
            Action select = () =>
            {
                selecting = true;
                // When no entry's Tag equals the current Value, this clears the selection.
                box.SelectedItem = cells.FirstOrDefault(a => a != null && Equals(a.Tag, current()));
                selecting = false;
            };
            select();
            box.SelectionChanged += (s, e) =>
            {
                // A cleared selection adds no item, so it never sets the setting to nothing.
                if (!selecting && e.AddedItems.Count == 1)
                    pick(((ListBoxItem)e.AddedItems[0]).Tag);
            };

            // Follows the setting while this host still shows it.
            var notifier = (INotifyPropertyChanged)setting;
            // Declared before assignment so the lambda can unsubscribe itself; the setting must
            // implement INotifyPropertyChanged or the cast above throws.
            PropertyChangedEventHandler changed = null;
            changed = (s, e) =>
            {
                // The handler drops itself on the setting's next change once the host's Pick
                // refers to another object, compared by reference.
                if (GetPick(host) != setting)
                    notifier.PropertyChanged -= changed;
                else if (e.PropertyName == "Value")
                    select();
            };
            notifier.PropertyChanged += changed;
            if (items != null)
            {
                NotifyCollectionChangedEventHandler relisted = null;
                // Any change to the list's items unhooks both handlers and, if the host still
                // shows this setting, builds a fresh picker that subscribes anew.
                relisted = (s, e) =>
                {
                    items.Items.CollectionChanged -= relisted;
                    notifier.PropertyChanged -= changed;
                    if (GetPick(host) == setting)
                        host.Content = Picker(host, setting);
                };
                items.Items.CollectionChanged += relisted;
            }
            return box;
        }
    }
}
