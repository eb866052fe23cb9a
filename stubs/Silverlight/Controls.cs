// Stand-in for Silverlight's core controls (System.Windows.Controls in System.Windows.dll), the
// Toolkit's ContextMenu and MenuItem, and the shapes. They hold content and raise their events;
// nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows
{
    public class PresentationFrameworkCollection<T> : IList<T>, IList
    {
        private readonly List<T> _items = new List<T>();
        internal Action<T> Added;
        internal Action<T> Removed;

        public int Count { get { return _items.Count; } }
        public bool IsReadOnly { get { return false; } }
        public T this[int index]
        {
            get { return _items[index]; }
            set { RemoveAt(index); Insert(index, value); }
        }
        public void Add(T value) { Insert(_items.Count, value); }
        public void Insert(int index, T value)
        {
            _items.Insert(index, value);
            Added?.Invoke(value);
        }
        public bool Remove(T value)
        {
            if (!_items.Remove(value))
                return false;
            Removed?.Invoke(value);
            return true;
        }
        public void RemoveAt(int index) { Remove(_items[index]); }
        public void Clear()
        {
            foreach (var item in _items.ToArray())
                Remove(item);
        }
        public bool Contains(T value) { return _items.Contains(value); }
        public int IndexOf(T value) { return _items.IndexOf(value); }
        public void CopyTo(T[] array, int arrayIndex) { _items.CopyTo(array, arrayIndex); }
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
        int IList.Add(object value) { Add((T)value); return Count - 1; }
        bool IList.Contains(object value) { return value is T t && Contains(t); }
        int IList.IndexOf(object value) { return value is T t ? IndexOf(t) : -1; }
        void IList.Insert(int index, object value) { Insert(index, (T)value); }
        void IList.Remove(object value) { if (value is T t) Remove(t); }
        object IList.this[int index] { get { return this[index]; } set { this[index] = (T)value; } }
        bool IList.IsFixedSize { get { return false; } }
        bool ICollection.IsSynchronized { get { return false; } }
        object ICollection.SyncRoot { get { return this; } }
        void ICollection.CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }
    public enum SelectionMode { Single, Multiple, Extended }
    public enum ClickMode { Release, Press, Hover }

    public sealed class UIElementCollection : PresentationFrameworkCollection<UIElement>
    {
    }

    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), new PropertyMetadata(null, UIElement.Reparent));

        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public DataTemplate ContentTemplate { get; set; }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return Content is UIElement e ? new[] { e } : Enumerable.Empty<UIElement>(); }
        }
    }

    public class UserControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(UIElement), typeof(UserControl), new PropertyMetadata(null, UIElement.Reparent));

        public UIElement Content { get { return (UIElement)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return Content != null ? new[] { Content } : Enumerable.Empty<UIElement>(); }
        }
    }

    public abstract class Panel : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(Panel), new PropertyMetadata(null));

        private readonly UIElementCollection _children = new UIElementCollection();

        protected Panel()
        {
            _children.Added = Adopt;
            _children.Removed = child =>
            {
                Disown(child);
                FrameworkElement.RaiseUnloadedTree(child);
            };
        }

        public UIElementCollection Children { get { return _children; } }
        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }

        internal override IEnumerable<UIElement> VisualChildren { get { return _children; } }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), new PropertyMetadata(0.0));
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), new PropertyMetadata(0.0));
        public static readonly DependencyProperty ZIndexProperty = DependencyProperty.RegisterAttached("ZIndex", typeof(int), typeof(Canvas), new PropertyMetadata(0));

        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }
        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }
        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }
        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }
        public static int GetZIndex(UIElement element) { return (int)element.GetValue(ZIndexProperty); }
        public static void SetZIndex(UIElement element, int value) { element.SetValue(ZIndexProperty, value); }
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MinWidth { get; set; }
        /// <summary>
        /// Gives the width only for a pixel Width, else 0, since no layout pass runs here. In
        /// Silverlight, ActualWidth is the width found by layout, so star and auto columns have
        /// real sizes.
        /// </summary>
        public double ActualWidth { get { return Width.GridUnitType == GridUnitType.Pixel ? Width.Value : 0; } }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public double MinHeight { get; set; }
        /// <summary>
        /// As with columns, this gives the height only for a pixel Height, else 0, where
        /// Silverlight gives the height found by layout.
        /// </summary>
        public double ActualHeight { get { return Height.GridUnitType == GridUnitType.Pixel ? Height.Value : 0; } }
    }

    public sealed class ColumnDefinitionCollection : PresentationFrameworkCollection<ColumnDefinition> { }
    public sealed class RowDefinitionCollection : PresentationFrameworkCollection<RowDefinition> { }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();
        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public bool ShowGridLines { get; set; }

        public static int GetRow(FrameworkElement element) { return (int)element.GetValue(RowProperty); }
        public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
        public static int GetColumn(FrameworkElement element) { return (int)element.GetValue(ColumnProperty); }
        public static void SetColumn(FrameworkElement element, int value) { element.SetValue(ColumnProperty, value); }
        public static int GetRowSpan(FrameworkElement element) { return (int)element.GetValue(RowSpanProperty); }
        public static void SetRowSpan(FrameworkElement element, int value) { element.SetValue(RowSpanProperty, value); }
        public static int GetColumnSpan(FrameworkElement element) { return (int)element.GetValue(ColumnSpanProperty); }
        public static void SetColumnSpan(FrameworkElement element, int value) { element.SetValue(ColumnSpanProperty, value); }
    }

    public class Border : FrameworkElement
    {
        public static readonly DependencyProperty ChildProperty = DependencyProperty.Register("Child", typeof(UIElement), typeof(Border), new PropertyMetadata(null, UIElement.Reparent));

        public UIElement Child { get { return (UIElement)GetValue(ChildProperty); } set { SetValue(ChildProperty, value); } }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public CornerRadius CornerRadius { get; set; }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return Child != null ? new[] { Child } : Enumerable.Empty<UIElement>(); }
        }
    }

    public sealed class Viewbox : FrameworkElement
    {
        private UIElement _child;
        public UIElement Child
        {
            get { return _child; }
            set { Disown(_child); _child = value; Adopt(value); }
        }
        public Stretch Stretch { get; set; }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return _child != null ? new[] { _child } : Enumerable.Empty<UIElement>(); }
        }
    }

    public class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(TextBlock), new PropertyMetadata(null));

        private readonly Documents.InlineCollection _inlines = new Documents.InlineCollection();

        public string Text
        {
            get
            {
                var text = (string)GetValue(TextProperty);
                return _inlines.Count > 0 && string.IsNullOrEmpty(text) ? string.Concat(_inlines.OfType<Documents.Run>().Select(r => r.Text)) : text;
            }
            set { SetValue(TextProperty, value); }
        }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public Documents.InlineCollection Inlines { get { return _inlines; } }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; } = 11;
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public Thickness Padding { get; set; }
        public TextTrimming TextTrimming { get; set; }
    }

    public enum TextTrimming { None, WordEllipsis }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty, (d, e) =>
        {
            var box = (TextBox)d;
            box.TextChanged?.Invoke(box, new TextChangedEventArgs { OriginalSource = box });
        }));

        public string Text { get { return (string)GetValue(TextProperty) ?? string.Empty; } set { SetValue(TextProperty, value); } }
        public bool IsReadOnly { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }

        public event TextChangedEventHandler TextChanged;

        public void SelectAll()
        {
            SelectionStart = 0;
            SelectionLength = Text.Length;
        }

        public void Select(int start, int length)
        {
            SelectionStart = start;
            SelectionLength = length;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        /// <summary>
        /// Stored only: Click comes from PerformClick whatever the mode, and IsPressed stays false.
        /// In Silverlight, ClickMode decides whether a press, a release or a hover raises Click.
        /// </summary>
        public ClickMode ClickMode { get; set; }
        public bool IsPressed { get; protected set; }

        public event RoutedEventHandler Click;

        /// <summary>Raises Click, as a press and release of the left button does.</summary>
        protected virtual void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void PerformClick()
        {
            if (IsEnabled)
                OnClick();
        }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false, (d, e) =>
        {
            var button = (ToggleButton)d;
            var args = new RoutedEventArgs { OriginalSource = button };
            if ((bool?)e.NewValue == true)
                button.OnChecked(args);
            else if ((bool?)e.NewValue == false)
                button.Unchecked?.Invoke(button, args);
            else
                button.Indeterminate?.Invoke(button, args);
        }));

        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }
        public bool IsThreeState { get; set; }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;
        public event RoutedEventHandler Indeterminate;

        protected virtual void OnChecked(RoutedEventArgs e)
        {
            Checked?.Invoke(this, e);
        }

        protected override void OnClick()
        {
            // Switches between checked and unchecked even when IsThreeState is set, and a null
            // state becomes true. Silverlight's three-state ToggleButton goes from checked to
            // indeterminate on a click.
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public abstract class RangeBase : Control
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;
        /// <summary>
        /// Value is not kept between Minimum and Maximum here, and no ValueChanged event is raised.
        /// Silverlight's RangeBase coerces Value into the range and raises ValueChanged.
        /// </summary>
        public double Value { get; set; }
        public double SmallChange { get; set; }
        public double LargeChange { get; set; }
    }

    public class Popup : FrameworkElement
    {
        private UIElement _child;
        private bool _isOpen;

        public UIElement Child
        {
            get { return _child; }
            set { Disown(_child); _child = value; Adopt(value); }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value)
                    return;
                _isOpen = value;
                if (value)
                {
                    OpenPopups.Add(this);
                    if (_child != null)
                        FrameworkElement.RaiseLoadedTree(_child);
                    Opened?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    OpenPopups.Remove(this);
                    Closed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        public event EventHandler Opened;
        public event EventHandler Closed;

        /// <summary>Popups shown above the root visual.</summary>
        internal static readonly List<Popup> OpenPopups = new List<Popup>();

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return _child != null ? new[] { _child } : Enumerable.Empty<UIElement>(); }
        }
    }

    public class ScrollBar : RangeBase
    {
        public Orientation Orientation { get; set; }
    }

    /// <summary>
    /// Raises no drag events in this stub, unlike Silverlight's Thumb, whose DragStarted, DragDelta
    /// and DragCompleted events follow the mouse.
    /// </summary>
    public class Thumb : Control
    {
    }

    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), new PropertyMetadata(null, (d, e) =>
        {
            var selector = (Selector)d;
            var removed = e.OldValue == null ? new List<object>() : new List<object> { e.OldValue };
            var added = e.NewValue == null ? new List<object>() : new List<object> { e.NewValue };
            selector.SelectionChanged?.Invoke(selector, new SelectionChangedEventArgs(removed, added) { OriginalSource = selector });
        }));

        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }

        public int SelectedIndex
        {
            get { return SelectedItem == null ? -1 : ItemsView.Cast<object>().ToList().IndexOf(SelectedItem); }
            set { SelectedItem = value < 0 ? null : ItemsView.Cast<object>().ElementAtOrDefault(value); }
        }

        /// <summary>
        /// Always the selected item itself, because there is no SelectedValuePath here.
        /// Silverlight's Selector reads the value at that path from the item.
        /// </summary>
        public object SelectedValue { get { return SelectedItem; } }

        public event SelectionChangedEventHandler SelectionChanged;
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Controls.Primitives;

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
        public string TargetName { get; set; }
    }

    public class RepeatButton : ButtonBase
    {
    }

    public class CheckBox : ToggleButton
    {
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        protected override void OnChecked(RoutedEventArgs e)
        {
            // Checking one button of a group unchecks the others beside it.
            var parent = VisualParent as Panel;
            // Only sibling radio buttons in the same Panel are reached, even for a named group. In
            // Silverlight, a named group spans every radio button under the same visual root.
            if (parent != null)
                foreach (var other in parent.Children.OfType<RadioButton>())
                    if (other != this && other.GroupName == GroupName)
                        other.IsChecked = false;
            base.OnChecked(e);
        }

        protected override void OnClick()
        {
            // A click on a checked button falls through to ToggleButton's toggle and unchecks it.
            // In Silverlight, a click leaves a checked RadioButton checked.
            if (IsChecked != true)
                IsChecked = true;
            else
                base.OnClick();
        }
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public class Slider : RangeBase
    {
        public Orientation Orientation { get; set; }
    }

    public sealed class ItemCollection : PresentationFrameworkCollection<object>
    {
    }

    /// <summary>
    /// Items are shown through generated containers: an item that is itself an element is its own
    /// container; other items get the control's container with the item as DataContext.
    /// </summary>
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), new PropertyMetadata(null, (d, e) => ((ItemsControl)d).RefreshContainers()));

        private readonly ItemCollection _items = new ItemCollection();
        private INotifyCollectionChanged _followedSource;
        private readonly Dictionary<object, UIElement> _containers = new Dictionary<object, UIElement>();

        public ItemsControl()
        {
            _items.Added = _ => RefreshContainers();
            _items.Removed = _ => RefreshContainers();
        }

        public ItemCollection Items { get { return _items; } }
        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public DataTemplate ItemTemplate { get; set; }
        public string DisplayMemberPath { get; set; }
        public ItemsPanelTemplate ItemsPanel { get; set; }

        /// <summary>The items shown: ItemsSource when set, else Items.</summary>
        internal IEnumerable ItemsView { get { return ItemsSource ?? _items; } }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshContainers();
        }

        protected virtual DependencyObject GetContainerForItemOverride()
        {
            return new ContentControl();
        }

        protected virtual bool IsItemItsOwnContainerOverride(object item)
        {
            return item is UIElement;
        }

        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is ContentControl cc && !(item is UIElement))
            {
                var template = ItemTemplate;
                // DisplayMemberPath and ItemsPanel are not used here, so without a template the
                // item's ToString is shown. Silverlight shows the value at DisplayMemberPath when
                // it is set.
                cc.Content = template != null ? template.LoadContent() : new TextBlock { Text = item == null ? string.Empty : item.ToString() };
            }
        }

        /// <summary>The container shown for an item, or null.</summary>
        public UIElement ContainerFromItem(object item)
        {
            UIElement container;
            return item != null && _containers.TryGetValue(item, out container) ? container : null;
        }

        /// <summary>
        /// Makes the containers match the items, following the changes of the items' source
        /// (which a binding may give at any time).
        /// </summary>
        internal void RefreshContainers()
        {
            var source = ItemsSource as INotifyCollectionChanged;
            if (source != _followedSource)
            {
                if (_followedSource != null)
                    _followedSource.CollectionChanged -= SourceChanged;
                if (source != null)
                    source.CollectionChanged += SourceChanged;
                _followedSource = source;
            }
            var items = ItemsView.Cast<object>().ToList();
            var staleItems = _containers.Keys.Where(k => !items.Contains(k)).ToList();
            foreach (var stale in staleItems)
            {
                Disown(_containers[stale]);
                _containers.Remove(stale);
            }
            foreach (var item in items)
            {
                if (item == null || _containers.ContainsKey(item))
                    continue;
                var container = IsItemItsOwnContainerOverride(item) ? (UIElement)item : (UIElement)GetContainerForItemOverride();
                _containers[item] = container;
                if (container != item)
                {
                    ((FrameworkElement)container).DataContext = item;
                    PrepareContainerForItemOverride(container, item);
                }
                Adopt(container);
            }
            if (staleItems.Count > 0)
                OnContainersRemoved();
        }

        /// <summary>Called after a refresh took away the containers of items no longer shown.</summary>
        internal virtual void OnContainersRemoved()
        {
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                RefreshContainers();
                return ItemsView.Cast<object>().Select(ContainerFromItem).Where(c => c != null).ToList();
            }
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ListBox : Selector
    {
        public SelectionMode SelectionMode { get; set; }
        protected override DependencyObject GetContainerForItemOverride() { return new ListBoxItem(); }
    }

    public class ListBoxItem : ContentControl
    {
        /// <summary>
        /// A plain flag, not tied to the list's selection. In Silverlight, IsSelected and the
        /// ListBox's SelectedItem follow each other.
        /// </summary>
        public bool IsSelected { get; set; }
    }

    public class ComboBox : Selector
    {
        /// <summary>
        /// A plain flag: setting it shows no drop-down and raises no DropDownOpened or
        /// DropDownClosed event, as Silverlight's ComboBox does.
        /// </summary>
        public bool IsDropDownOpen { get; set; }
        protected override DependencyObject GetContainerForItemOverride() { return new ComboBoxItem(); }
    }

    public class ComboBoxItem : ListBoxItem
    {
    }

    public sealed class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(ImageSource), typeof(Image), new PropertyMetadata(null));
        public ImageSource Source { get { return (ImageSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public Stretch Stretch { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        /// <summary>
        /// Does nothing, since nothing scrolls here. Silverlight moves the content to the given
        /// offset.
        /// </summary>
        public void ScrollToVerticalOffset(double offset) { }
    }

    public class ToolTip : ContentControl
    {
        /// <summary>
        /// Setting it shows nothing here. Silverlight opens the tooltip when IsOpen is set to true.
        /// </summary>
        public bool IsOpen { get; set; }
    }

    public static class ToolTipService
    {
        /// <summary>
        /// Stored only: no hover opens a tooltip here, unlike Silverlight, which shows it when the
        /// mouse rests on the element.
        /// </summary>
        public static readonly DependencyProperty ToolTipProperty = DependencyProperty.RegisterAttached("ToolTip", typeof(object), typeof(ToolTipService), new PropertyMetadata(null));
        public static object GetToolTip(DependencyObject element) { return element.GetValue(ToolTipProperty); }
        public static void SetToolTip(DependencyObject element, object value) { element.SetValue(ToolTipProperty, value); }
    }

    /// <summary>
    /// Toolkit context menu: shown in a popup when IsOpen is set. Closing it gives the focus back
    /// to the element that had it when the menu opened.
    /// </summary>
    public class ContextMenu : ItemsControl
    {
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        private bool _isOpen;
        private UIElement _focusedBeforeOpen;
        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value)
                    return;
                _isOpen = value;
                if (value)
                {
                    _focusedBeforeOpen = Input.FocusManager.Focused;
                    OpenMenus.Add(this);
                    FrameworkElement.RaiseLoadedTree(this);
                    Opened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                }
                else
                {
                    OpenMenus.Remove(this);
                    if (_focusedBeforeOpen is Control focused)
                        focused.Focus();
                    Closed?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }

        public event RoutedEventHandler Opened;
        public event RoutedEventHandler Closed;

        /// <summary>Context menus shown above the page.</summary>
        internal static readonly List<ContextMenu> OpenMenus = new List<ContextMenu>();

        protected override DependencyObject GetContainerForItemOverride() { return new MenuItem(); }
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), new PropertyMetadata(null, (d, e) =>
        {
            // Attaching only makes the owner the menu's visual parent, so no mouse input opens the
            // menu here. The Toolkit's service opens it on a right click on the owner.
            if (d is UIElement owner && e.NewValue is ContextMenu menu)
                menu.VisualParent = owner;
        }));
        public static ContextMenu GetContextMenu(DependencyObject element) { return (ContextMenu)element.GetValue(ContextMenuProperty); }
        public static void SetContextMenu(DependencyObject element, ContextMenu value) { element.SetValue(ContextMenuProperty, value); }
    }

    /// <summary>Toolkit menu item: a header, an icon and a Click event.</summary>
    public class MenuItem : HeaderedItemsControl
    {
        public object Icon { get; set; }

        public event RoutedEventHandler Click;

        internal void PerformClick()
        {
            if (IsEnabled)
                Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            if (VisualParent is ContextMenu menu)
                menu.IsOpen = false;
        }
    }

    public class Separator : Control
    {
    }

    public class HeaderedItemsControl : ItemsControl
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(HeaderedItemsControl), new PropertyMetadata(null));
        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }
        public DataTemplate HeaderTemplate { get; set; }
    }

    public class HeaderedContentControl : ContentControl
    {
        public object Header { get; set; }
    }
}

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public Stretch Stretch { get; set; }
    }

    public sealed class Ellipse : Shape { }
    public sealed class Rectangle : Shape
    {
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
    }
    public sealed class Path : Shape
    {
        public Geometry Data { get; set; }
    }
}
