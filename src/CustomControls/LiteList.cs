/*
 * Shows a list as a StackLayout of rows inside a ScrollView inside a RefreshView. The rows are
 * rebuilt in full from ItemsSource and ItemTemplate whenever either property changes or a bound
 * INotifyCollectionChanged source raises CollectionChanged. Each row wraps the template's view in
 * a ContentView that carries tap, drag and drop recognizers. _rowViews pairs each item with its
 * row in row order, so taps, drops and highlighting find rows by item. A drop only asks the source
 * collection to move an item; the rows change once that collection notifies or is reassigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Input;
using DalvaNex.Client.Interfaces;
using Xamarin.Forms;

namespace DalvaNex.Client.CustomControls
{
    /// <summary>
    /// Args of LiteList.ItemClicked: the item of the row tapped.
    /// </summary>
    public class ItemClickedEventArgs : EventArgs
    {
        /// <summary>
        /// The ItemsSource element behind the row, not the row view.
        /// </summary>
        public object Item { get; set; }
    }

    /// <summary>
    /// A row view built by a LiteList; OnBuildContent runs once its item is set as BindingContext.
    /// </summary>
    public class LiteListItem : ContentView
    {
        /// <summary>
        /// Builds the row's content; sender is the LiteList.
        /// </summary>
        public virtual void OnBuildContent(object sender)
        {
        }
    }

    /// <summary>
    /// A plain scrolling list: one row per item of ItemsSource, made from ItemTemplate. When
    /// IsClickable, tapping a row selects its item (highlighted) and raises ItemClicked. When
    /// IsPullToRefreshEnabled, pulling the rows down runs RefreshCommand; when IsReorderable, a row
    /// dragged onto another takes its place in the bound IOrderableCollection.
    /// </summary>
    public class LiteList : ContentView
    {
        /// <summary>
        /// Changing ItemsSource moves the CollectionChanged subscription from the old collection to
        /// the new one and rebuilds the rows.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(LiteList), null, propertyChanged: SwapItemsSource);
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(LiteList), null, propertyChanged: (b, o, n) => ((LiteList)b).Rebuild());
        /// <summary>
        /// Two-way, so a selection made by a tap flows back to a bound model; any change repaints
        /// the row backgrounds.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(LiteList), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((LiteList)b).Highlight());
        public static readonly BindableProperty IsClickableProperty = BindableProperty.Create(nameof(IsClickable), typeof(bool), typeof(LiteList), false);
        public static readonly BindableProperty ItemHighlightColorProperty = BindableProperty.Create(nameof(ItemHighlightColor), typeof(Color), typeof(LiteList), Color.Default, propertyChanged: (b, o, n) => ((LiteList)b).Highlight());
        /// <summary>
        /// Two-way, so a value set by the RefreshView after a pull reaches the bound model.
        /// </summary>
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(LiteList), false, BindingMode.TwoWay);
        public static readonly BindableProperty RefreshAllowedProperty = BindableProperty.Create(nameof(RefreshAllowed), typeof(bool), typeof(LiteList), false);
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(LiteList), false);
        public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(LiteList));
        public static readonly BindableProperty IsReorderableProperty = BindableProperty.Create(nameof(IsReorderable), typeof(bool), typeof(LiteList), false);

        /// <summary>
        /// Zero spacing keeps the rows flush, so the highlighted background covers the whole row.
        /// </summary>
        private readonly StackLayout _rows = new StackLayout { Spacing = 0 };
        /// <summary>
        /// A list of pairs rather than a dictionary, so null or repeated items are allowed;
        /// FindIndex and highlighting then act on the first or on every equal entry.
        /// </summary>
        private readonly List<KeyValuePair<object, ContentView>> _rowViews = new List<KeyValuePair<object, ContentView>>();
        /// <summary>
        /// Set when a drag starts and cleared on the next drop.
        /// </summary>
        private object _dragged;

        public LiteList()
        {
            // Placed in the same grid cell as the list and added after it, so the indicator is
            // drawn over the rows while IsRefreshing is true.
            var busy = new ActivityIndicator { VerticalOptions = LayoutOptions.Start };
            busy.SetBinding(ActivityIndicator.IsRunningProperty, new Binding(nameof(IsRefreshing), source: this));
            busy.SetBinding(IsVisibleProperty, new Binding(nameof(IsRefreshing), source: this));
            // The pull: the RefreshView's renderer sets IsRefreshing when the rows are pulled down, which runs the command.
            var pull = new RefreshView { Content = new ScrollView { Content = _rows } };
            pull.SetBinding(IsEnabledProperty, new Binding(nameof(IsPullToRefreshEnabled), source: this));
            pull.SetBinding(RefreshView.CommandProperty, new Binding(nameof(RefreshCommand), source: this));
            pull.SetBinding(RefreshView.IsRefreshingProperty, new Binding(nameof(IsRefreshing), BindingMode.TwoWay, source: this));
            // The Grid has a single cell, so both children fill the same area.
            Content = new Grid { Children = { pull, busy } };
        }

        /// <summary>
        /// Raised when a row is tapped while IsClickable.
        /// </summary>
        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public bool IsClickable
        {
            get => (bool)GetValue(IsClickableProperty);
            set => SetValue(IsClickableProperty, value);
        }

        /// <summary>
        /// Background of the selected row.
        /// </summary>
        public Color ItemHighlightColor
        {
            get => (Color)GetValue(ItemHighlightColorProperty);
            set => SetValue(ItemHighlightColorProperty, value);
        }

        /// <summary>
        /// Shows a busy indicator over the list; set by a pull.
        /// </summary>
        public bool IsRefreshing
        {
            get => (bool)GetValue(IsRefreshingProperty);
            set => SetValue(IsRefreshingProperty, value);
        }

        /// <summary>
        /// Kept for the pages; IsPullToRefreshEnabled lets the rows be pulled.
        /// </summary>
        public bool RefreshAllowed
        {
            get => (bool)GetValue(RefreshAllowedProperty);
            set => SetValue(RefreshAllowedProperty, value);
        }

        public bool IsPullToRefreshEnabled
        {
            get => (bool)GetValue(IsPullToRefreshEnabledProperty);
            set => SetValue(IsPullToRefreshEnabledProperty, value);
        }

        public ICommand RefreshCommand
        {
            get => (ICommand)GetValue(RefreshCommandProperty);
            set => SetValue(RefreshCommandProperty, value);
        }

        /// <summary>
        /// Rows can be dragged onto another's place (the ItemsSource must be an IOrderableCollection).
        /// </summary>
        public bool IsReorderable
        {
            get => (bool)GetValue(IsReorderableProperty);
            set => SetValue(IsReorderableProperty, value);
        }

        private static void SwapItemsSource(BindableObject bindable, object oldValue, object newValue)
        {
            var list = (LiteList)bindable;
            if (oldValue is INotifyCollectionChanged oldCollection)
            {
                // Unsubscribing stops an old collection from rebuilding this list after it has
                // been replaced.
                oldCollection.CollectionChanged -= list.ItemsCollectionChanged;
            }

            if (newValue is INotifyCollectionChanged newCollection)
            {
                newCollection.CollectionChanged += list.ItemsCollectionChanged;
            }

            list.Rebuild();
        }

        /// <summary>
        /// Every kind of change causes a full rebuild, posted to the main thread because it
        /// replaces child views.
        /// </summary>
        private void ItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Device.BeginInvokeOnMainThread(Rebuild);

        private void Rebuild()
        {
            // Both are cleared before the null check, so a null source or template leaves an empty
            // list rather than stale rows.
            _rows.Children.Clear();
            _rowViews.Clear();
            if (ItemsSource == null || ItemTemplate == null)
            {
                return;
            }

            foreach (var item in ItemsSource)
            {
                // A DataTemplateSelector picks a template per item; a plain template is used for
                // every item.
                var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : ItemTemplate;
                var content = template.CreateContent();
                // Both View and ViewCell templates are accepted. Any other content is skipped and
                // gets no row and no _rowViews entry.
                var view = content as View ?? (content as ViewCell)?.View;
                if (view == null)
                {
                    continue;
                }

                // The item is bound before OnBuildContent so the row can build from its data.
                view.BindingContext = item;
                (view as LiteListItem)?.OnBuildContent(this);
                var row = new ContentView { Content = view };
                // Each command captures its own item, so a tap reports the item of that row.
                row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => OnRowTapped(item)) });
                var drag = new DragGestureRecognizer();
                // Drag and drop are bound to IsReorderable, so toggling it also applies to rows
                // already built.
                drag.SetBinding(DragGestureRecognizer.CanDragProperty, new Binding(nameof(IsReorderable), source: this));
                drag.DragStarting += (sender, e) => _dragged = item;
                row.GestureRecognizers.Add(drag);
                var drop = new DropGestureRecognizer();
                drop.SetBinding(DropGestureRecognizer.AllowDropProperty, new Binding(nameof(IsReorderable), source: this));
                drop.Drop += (sender, e) => OnRowDropped(item, e);
                row.GestureRecognizers.Add(drop);
                // Pairs are added in the same order as the rows, so indexes in _rowViews match the
                // visible row positions.
                _rowViews.Add(new KeyValuePair<object, ContentView>(item, row));
                _rows.Children.Add(row);
            }

            // New rows start with the default background, so the current selection is painted
            // again.
            Highlight();
        }

        private void OnRowTapped(object item)
        {
            if (!IsClickable)
            {
                return;
            }

            // SelectedItem is set before the event is raised, so handlers already see the new
            // selection and highlight.
            SelectedItem = item;
            ItemClicked?.Invoke(this, new ItemClickedEventArgs { Item = item });
        }

        /// <summary>
        /// The dragged row's item takes the place of the item it was dropped on.
        /// </summary>
        private void OnRowDropped(object target, DropEventArgs e)
        {
            e.Handled = true;
            // Indexes are row positions. For example, with rows A, B, C, dropping C onto A calls
            // ChangeOrdinal(2, 0). They equal ItemsSource positions only while every item produced
            // a row.
            int from = _rowViews.FindIndex(r => Equals(r.Key, _dragged));
            int to = _rowViews.FindIndex(r => Equals(r.Key, target));
            // Cleared whether or not a move happens, so a later drop cannot reuse an old drag.
            _dragged = null;
            // Nothing moves when the source cannot be reordered or either item is not in the rows,
            // for example a drag that started outside this list.
            if (ItemsSource is IOrderableCollection orderable && from >= 0 && to >= 0)
            {
                orderable.ChangeOrdinal(from, to);
            }
        }

        private void Highlight()
        {
            foreach (var row in _rowViews)
            {
                // A null item is never highlighted, so a null SelectedItem clears every row.
                // Equals allows value-equal items to match.
                row.Value.BackgroundColor = row.Key != null && Equals(row.Key, SelectedItem) ? ItemHighlightColor : Color.Default;
            }
        }
    }
}
