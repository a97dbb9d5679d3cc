/*
 * Converts a source collection for binding into an ObservableCollection of selectable wrappers,
 * each holding one source item. The converter subscribes to the source's CollectionChanged, so
 * added items get new wrappers and a reset rebuilds the wrapper list. The returned list therefore
 * follows its source for as long as that subscription lives. Item raises IsSelectedChanged only
 * when its flag actually flips.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Collections;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Draridex.AlsaliaDownloader.Presentation.Converters
{
    public class List2SelectableListConverter : IValueConverter
    {
          /// <summary>
          /// Every wrapper starts unselected, whether it is created at conversion or on a later
          /// change.
          /// </summary>
          private static ISelectable New (object data)
        {
            return new Item { Data = data, IsSelected = false };
        }
        
        public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
        {
            var originalList = value as INotifyCollectionChanged;
            var originalListAsIEnumerable = value as IEnumerable;
            var nestedType = value.GetType().GetGenericArguments().First();
            var data = originalListAsIEnumerable
            .OfType<object>()
            .Select(item => New(item));
            var list = new ObservableCollection<ISelectable>(data);
            // The handler captures the new list, so each Convert call adds another subscription on
            // the source, and the source keeps each returned list alive.
            originalList.CollectionChanged += (s, e) =>
            {
                switch (e.Action)
                {
                    // Added items are appended at the end, whatever index the event reports;
                    // actions other than Add and Reset leave the wrapper list unchanged.
                    case NotifyCollectionChangedAction.Add:
                        e.NewItems.OfType<object>()
                        .ToList()
                        .ForEach(x => list.Add(New(x)));
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        // A reset carries no items, so the wrappers are rebuilt from the source.
                        list.Clear();
                        originalListAsIEnumerable.OfType<object>()
                        .ToList()
                        .ForEach(x => list.Add(New(x)));
                        break;
                }
            };
            return list;
        }
        /// <summary>
        /// Only one-way conversion is supported; converting back throws.
        /// </summary>
        public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException ();
        }
        
        public class Item : Draridex.AlsaliaDownloader.Presentation.Converters.ISelectable
        {
            private bool isSelected = false;
            public object Data { get; set; }
            public bool IsSelected
            {
                get
                {
                    return this.isSelected;
                }
                set
                {
                    // Assigning the current value again raises no event.
                    if (this.isSelected != value)
                    {
                        this.isSelected = value;
                        this.OnIsSelectedChanged();
                    }
                }
            }
            public event EventHandler IsSelectedChanged = null;
            private void OnIsSelectedChanged()
            {
                if (this.IsSelectedChanged != null)
                {
                    this.IsSelectedChanged(
                    this, EventArgs.Empty);
                }
            }
        }
    }
}
