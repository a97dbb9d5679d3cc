/*
 * A user control that reorders and removes the items of a bound list in place. ItemsSource is
 * typed as IEnumerable, but each handler closes ObservableCollection<> over the source's first
 * generic argument and calls IndexOf, Move, Remove and Count on the bound instance by reflection,
 * so the source must be an ObservableCollection<T>. Every handler acts on the item passed as the
 * command parameter, and IsAnySelected enables the commands only when such an item is given.
 */
#region Using Directives

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;

#endregion

namespace Draridex.AlsaliaDownloader.Presentation.Views.Controls {
    public partial class ListOrganizer : UserControl {

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
            typeof(IEnumerable), typeof(ListOrganizer), new PropertyMetadata(null,
            new PropertyChangedCallback(OnItemsSourceChanged)));

        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate",
            typeof(DataTemplate), typeof(ListOrganizer));

        public ListOrganizer() {
            InitializeComponent();
            // Any binding inside lbMain that names no source then resolves against this control's
            // properties, not an inherited DataContext.
            lbMain.DataContext = this;
        }

        public IEnumerable ItemsSource {
            get {
                return (IEnumerable)GetValue(ItemsSourceProperty);
            }
            set {
                SetValue(ItemsSourceProperty, value);
            }
        }

        public DataTemplate ItemTemplate {
            get {
                return (DataTemplate)GetValue(ItemTemplateProperty);
            }
            set {
                SetValue(ItemTemplateProperty, value);
            }
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }

        /// <summary>
        /// A null parameter means no item to act on, so the commands are disabled.
        /// </summary>
        private void IsAnySelected(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = e.Parameter != null;
        }

        private void OnTop(object sender, ExecutedRoutedEventArgs e) {
            // The reflected methods come from the closed collection type, so invoking them on
            // ItemsSource only works when the source is that exact type.
            var itemType = ItemsSource.GetType().GetGenericArguments().First();
            var oc = typeof(ObservableCollection<>).MakeGenericType(itemType);
            var GetIndex = oc.GetMethod("IndexOf");
            var Move = oc.GetMethod("Move");

            var oldIndex = (int)GetIndex.Invoke(ItemsSource, new[] { e.Parameter });
            // This skips an item already at index 0, and also one that IndexOf does not find (-1).
            if (oldIndex > 0) {
                Move.Invoke(ItemsSource, new object[] { oldIndex, 0 });
            }
        }

        private void OnUp(object sender, ExecutedRoutedEventArgs e) {
            var itemType = ItemsSource.GetType().GetGenericArguments().First();
            var oc = typeof(ObservableCollection<>).MakeGenericType(itemType);
            var GetIndex = oc.GetMethod("IndexOf");
            var Move = oc.GetMethod("Move");

            var oldIndex = (int)GetIndex.Invoke(ItemsSource, new[] { e.Parameter });
            // With the same bound as OnTop, an item at index 3 moves to 2, while one at 0 stays.
            if (oldIndex > 0) {
                Move.Invoke(ItemsSource, new object[] { oldIndex, oldIndex - 1 });
            }
        }

        private void OnDown(object sender, ExecutedRoutedEventArgs e) {
            var itemType = ItemsSource.GetType().GetGenericArguments().First();
            var oc = typeof(ObservableCollection<>).MakeGenericType(itemType);
            var GetIndex = oc.GetMethod("IndexOf");
            var Move = oc.GetMethod("Move");
            var CountProperty = oc.GetProperty("Count");

            var oldIndex = (int)GetIndex.Invoke(ItemsSource, new[] { e.Parameter });
            var Count = (int)CountProperty.GetValue(ItemsSource, null);
            // This skips the last item: with Count 5, index 3 moves to 4 and index 4 stays.
            if (oldIndex < Count - 1) {
                Move.Invoke(ItemsSource, new object[] { oldIndex, oldIndex + 1 });
            }
        }

        private void OnBottom(object sender, ExecutedRoutedEventArgs e) {
            var itemType = ItemsSource.GetType().GetGenericArguments().First();
            var oc = typeof(ObservableCollection<>).MakeGenericType(itemType);
            var GetIndex = oc.GetMethod("IndexOf");
            var Move = oc.GetMethod("Move");
            var CountProperty = oc.GetProperty("Count");

            var oldIndex = (int)GetIndex.Invoke(ItemsSource, new[] { e.Parameter });
            var Count = (int)CountProperty.GetValue(ItemsSource, null);
            // The item jumps straight to the end: with Count 5, index 1 moves to 4 and the items
            // after it shift up one place.
            if (oldIndex < Count - 1) {
                Move.Invoke(ItemsSource, new object[] { oldIndex, Count - 1 });
            }
        }

        private void OnRemove(object sender, ExecutedRoutedEventArgs e) {
            var itemType = ItemsSource.GetType().GetGenericArguments().First();
            var oc = typeof(ObservableCollection<>).MakeGenericType(itemType);
            var GetIndex = oc.GetMethod("IndexOf");
            var Remove = oc.GetMethod("Remove");
            var CountProperty = oc.GetProperty("Count");

            // The index is read before removal so the selection can land near the same place
            // afterwards.
            var oldIndex = (int)GetIndex.Invoke(ItemsSource, new[] { e.Parameter });
            var Count = (int)CountProperty.GetValue(ItemsSource, null);

            // Removing the last item would leave its index past the end, so it steps back one.
            // With Count 3, removing index 2 selects 1, and removing index 0 selects the item that
            // slides into slot 0.
            if (oldIndex >= Count - 1) {
                oldIndex--;
            }
            Remove.Invoke(ItemsSource, new[] { e.Parameter });

            // If the only item is removed, the index becomes -1, which clears the selection.
            lbMain.SelectedIndex = oldIndex;
        }
    }
}
