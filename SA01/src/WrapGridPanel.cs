/*
 * Lays out child elements top to bottom in columns that wrap to the right when the panel's height
 * is used up. Because of the ContentProperty attribute, XAML children go into WrapChildren rather
 * than Grid.Children. The panel's only child is a WrapPanel holding one Grid per column, each
 * stretched to the panel's height by binding. Any change to WrapChildren or to ActualHeight calls
 * RecalcMatrix. SetupMatrix regroups the elements into m_elementList, and RecalcMatrix moves
 * elements only when that grouping differs in shape from the column grids already built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SA01
{
    [System.Windows.Markup.ContentProperty("WrapChildren")]
    public class WrapGridPanel : Grid
    {
        /// <summary>
        /// Only the unit type of this value is read: Star measures the element by MinHeight and
        /// gives its row star sizing, while any other unit uses the element's actual height.
        /// </summary>
        public static readonly DependencyProperty WrapHeightProperty = DependencyProperty.RegisterAttached(
          "WrapHeight",
          typeof(GridLength),
          typeof(WrapGridPanel),
          new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Auto))
        );

        /// <summary>
        /// The metadata default is null, and the constructor gives each panel its own collection,
        /// since a collection as the default would be shared by every instance.
        /// </summary>
        public static readonly DependencyProperty WrapChildrenProperty =
            DependencyProperty.Register("WrapChildren",
          typeof(ObservableCollection<FrameworkElement>), typeof(WrapGridPanel),
          new UIPropertyMetadata(null));

        /// <summary>
        /// Entry i lists the elements of column i and matches m_wrapPanel.Children[i].
        /// </summary>
        private List<List<FrameworkElement>> m_elementList;
        private WrapPanel m_wrapPanel = new WrapPanel();

        public WrapGridPanel()
        {
            // One auto-width column and one star row let the WrapPanel fill the panel's height and
            // take the width of its columns.
            ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1, GridUnitType.Auto)
            });
            RowDefinitions.Add(new RowDefinition()
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
            this.Children.Add(m_wrapPanel);

            WrapChildren = new ObservableCollection<FrameworkElement>();
            WrapChildren.CollectionChanged += new NotifyCollectionChangedEventHandler(WrapChildren_CollectionChanged);

            // ActualHeight raises no change event of its own, so the property descriptor's
            // value-changed hook is used to catch resizes.
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(ActualHeightProperty, typeof(WrapGridPanel));
            if (dpd != null)
            {
                dpd.AddValueChanged(this, ActualHeightChanged);
            }
        }

        public static void SetWrapHeight(DependencyObject element, GridLength value)
        {
            element.SetValue(WrapHeightProperty, value);
        }

        public static GridLength GetWrapHeight(DependencyObject element)
        {
            return (GridLength)element.GetValue(WrapHeightProperty);
        }

        public ObservableCollection<FrameworkElement> WrapChildren
        {
            get { return (ObservableCollection<FrameworkElement>)GetValue(WrapChildrenProperty); }
            set { SetValue(WrapChildrenProperty, value); }
        }

        private void ActualHeightChanged(object sender, EventArgs e)
        {
            RecalcMatrix();
        }

        private void WrapChildren_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RecalcMatrix();
        }

        /// <summary>
        /// The grouping is greedy. Heights are summed down the list, and the element that pushes
        /// the total past ActualHeight opens a new column, counting as its first height. With
        /// ActualHeight 100 and heights 40, 40, 40 the totals are 40, 80 and 120, so the columns
        /// hold two elements and one. The method returns true when the column count, or any
        /// column's element count, differs from what m_wrapPanel holds.
        /// </summary>
        private bool SetupMatrix()
        {
            //create the elements matrix
            m_elementList = new List<List<FrameworkElement>>();
            double currentHeight = 0;
            m_elementList.Add(new List<FrameworkElement>());
            int currentList = 0;
            // With no children the list still holds one empty column.
            if (WrapChildren.Count > 0)
            {
                foreach (FrameworkElement element in WrapChildren)
                {
                    double iHeight = 0;
                    // Star elements count only MinHeight plus margins, because their rendered
                    // height follows the row they stretch into.
                    if (GetWrapHeight(element).GridUnitType != GridUnitType.Star)
                    {
                        iHeight = Math.Max(element.ActualHeight,element.MinHeight) + element.Margin.Top + element.Margin.Bottom;
                    }
                    else
                    {
                        iHeight = element.MinHeight + element.Margin.Top + element.Margin.Bottom;
                    }
                    currentHeight += iHeight;
                    //new line
                    if (currentHeight > this.ActualHeight)
                    {
                        currentHeight = iHeight;
                        m_elementList.Add(new List<FrameworkElement>());
                        currentList++;
                    }
                    m_elementList[currentList].Add(element);
                }
            }

            if (m_elementList.Count != m_wrapPanel.Children.Count)
            {
                return true;
            }
            for (int i = 0; i < m_elementList.Count; i++)
            {
                List<FrameworkElement> elementList = m_elementList[i];
                // Every child of m_wrapPanel is a Grid created by RecalcMatrix, so this cast
                // yields a Grid.
                Grid gridList = m_wrapPanel.Children[i] as Grid;
                if (elementList.Count != gridList.Children.Count)
                {
                    return true;
                }
            }

            return false;
        }

        private void RecalcMatrix()
        {
            // Nothing is done before the first layout. At height zero every element with a
            // positive height would overflow into its own column.
            if (ActualHeight == 0 || !SetupMatrix())
            {
                return;
            }
            //init grids
            Binding heightBinding = new Binding("ActualHeight");
            heightBinding.Source = this;

            //make sure the container lists are equal
            while (m_elementList.Count > m_wrapPanel.Children.Count)
            {
                Grid gridList = new Grid();
                gridList.SetBinding(Grid.HeightProperty, heightBinding);
                m_wrapPanel.Children.Add(gridList);
            }
            while (m_elementList.Count < m_wrapPanel.Children.Count)
            {
                // Surplus columns are removed from the end, and their children are cleared first
                // so those elements lose their parent and can be added to another column.
                Grid grid = m_wrapPanel.Children[m_wrapPanel.Children.Count - 1] as Grid;
                grid.Children.Clear();
                m_wrapPanel.Children.Remove(grid);
            }

            //run the lists
            for (int i = 0; i < m_elementList.Count; i++)
            {
                List<FrameworkElement> elementList = m_elementList[i];
                Grid gridList = m_wrapPanel.Children[i] as Grid;
                // Elements no longer listed for this column, removed ones included, leave it.
                foreach (var stale in gridList.Children.OfType<FrameworkElement>().Except(elementList).ToList())
                    gridList.Children.Remove(stale);
                // Rows are rebuilt from scratch, one per element, on every pass.
                gridList.RowDefinitions.Clear();
                //run the elements
                for (int j = 0; j < elementList.Count; j++)
                {
                    FrameworkElement element = elementList[j];
                    GridLength wrapHeight = GetWrapHeight(element as DependencyObject);
                    // The element's index in its column gives its row.
                    Grid.SetRow(element, j);

                    Grid oldParent = (element.Parent as Grid);
                    // A WPF element can have only one parent, so it is taken out of its previous
                    // column before being added here; elements already in this column stay put.
                    if (oldParent != gridList)
                    {
                        if (oldParent != null)
                        {
                            oldParent.Children.Remove(element);
                        }
                        gridList.Children.Add(element);
                    }
                    //add a row matching the size of the element
                    RowDefinition newRow = new RowDefinition();
                    // Auto rows ignore the number. A Star row uses max(1, MinHeight) as its
                    // weight, so star elements with MinHeight 20 and 40 share the spare height
                    // 1:2.
                    newRow.Height = new GridLength(Math.Max(1,element.MinHeight), wrapHeight.GridUnitType);
                    gridList.RowDefinitions.Add(newRow);
                }
            }
        }

    }
}
