// Stand-in for the Silverlight SDK controls (ChildWindow, TreeView, DataGrid, AutoCompleteBox,
// GridSplitter, Label), the Toolkit's TreeViewExtensions, and MediaElement. Selection, rows and
// dialogs behave as the program's code needs; nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows.Controls
{
    /// <summary>A window over the root visual: Show returns at once, Close raises Closed.</summary>
    public class ChildWindow : ContentControl
    {
        private bool? _dialogResult;

        /// <summary>The windows shown and not yet closed, most recent last.</summary>
        public static readonly List<ChildWindow> OpenWindows = new List<ChildWindow>();

        public object Title { get; set; }
        public bool HasCloseButton { get; set; } = true;
        public Brush OverlayBrush { get; set; }

        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                Close();
            }
        }

        public event EventHandler Closed;
        public event EventHandler<CancelEventArgs> Closing;

        public void Show()
        {
            if (OpenWindows.Contains(this))
                return;
            OpenWindows.Add(this);
            if (Application.Current != null && Application.Current.RootVisual is Control root)
                root.IsEnabled = false;
            Silverlight.Hosting.PlugIn.Output.WriteLine("[Dialog] " + Title + " opened");
            FrameworkElement.RaiseLoadedTree(this);
            OnOpened();
        }

        public void Close()
        {
            if (!OpenWindows.Contains(this))
                return;
            var args = new CancelEventArgs();
            OnClosing(args);
            if (args.Cancel)
                return;
            OpenWindows.Remove(this);
            if (OpenWindows.Count == 0 && Application.Current != null && Application.Current.RootVisual is Control root)
                root.IsEnabled = true;
            Silverlight.Hosting.PlugIn.Output.WriteLine("[Dialog] " + Title + " closed");
            FrameworkElement.RaiseUnloadedTree(this);
            OnClosed(EventArgs.Empty);
        }

        protected virtual void OnOpened() { }

        protected virtual void OnClosing(CancelEventArgs e)
        {
            Closing?.Invoke(this, e);
        }

        protected virtual void OnClosed(EventArgs e)
        {
            Closed?.Invoke(this, e);
        }
    }

    public class Label : ContentControl
    {
        public object Target { get; set; }
    }

    public class GridSplitter : Control
    {
        public bool ShowsPreview { get; set; }
    }

    public class TreeView : ItemsControl
    {
        private object _selectedItem;
        private TreeViewItem _selectedContainer;

        public object SelectedItem { get { return _selectedItem; } }
        /// <summary>
        /// The selected item itself in this stub; Silverlight's TreeView derives SelectedValue from
        /// the selected item through SelectedValuePath.
        /// </summary>
        public object SelectedValue { get { return _selectedItem; } }

        public event RoutedPropertyChangedEventHandler<object> SelectedItemChanged;

        protected override DependencyObject GetContainerForItemOverride() { return new TreeViewItem(); }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            ((TreeViewItem)element).PrepareFor(item, ItemTemplate);
        }

        /// <summary>Makes the container the selected one, as a click on it does.</summary>
        internal void Select(TreeViewItem container, bool selected)
        {
            if (!selected)
            {
                if (_selectedContainer == container)
                    Change(null, null);
                return;
            }
            if (_selectedContainer == container)
                return;
            var old = _selectedContainer;
            if (old != null)
                old.SetSelected(false);
            Change(container, container.IsGenerated ? container.DataContext : container);
        }

        /// <summary>Whether the selected container has left the tree.</summary>
        internal bool LostSelection { get { return _selectedContainer != null && _selectedContainer.Tree != this; } }

        /// <summary>Items that lose the selected container select their first item instead.</summary>
        internal override void OnContainersRemoved()
        {
            if (!LostSelection)
                return;
            var first = ItemsView.Cast<object>().Select(ContainerFromItem).OfType<TreeViewItem>().FirstOrDefault();
            if (first != null)
                first.IsSelected = true;
            else
                Change(null, null);
        }

        private void Change(TreeViewItem container, object item)
        {
            var oldItem = _selectedItem;
            _selectedContainer = container;
            _selectedItem = item;
            SelectedItemChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(oldItem, item) { OriginalSource = this });
        }
    }

    public class TreeViewItem : HeaderedItemsControl
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(TreeViewItem), new PropertyMetadata(false, (d, e) =>
        {
            var item = (TreeViewItem)d;
            if (item._settingSelected)
                return;
            var tree = item.Tree;
            var args = new RoutedEventArgs { OriginalSource = item };
            if ((bool)e.NewValue)
            {
                if (tree != null)
                    tree.Select(item, true);
                item.Selected?.Invoke(item, args);
            }
            else
            {
                if (tree != null)
                    tree.Select(item, false);
                item.Unselected?.Invoke(item, args);
            }
        }));

        private bool _settingSelected;
        private UIElement _headerElement;

        internal bool IsGenerated { get; private set; }

        public bool IsSelected { get { return (bool)GetValue(IsSelectedProperty); } set { SetValue(IsSelectedProperty, value); } }
        /// <summary>
        /// Starts as true in this stub and changes nothing when set, so every branch counts as
        /// open; Silverlight's TreeViewItem starts collapsed, with IsExpanded false.
        /// </summary>
        public bool IsExpanded { get; set; } = true;

        public event RoutedEventHandler Selected;
        public event RoutedEventHandler Unselected;

        internal TreeView Tree
        {
            get
            {
                for (var e = VisualParent; e != null; e = e.VisualParent)
                    if (e is TreeView tree)
                        return tree;
                return null;
            }
        }

        internal void SetSelected(bool selected)
        {
            _settingSelected = true;
            IsSelected = selected;
            _settingSelected = false;
            Unselected?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        /// <summary>A generated container shows its item through the parent's template.</summary>
        internal void PrepareFor(object item, DataTemplate template)
        {
            IsGenerated = true;
            Header = item;
            HeaderTemplate = template;
            var hierarchical = template as HierarchicalDataTemplate;
            if (hierarchical != null)
            {
                ItemTemplate = hierarchical.ItemTemplate ?? hierarchical;
                if (hierarchical.ItemsSource != null)
                    SetBindingCore(ItemsSourceProperty, hierarchical.ItemsSource);
            }
            RefreshContainers();
        }

        protected override DependencyObject GetContainerForItemOverride() { return new TreeViewItem(); }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            ((TreeViewItem)element).PrepareFor(item, ItemTemplate);
        }

        /// <summary>An item whose items lose the selected container (or the branch holding it) selects itself.</summary>
        internal override void OnContainersRemoved()
        {
            var tree = Tree;
            if (tree != null && tree.LostSelection)
                IsSelected = true;
        }

        /// <summary>The header as shown: an element, or the header template built for it.</summary>
        internal UIElement HeaderElement
        {
            get
            {
                if (_headerElement == null && (Header is UIElement || HeaderTemplate != null))
                {
                    _headerElement = Header as UIElement ?? (UIElement)HeaderTemplate.LoadContent();
                    Adopt(_headerElement);
                }
                return _headerElement;
            }
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                var header = HeaderElement;
                var children = base.VisualChildren;
                return header == null ? children : new[] { header }.Concat(children);
            }
        }
    }

    public static class TreeViewExtensions
    {
        /// <summary>Selects the item (a data item or a container) wherever it is in the tree.</summary>
        public static bool SelectItem(this TreeView view, object item)
        {
            var container = view.SelfAndDescendants().OfType<TreeViewItem>()
                .FirstOrDefault(c => c == item || (c.IsGenerated && c.DataContext == item));
            if (container == null)
                return false;
            container.IsSelected = true;
            return true;
        }
    }

    public enum DataGridHeadersVisibility { None, Column, Row, All }
    public enum DataGridSelectionMode { Single, Extended }
    public enum DataGridRowDetailsVisibilityMode { Collapsed, Visible, VisibleWhenSelected }

    public abstract class DataGridColumn : DependencyObject
    {
        public object Header { get; set; }
        public Visibility Visibility { get; set; }
        public bool IsReadOnly { get; set; }
        public DataGridLength Width { get; set; }
        public string SortMemberPath { get; set; }

        /// <summary>Builds the cell's element for the row item.</summary>
        internal abstract FrameworkElement CreateCell(bool editing);
    }

    public struct DataGridLength
    {
        public DataGridLength(double value) : this() { Value = value; }
        public double Value { get; private set; }
    }

    public class DataGridTextColumn : DataGridColumn
    {
        public Binding Binding { get; set; }

        internal override FrameworkElement CreateCell(bool editing)
        {
            if (editing)
            {
                var box = new TextBox();
                if (Binding != null)
                    box.SetBindingCore(TextBox.TextProperty, new Binding { Path = Binding.Path, Mode = BindingMode.TwoWay, Converter = Binding.Converter, ConverterParameter = Binding.ConverterParameter });
                return box;
            }
            var block = new TextBlock();
            if (Binding != null)
                block.SetBindingCore(TextBlock.TextProperty, Binding);
            return block;
        }
    }

    /// <summary>
    /// Shows and edits its bound value as text (a TextBlock, or a TextBox while editing) in this
    /// stub, unlike Silverlight, whose check box column shows a CheckBox.
    /// </summary>
    public class DataGridCheckBoxColumn : DataGridTextColumn
    {
    }

    public class DataGridTemplateColumn : DataGridColumn
    {
        public DataTemplate CellTemplate { get; set; }
        public DataTemplate CellEditingTemplate { get; set; }

        internal override FrameworkElement CreateCell(bool editing)
        {
            var template = editing && CellEditingTemplate != null ? CellEditingTemplate : CellTemplate;
            return template == null ? null : (FrameworkElement)template.LoadContent();
        }
    }

    public class DataGridCell : ContentControl
    {
        public DataGridColumn Column { get; internal set; }
    }

    /// <summary>One row per item: a cell per column and the row details.</summary>
    public class DataGridRow : Control
    {
        private readonly List<DataGridCell> _cells = new List<DataGridCell>();
        private UIElement _details;
        internal DataGrid Owner;

        private Visibility _detailsVisibility = Visibility.Collapsed;

        public object Header { get; set; }
        public IReadOnlyList<DataGridCell> Cells { get { return _cells; } }

        /// <summary>The row details are built (and loaded) when they are first shown.</summary>
        public Visibility DetailsVisibility
        {
            get { return _detailsVisibility; }
            set
            {
                _detailsVisibility = value;
                if (value == Visibility.Visible && _details == null && Owner != null && Owner.RowDetailsTemplate != null)
                {
                    _details = (UIElement)Owner.RowDetailsTemplate.LoadContent();
                    Adopt(_details);
                }
            }
        }

        public int GetIndex()
        {
            return Owner == null ? -1 : Owner.ItemsView.Cast<object>().ToList().IndexOf(DataContext);
        }

        internal void Build(DataGrid grid)
        {
            Owner = grid;
            foreach (var column in grid.Columns)
            {
                var cell = new DataGridCell { Column = column, Content = column.CreateCell(false) };
                _cells.Add(cell);
                Adopt(cell);
            }
        }

        /// <summary>Puts the cell of the column in editing mode (its editing element) or back.</summary>
        public FrameworkElement EditCell(DataGridColumn column, bool editing)
        {
            var cell = _cells.First(c => c.Column == column);
            if (editing && Owner != null)
                Owner.CommitEdit();
            cell.Content = column.CreateCell(editing);
            if (IsLoaded)
                FrameworkElement.RaiseLoadedTree(cell);
            if (Owner != null)
                Owner.SetEditingCell(editing ? cell : null);
            return (FrameworkElement)cell.Content;
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                IEnumerable<UIElement> children = _cells;
                return _details == null || _detailsVisibility != Visibility.Visible ? children : children.Concat(new[] { _details });
            }
        }
    }

    public class DataGridRowEventArgs : EventArgs
    {
        public DataGridRowEventArgs(DataGridRow row)
        {
            Row = row;
        }
        public DataGridRow Row { get; private set; }
    }

    public class DataGrid : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(DataGrid), new PropertyMetadata(null, (d, e) => ((DataGrid)d).RefreshRows()));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(DataGrid), new PropertyMetadata(null, (d, e) =>
        {
            var grid = (DataGrid)d;
            if (grid._selecting)
                return;
            grid.SetSelection(e.NewValue == null ? new object[0] : new[] { e.NewValue });
        }));

        private readonly List<DataGridRow> _rows = new List<DataGridRow>();
        private IEnumerable _shownSource;
        private DataGridCell _editingCell;
        private List<Action> _restoreUneditedValues;
        private readonly ObservableCollection<object> _selectedItems = new ObservableCollection<object>();
        private bool _selecting;

        public ObservableCollection<DataGridColumn> Columns { get; } = new ObservableCollection<DataGridColumn>();
        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
        public IList SelectedItems { get { return _selectedItems; } }
        public DataTemplate RowDetailsTemplate { get; set; }
        /// <summary>
        /// Only stored in this stub: a row shows its details only when its DetailsVisibility is set
        /// to Visible. Silverlight's grid shows the details by this mode, for example for the
        /// selected row under VisibleWhenSelected.
        /// </summary>
        public DataGridRowDetailsVisibilityMode RowDetailsVisibilityMode { get; set; }
        public DataGridHeadersVisibility HeadersVisibility { get; set; }
        /// <summary>
        /// Not read in this stub: SetSelection keeps any number of shown items even in Single mode,
        /// where Silverlight's grid keeps at most one selected item.
        /// </summary>
        public DataGridSelectionMode SelectionMode { get; set; }
        /// <summary>
        /// Not read in this stub: rows get cells only for the columns in Columns. Silverlight's
        /// grid, by default, builds a column for each public property of the items.
        /// </summary>
        public bool AutoGenerateColumns { get; set; } = true;
        public bool IsReadOnly { get; set; }
        public bool CanUserSortColumns { get; set; }
        public bool CanUserReorderColumns { get; set; }
        public bool CanUserResizeColumns { get; set; }
        public DataGridColumn CurrentColumn { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public double RowHeight { get; set; }
        public ContextMenu ContextMenu { get; set; }

        public int SelectedIndex
        {
            get { return SelectedItem == null ? -1 : ItemsView.Cast<object>().ToList().IndexOf(SelectedItem); }
            set { SelectedItem = value < 0 ? null : ItemsView.Cast<object>().ElementAtOrDefault(value); }
        }

        public event EventHandler<DataGridRowEventArgs> LoadingRow;
        public event EventHandler<DataGridRowEventArgs> UnloadingRow;
        public event SelectionChangedEventHandler SelectionChanged;
        public event EventHandler<DataGridBeginningEditEventArgs> BeginningEdit;

        internal IEnumerable ItemsView { get { return ItemsSource ?? new object[0]; } }

        /// <summary>The rows, in the order of the items (a binding may give the items at any time).</summary>
        public IReadOnlyList<DataGridRow> Rows
        {
            get
            {
                if (ItemsSource != _shownSource)
                    RefreshRows();
                return _rows;
            }
        }

        /// <summary>Sets the selected items (in order), as clicks with Ctrl or Shift do.</summary>
        public void SetSelection(IEnumerable<object> items)
        {
            // Items the grid does not show cannot be selected.
            var shown = ItemsView.Cast<object>().ToList();
            items = items.Where(shown.Contains).ToList();
            var removed = _selectedItems.Except(items).ToList();
            var added = items.Except(_selectedItems).ToList();
            _selecting = true;
            _selectedItems.Clear();
            foreach (var item in items)
                _selectedItems.Add(item);
            SelectedItem = _selectedItems.FirstOrDefault();
            _selecting = false;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removed, added) { OriginalSource = this });
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshRows();
        }

        private void RefreshRows()
        {
            if (_shownSource is INotifyCollectionChanged oldSource)
                oldSource.CollectionChanged -= SourceChanged;
            _shownSource = ItemsSource;
            if (_shownSource is INotifyCollectionChanged newSource)
                newSource.CollectionChanged += SourceChanged;
            var items = ItemsView.Cast<object>().ToList();
            foreach (var row in _rows.Where(r => !items.Contains(r.DataContext)).ToList())
            {
                _rows.Remove(row);
                UnloadingRow?.Invoke(this, new DataGridRowEventArgs(row));
                Disown(row);
            }
            var rows = new List<DataGridRow>();
            foreach (var item in items)
            {
                var row = _rows.FirstOrDefault(r => r.DataContext == item);
                if (row == null)
                {
                    row = new DataGridRow { DataContext = item };
                    row.Build(this);
                    Adopt(row);
                    LoadingRow?.Invoke(this, new DataGridRowEventArgs(row));
                }
                rows.Add(row);
            }
            _rows.Clear();
            _rows.AddRange(rows);
            var stale = _selectedItems.Where(s => !items.Contains(s)).ToList();
            if (stale.Count > 0)
                SetSelection(_selectedItems.Except(stale).ToList());
        }

        /// <summary>
        /// Does nothing in this stub, unlike Silverlight, which scrolls the grid until the item's
        /// row (and the column, when given) is in view.
        /// </summary>
        public void ScrollIntoView(object item, DataGridColumn column) { }

        /// <summary>Puts the current cell (first column of the selected row) in editing mode.</summary>
        public bool BeginEdit()
        {
            var row = _rows.FirstOrDefault(r => r.DataContext == SelectedItem);
            if (row == null || Columns.Count == 0)
                return false;
            var column = CurrentColumn ?? Columns.First(c => !c.IsReadOnly);
            BeginningEdit?.Invoke(this, new DataGridBeginningEditEventArgs(column, row));
            // The Cancel flag a BeginningEdit handler sets is not checked, nor is the grid's
            // IsReadOnly, so the edit always begins here. Silverlight's grid begins no edit when a
            // handler cancels it or the grid is read-only.
            row.EditCell(column, true);
            Silverlight.Hosting.PlugIn.Output.WriteLine("[DataGrid] editing row " + (row.GetIndex() + 1) + " column " + column.Header);
            return true;
        }

        /// <summary>F2 edits the current cell, Enter commits the edit and Escape cancels it, as on the real grid.</summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F2)
                e.Handled = BeginEdit();
            else if (_editingCell != null && e.Key == System.Windows.Input.Key.Enter)
                e.Handled = CommitEdit();
            else if (_editingCell != null && e.Key == System.Windows.Input.Key.Escape)
                e.Handled = CancelEdit();
        }

        /// <summary>The cell in editing mode, with the values its editing element shows as the edit begins.</summary>
        internal void SetEditingCell(DataGridCell cell)
        {
            _editingCell = cell;
            _restoreUneditedValues = new List<Action>();
            if (cell != null && cell.Content is UIElement editor)
                foreach (var element in editor.SelfAndDescendants())
                    foreach (var dp in element.TwoWayProperties.ToList())
                    {
                        var value = element.GetValue(dp);
                        _restoreUneditedValues.Add(() => element.SetValue(dp, value));
                    }
        }

        /// <summary>
        /// Ends the edit: the cell shows its value again, as the editing element wrote it; the focus
        /// the editing element had goes to the grid.
        /// </summary>
        public bool CommitEdit()
        {
            if (_editingCell == null)
                return true;
            var hadFocus = _editingCell.SelfAndDescendants().Contains(System.Windows.Input.FocusManager.Focused);
            ((DataGridRow)_editingCell.VisualParent).EditCell(_editingCell.Column, false);
            if (hadFocus)
                Focus();
            return true;
        }

        /// <summary>Ends the edit with the values the cell had when it began.</summary>
        public bool CancelEdit()
        {
            if (_editingCell != null)
                foreach (var restore in _restoreUneditedValues)
                    restore();
            return CommitEdit();
        }

        internal override IEnumerable<UIElement> VisualChildren { get { return Rows; } }
    }

    public class DataGridBeginningEditEventArgs : EventArgs
    {
        public DataGridBeginningEditEventArgs(DataGridColumn column, DataGridRow row)
        {
            Column = column;
            Row = row;
        }
        public DataGridColumn Column { get; private set; }
        public DataGridRow Row { get; private set; }
        public bool Cancel { get; set; }
    }

    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);

    /// <summary>A text box that offers the items matching what is typed.</summary>
    public class AutoCompleteBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(AutoCompleteBox), new PropertyMetadata(string.Empty, (d, e) =>
        {
            var box = (AutoCompleteBox)d;
            if (box._textBox.Text != (string)e.NewValue)
                box._textBox.Text = (string)e.NewValue;
        }));

        private readonly TextBox _textBox = new TextBox();

        public AutoCompleteBox()
        {
            _textBox.TextChanged += (s, e) => Text = _textBox.Text;
            Adopt(_textBox);
        }

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public IEnumerable ItemsSource { get; set; }
        public AutoCompleteFilterPredicate<string> TextFilter { get; set; }
        /// <summary>
        /// Only stored in this stub, so typed text is never completed. In Silverlight, when it is
        /// true, the box fills in the rest of the first matching item and selects the added part.
        /// </summary>
        public bool IsTextCompletionEnabled { get; set; }

        /// <summary>The items offered for the text typed.</summary>
        public IEnumerable<string> Suggestions
        {
            get
            {
                var items = ItemsSource == null ? Enumerable.Empty<string>() : ItemsSource.Cast<object>().Select(i => i.ToString());
                var filter = TextFilter ?? ((search, item) => item.StartsWith(search, StringComparison.OrdinalIgnoreCase));
                return items.Where(i => filter(Text, i));
            }
        }

        internal override IEnumerable<UIElement> VisualChildren { get { return new[] { _textBox }; } }
    }

    /// <summary>Plays media; with no audio output here it only reports its states.</summary>
    public sealed class MediaElement : FrameworkElement
    {
        private MediaElementState _state = MediaElementState.Closed;
        private MediaStreamSource _source;
        private bool _playWhenOpened;
        private DispatcherTimer _timer;

        /// <summary>
        /// This stub acts only on null, which closes the current source; any other URI is ignored
        /// and the getter gives null. Silverlight opens the media at the URI and returns it from
        /// the getter.
        /// </summary>
        public Uri Source
        {
            get { return null; }
            set
            {
                if (value == null)
                    CloseSource();
            }
        }

        /// <summary>
        /// Setting it does not seek in this stub, and it does not advance while playing: it stays
        /// put until the timer jumps it to the end. Silverlight's Position seeks when set and
        /// follows playback.
        /// </summary>
        public TimeSpan Position { get; set; }
        public Duration NaturalDuration { get; private set; }
        public bool AutoPlay { get; set; } = true;
        public MediaElementState CurrentState { get { return _state; } }

        public event RoutedEventHandler CurrentStateChanged;
        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;

        private void SetState(MediaElementState state)
        {
            if (_state == state)
                return;
            _state = state;
            Silverlight.Hosting.PlugIn.Output.WriteLine("[Media] " + state);
            CurrentStateChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        public void SetSource(MediaStreamSource mediaStreamSource)
        {
            CloseSource();
            _source = mediaStreamSource;
            SetState(MediaElementState.Opening);
            mediaStreamSource.Open(this, duration => Dispatcher.BeginInvoke(() =>
            {
                if (_source != mediaStreamSource)
                    return;
                NaturalDuration = new Duration(duration);
                Position = TimeSpan.Zero;
                MediaOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                if (AutoPlay || _playWhenOpened)
                    StartPlaying();
                else
                    SetState(MediaElementState.Stopped);
            }), ex => Dispatcher.BeginInvoke(() =>
            {
                _source = null;
                SetState(MediaElementState.Closed);
                MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs(ex) { OriginalSource = this });
            }));
        }

        /// <summary>Plays by reading the source's samples, then ends after its duration.</summary>
        public void Play()
        {
            if (_source == null)
                return;
            // Asked to play while opening, it plays once open.
            _playWhenOpened = _state == MediaElementState.Opening;
            if (!_playWhenOpened)
                StartPlaying();
        }

        private void StartPlaying()
        {
            SetState(MediaElementState.Playing);
            _source.ReadSamples();
            StopTimer();
            _timer = new DispatcherTimer { Interval = NaturalDuration.TimeSpan - Position };
            _timer.Tick += (s, e) =>
            {
                StopTimer();
                Position = NaturalDuration.TimeSpan;
                SetState(MediaElementState.Paused);
                MediaEnded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            };
            _timer.Start();
        }

        public void Pause()
        {
            StopTimer();
            if (_source != null)
                SetState(MediaElementState.Paused);
        }

        public void Stop()
        {
            StopTimer();
            Position = TimeSpan.Zero;
            if (_source != null)
                SetState(MediaElementState.Stopped);
        }

        private void StopTimer()
        {
            if (_timer != null)
                _timer.Stop();
            _timer = null;
        }

        private void CloseSource()
        {
            StopTimer();
            if (_source == null)
                return;
            _source.Close();
            _source = null;
            SetState(MediaElementState.Closed);
        }
    }
}

namespace System.Windows.Media
{
    public abstract partial class MediaStreamSource
    {
        /// <summary>Opens the media: the source reports its duration, or the failure.</summary>
        internal void Open(object owner, Action<TimeSpan> opened, Action<Exception> failed)
        {
            _opened = opened;
            _failed = failed;
            OpenMediaAsync();
        }

        private Action<TimeSpan> _opened;
        private Action<Exception> _failed;

        protected abstract void OpenMediaAsync();
        /// <summary>
        /// Takes no stream type in this stub, unlike Silverlight's GetSampleAsync(MediaStreamType).
        /// It is called once each time playback starts, where Silverlight's pipeline calls it for
        /// each sample it needs.
        /// </summary>
        protected abstract void GetSampleAsync();
        protected abstract void CloseMedia();

        /// <summary>
        /// Takes only the duration in this stub; Silverlight's ReportOpenMediaCompleted takes the
        /// media attributes (the duration among them) and the stream descriptions.
        /// </summary>
        protected void ReportOpenMediaCompleted(TimeSpan duration)
        {
            _opened?.Invoke(duration);
        }

        protected void ErrorOccurred(string errorDescription)
        {
            _failed?.Invoke(new InvalidOperationException(errorDescription));
        }

        internal void ReadSamples()
        {
            GetSampleAsync();
        }

        internal void Close()
        {
            CloseMedia();
        }
    }
}
