/*
 * Shows a patch container's patches in a data grid and handles editing, playback and drag and drop
 * for them. Setting ViewModel shows a loading border, registers the panel with DragDropManager as
 * both drag source and drop target, and binds the grid's rows on a later dispatcher pass. A drag
 * runs through BeginDrag (pick the selected rows), GetDragDropData (turn rows into models and
 * remove them on a move), Drag (highlight target rows while hovering) and Drop (replace patches or
 * a phrase, or create patches from files). Every hit test goes through a cached array of realized
 * rows, which is reset whenever a row loads or unloads. Playback uses one MediaElement that is
 * assigned once, and its state changes are raised as PropertyChanged for "TransportImage".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Valvavel.WebApp.Framework;
using System.ComponentModel;
using Valvavel.Windows.Data;

namespace Valvavel.Device.JamMan
{
    public partial class ContentsListPanel : UserControl, IDragSource, IDropTarget, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only by the close button's click handler, with EventArgs.Empty.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Forwards the grid's own SelectionChanged, with this panel as the sender and the grid's
        /// event args unchanged.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;
        PatchContainerViewModel _patchesViewModel;
        /// <summary>
        /// The one row whose details are currently shown; SetRowDetailsVisibility collapses it
        /// before it expands a different row.
        /// </summary>
        DataGridRow _expandedRow;
        /// <summary>
        /// Read by GetDragDropData when moving phrases; set back to null by DragCanceled and after
        /// any call made while dropping.
        /// </summary>
        Patch _draggedPhraseOwnerPatch;
        /// <summary>
        /// Snapshot of the realized rows; null means CachedRows rebuilds it on the next read.
        /// </summary>
        IEnumerable<DataGridRow> _cachedRows;
        /// <summary>
        /// Assigned once through PlaybackMediaElement; the play buttons need it set before they are
        /// clicked.
        /// </summary>
        MediaElement _playbackMediaElement;

        public ContentsListPanel()
        {
            InitializeComponent();

            // Runs on every layout pass; once the panel has no parent it is taken out of
            // DragDropManager.
            LayoutUpdated += LayoutUpdatedHandler;

            _dataGrid.LoadingRow += _dataGrid_LoadingRow;
            _dataGrid.UnloadingRow += _dataGrid_UnloadingRow;
            _dataGrid.MouseLeftButtonDown += _dataGrid_MouseLeftButtonDown;
            _dataGrid.SelectionChanged += _dataGrid_SelectionChanged;
            this.MouseLeftButtonDown += (s, e) =>
                {
                    // Set focus on mouse click so we can retrieve selection on ctrl+[copy|cut|paste]
                    this.Focus();
                };
            _dataGrid.MouseRightButtonDown += _dataGrid_MouseRightButtonDown;
            // Stays hidden until the deferred step in the ViewModel setter assigns ItemsSource.
            _dataGrid.Visibility = Visibility.Collapsed;
        }



        void _dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Subscribers get the original change first, before any cleanup below changes the
            // selection again.
            if (SelectionChanged != null)
                SelectionChanged(this, e);

            // Clear selection of any new (=empty) patches since these should not be included in any
            // future operations (e.g. copy/paste or drag/drop).
            if (_dataGrid.SelectedItems.Cast<PatchViewModel>().Where(p => p.ShallowModifiedStatus == ModifiedStates.DefaultEmpty).Any())
            {
                // Clearing SelectedItem clears the whole selection, which runs this handler again;
                // on that pass no empty patch is selected, so only the forwarding runs.
                _dataGrid.SelectedItem = null;
                _dataGrid.SelectedItem = _dataGrid.SelectedItem;
            }
        }


        void _dataGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // e.GetPosition(null) gives coordinates relative to the root, which matches
            // GetDataGridRowFromPoint because that method measures row bounds against
            // Application.Current.RootVisual.
            _dataGrid.Focus();
            var mousePosition = e.GetPosition(null);

            var row = GetDataGridRowFromPoint(mousePosition);
            // A right click on the header or on empty space below the rows opens no menu.
            if (row == null)
                return;

            // The row under the cursor becomes the only selection before the menu opens, so the
            // menu's commands see that row as the selection.
            _dataGrid.SelectedItem = row.DataContext;
            ShowContextMenu(mousePosition);
        }

        void ShowContextMenu(Point pos)
        {
            // A new menu is built on every right click and is placed at the root-relative click
            // point through its offsets.
            var menu = new ContextMenu();

            menu.Items.AddCommandItem(AppCommands.Cut, "Graphics/Small/Cut.png");
            menu.Items.AddCommandItem(AppCommands.Copy, "Graphics/Small/S-Jam.png");
            menu.Items.AddCommandItem(AppCommands.Paste, "Graphics/Small/Paste.png");
            menu.Items.AddCommandItem(AppCommands.Delete, "Graphics/Small/Delete.png");

            // Called after the items are added so their command bindings are refreshed before the
            // menu is shown.
            CommandRouter.Instance.UpdateUiBindings();

            menu.Style = Application.Current.Resources["ContextMenuStyle"] as Style;
            menu.Foreground = Application.Current.Resources["DefaultLabelBrush"] as Brush;
            menu.HorizontalOffset = pos.X;
            menu.VerticalOffset = pos.Y;
            menu.IsOpen = true;
        }


        void _dataGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // NB: When DragBehavior.SelectAndDrag is specified, the row to be dragged will not be selected
            // until the user releases the mouse (so that (SHIFT|CTRL) can be involved to imply multi-selct).
            // This is unwanted here as it breaks graphical paste functions (that paste src from selection).

            var row = GetDataGridRowFromPoint(e.GetPosition(null));
            // Reassigning only when the item differs keeps a multi-selection when its current
            // SelectedItem is clicked: with A and B selected and A as SelectedItem, clicking A
            // keeps both for a drag, while clicking C selects only C.
            if (row != null && _dataGrid.SelectedItem != row.DataContext)
            { 
                // Clear selection and select row
                _dataGrid.SelectedItem = row.DataContext;
            }
        }


        /// <summary>
        /// Raised only from _playbackMediaElement_CurrentStateChanged, for the "TransportImage"
        /// property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public IEnumerable<PatchViewModel> SelectedItems
        {
            get
            {
                // Cast and Select are deferred, so the result reflects the selection at
                // enumeration time, and a selected item that is not a PatchViewModel throws
                // InvalidCastException then.
                return _dataGrid.SelectedItems.Cast<PatchViewModel>().Select(p => p);
            }
        }

        public MediaElement PlaybackMediaElement
        {
            get 
            { 
                return _playbackMediaElement;
            }
            set
            {
                // Null is rejected, and any second assignment throws, even one that passes the
                // same element again.
                if (value == null)
                    throw new ArgumentNullException();

                if (_playbackMediaElement != null)
                    throw new InvalidOperationException("This property has set-once behavior");

                _playbackMediaElement = value;

                // The state handler is attached through a listener that holds this panel; the
                // static callback later receives the panel as its first argument.
                var listener = new WeakEventListener<ContentsListPanel, MediaElement, RoutedEventArgs>(this, _playbackMediaElement);
                _playbackMediaElement.CurrentStateChanged += new RoutedEventHandler(listener.OnEvent);
                listener.OnEventAction = _playbackMediaElement_CurrentStateChanged;
            }
        }


        public bool HasCloseButton
        {
            get
            {
                // True only when the button is Visible; the setter maps false to Collapsed, never
                // to Hidden.
                return _closeBtn.Visibility == Visibility.Visible;
            }
            set
            {
                _closeBtn.Visibility = (value ? Visibility.Visible : Visibility.Collapsed);
            }
        }


        public PatchContainerViewModel ViewModel
        {
            get
            {
                // Reading the property before a view model is assigned, or after null is assigned,
                // throws.
                if (_patchesViewModel == null)
                    throw new InvalidOperationException("ViewModel property was not initialized");

                return _patchesViewModel;
            }
            set
            {
                _patchesViewModel = value;

                if (value != null)
                {
                    // The loading border stays visible and the grid stays collapsed until the
                    // dispatcher callback below runs.
                    _loadingBorder.Visibility = Visibility.Visible;
                    _dataGrid.Visibility = Visibility.Collapsed;

                    DragDropManager.RegisterDragSource(this);
                    DragDropManager.RegisterDropTarget(this);

                    // Columns 0, 2 and 4 are hidden when the view model's matching flag is false.
                    if (!ViewModel.ShowLocationNumberColumn)
                        _dataGrid.Columns[0].Visibility = Visibility.Collapsed;

                    if (!value.ShowStatusColumn)
                        _dataGrid.Columns[2].Visibility = Visibility.Collapsed;

                    if (!value.ShowSyncDateColumn)
                        _dataGrid.Columns[4].Visibility = Visibility.Collapsed;

                    // Taken before the deferral so the callback binds this view model's list even
                    // if ViewModel is changed again before the callback runs.
                    var patches = _patchesViewModel.ViewPatches;
                    // Binding ItemsSource on a later dispatcher pass lets the loading border show
                    // before the grid builds its rows.
                    base.Dispatcher.BeginInvoke(() =>
                        {
                            _dataGrid.ItemsSource = patches;
                            _dataGrid.Visibility = Visibility.Visible;
                            _loadingBorder.Visibility = Visibility.Collapsed;
                        });
                }
                else
                {
                    // A null view model empties the grid and takes the panel out of drag and drop.
                    _dataGrid.ItemsSource = null;
                    DragDropManager.UnregisterDragSource(this);
                    DragDropManager.UnregisterDropTarget(this);
                }

                // Set in both branches, so XAML bindings follow the new view model and lose it
                // when null is assigned.
                base.DataContext = _patchesViewModel;
            }
        }


        public void BeginEditPatchName(Patch patch)
        {
            _dataGrid.Focus();
            // The grid shows the loops' view models, so the loop's own row is the one selected.
            var patchViewModel = ViewModel.PatchViewModels.First(p => p.Model == patch);
            // Scrolling first realizes the row, so that selecting it and calling BeginEdit act on
            // a row that exists in the grid.
            _dataGrid.ScrollIntoView(patchViewModel, _dataGrid.Columns[0]);
            _dataGrid.SelectedItem = patchViewModel;
            _dataGrid.BeginEdit();
        }

        // Methods

        void _dataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Any row that loads makes the snapshot stale, so CachedRows has to rebuild it.
            _cachedRows = null;

            // CanEdit informs whether drag+drop should be enabled (this needs to be controlled on the row level)
            Binding binding = new Binding("CanEdit");
            // Rows are bound again each time they load, so the binding always follows the row's
            // current item.
            binding.Source = e.Row.DataContext;
            e.Row.SetBinding(Control.IsEnabledProperty, binding);
        }


        void _dataGrid_UnloadingRow(object sender, DataGridRowEventArgs e)
        {
            // A row leaving the grid also makes the snapshot stale.
            _cachedRows = null;
        }


        void _closeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CloseRequested != null) CloseRequested(this, EventArgs.Empty);
        }

        #region IDragSource Members

        public DragDropEffects BeginDrag(Point startPoint, Point currentPoint, out FrameworkElement[] elements)
        {
            var hit = GetDataGridRowFromPoint(startPoint);
            // A drag starts only from a row whose patch is not a default empty one; any other
            // start point returns None with no elements.
            if (hit != null && ((PatchViewModel)hit.DataContext).ShallowModifiedStatus != ModifiedStates.DefaultEmpty)
            {
                // Rows sorted by ViewSortIndex give the dragged elements their displayed order;
                // only rows in the visual tree are found, so selected rows that are scrolled out
                // of view are not included.
                var sortedItems =
                    from r in _dataGrid.GetVisualDescendentsOfType<DataGridRow>()
                    select new { Row = r, Patch = (PatchViewModel)r.DataContext } into a
                    orderby a.Patch.ViewSortIndex
                    select a;

                // Example: selected patches with ViewSortIndex 5, 2 and 7 give elements in the
                // order 2, 5, 7; selected default empty patches are left out, and Take caps the
                // count at the selection size.
                elements = sortedItems.
                    Where(a => _dataGrid.SelectedItems.Contains(a.Patch) && a.Patch.ShallowModifiedStatus != ModifiedStates.DefaultEmpty).
                    Select(a => a.Row).
                    Take(_dataGrid.SelectedItems.Count).
                    ToArray();

                return DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Scroll;
            }

            elements = null;
            return DragDropEffects.None;
        }

        public void DragCanceled()
        {
            _draggedPhraseOwnerPatch = null;
            DragHiliter.RemoveHilite(true);
        }

        /// <summary>
        /// Gets the data that may be dropped onto another object.
        /// </summary>
        /// <param name="dropping">True if the drop operation will occur. False if drag, but not drop, is desired.</param>
        /// <param name="draggedElements">The elements being dragged from this drag source.</param>
        /// <param name="effect">The effect that will occur if the data is dropped.</param>
        /// <param name="format">The data format for the returned data.</param>
        /// <returns>The data that will be dropped. If the drop should not occur, returns null.</returns>
        public object GetDragDropData(bool dropping, FrameworkElement[] draggedElements, DragDropEffects effect, out string format)
        {
            var pm = from e in draggedElements select e.DataContext as PatchViewModel;
            var phm = from e in draggedElements select e.DataContext as PhraseViewModel;

            object data = null;

            if (pm.Count() > 0)
            {
                // Drag and Drop compare against this exact string to recognise a drag of patches.
                format = "Valvavel.Device.JamMan.Patch-Multi";

                if (dropping && effect == DragDropEffects.Move)
                {
                    // Moving needs the grid's ItemsSource to implement IList<Patch>; the dragged
                    // models are taken out of it before the data is returned.
                    var _itemsSource = (IList<Patch>)_dataGrid.ItemsSource;
                    foreach (var p in pm)
                    {
                        _itemsSource.Remove(p.Model);
                    }
                }

                // A deferred projection, so the models are read from draggedElements only when the
                // receiver enumerates the data.
                data = pm.Select(p => p.Model);
            }
            else if (phm.Count() > 0)
            {
                format = "Valvavel.Device.JamMan.Phrase";

                if (dropping && effect == DragDropEffects.Move)
                {
                    foreach (var p in phm)
                    {
                        _draggedPhraseOwnerPatch.Phrases.Remove(p.Model);
                    }
                }

                data = phm.Select(p => p.Model);
            }
            else
            {
                format = string.Empty;
            }

            // Calls made while not dropping keep the phrase owner; any dropping call clears it,
            // whichever format was used.
            if (dropping) _draggedPhraseOwnerPatch = null;

            return data;
        }

        /// <summary>
        /// Called while dragging over a drop target receiver.
        /// </summary>
        /// <param name="point">The cursor position relative to the target element.</param>
        /// <param name="state">Specifies the state of the drag operation.</param>
        /// <param name="availableEffects">The effects that are available due to modifier keys, user settings, or 
        /// drag and drop operations from other applications.</param>
        /// <returns>A valid operation for the source drop target</returns>
        public DragDropEffects Drag(Point point, DragState state, DragDropEffects availableEffects)
        {
            if (state == DragState.Leave)
            {
                // Leaving the panel removes the highlight and refuses the drop.
                DragHiliter.RemoveHilite(false);
                return DragDropEffects.None;
            }

            var hit = GetDataGridRowFromPoint(point);
            // With no row under the cursor the drop is refused and the current highlight is left
            // as it is.
            if (hit == null) return DragDropEffects.None;

            string format;
            object data = DragDropManager.GetDropData(DragDropEffects.Copy | DragDropEffects.Move, out format);

            // Lists that are not fixed size accept only file drops; Copy is masked by
            // availableEffects, so an offer of Move alone gives None.
            if (!ViewModel.IsFixedSize)
            {
                if (format == "FileDrop") //format can be FileDrop, Patch-Multi, UIElement
                    return DragDropEffects.Copy & availableEffects;
                else
                    return DragDropEffects.None;
            }

            if (format == "Valvavel.Device.JamMan.Patch-Multi")
            {
                var patches = (IEnumerable<Patch>)data;
                // The owner of the first dragged patch is the container checked by
                // CanCopyPatchesFrom; First throws on an empty patch list.
                var dest = patches.First().Owner;

                if (!this.ViewModel.Model.CanCopyPatchesFrom(dest))
                {
                    DragHiliter.RemoveHilite(false);
                    return DragDropEffects.None;
                }

                // Highlights as many rows as there are dragged patches, from the hovered row
                // downward; example: 3 patches over row 10 highlight rows 10, 11 and 12, or fewer
                // near the end of the list.
                var rowsSub = GetVisibleDataGridRowsFromPoint(patches.Count(), point);
                var visibleRows = (from r in rowsSub select (FrameworkElement)r).ToArray();
                DragHiliter.Hilite(this.LayoutRoot, visibleRows);

                return DragDropEffects.Copy & availableEffects;
            }
            else if (format == "Valvavel.Device.JamMan.Phrase" && hit != null)
            {
                // Hovering a phrase over a row expands that row's details so its phrase items can
                // be hit.
                SetRowDetailsVisibility(hit, true);
                var draggedItem = GetPhraseItemFromPoint(point);
                if (draggedItem != null)
                {
                    DragHiliter.Hilite(this.LayoutRoot, draggedItem);
                    return DragDropEffects.Copy & availableEffects;
                }
            }


            // Any other format, or a phrase drag that is not over a phrase item, removes the
            // highlight and refuses the drop.
            DragHiliter.RemoveHilite(false);
            return DragDropEffects.None;
        }

        /// <summary>
        /// Called when a drop occurs (ie. the cursor is released after a drag and drop operation).
        /// </summary>
        /// <param name="point">The cursor position relative to the capturing element.</param>
        /// <param name="effect">The effect that will occur if the element is dropped.</param>
        public void Drop(Point point, DragDropEffects effect)
        {
            // The highlight is removed before anything else, so every exit path leaves none
            // behind.
            DragHiliter.RemoveHilite(true);

            // Only exact Move or exact Copy proceeds; None, Scroll or combined flags such as
            // Copy|Move are ignored.
            if (effect != DragDropEffects.Move && effect != DragDropEffects.Copy) return;

            string format;
            object data = DragDropManager.GetDropData(effect, out format);

            if (format == "Valvavel.Device.JamMan.Patch-Multi")
            {
                var patches = (IEnumerable<Patch>)data;

                // On a list that is not fixed size, dropped patches are ignored, matching Drag
                // returning None for them.
                if (ViewModel.IsFixedSize)
                {
                    var row = GetDataGridRowFromPoint(point);
                    if (row == null)
                        throw new InvalidOperationException("No patch row at drop point");

                    // Use patch count from drop data - relying on 'hit' can lead to mismatch in count
                    PatchViewModel target = (PatchViewModel)row.DataContext;
                    var destinations = ViewModel.GetSubsequentPatchesInclusive(target, patches.Count());
                    // Take trims the dragged patches to the number of destinations returned;
                    // example: 4 patches with 2 destinations replace those 2 slots with the first
                    // 2 patches.
                    ViewModel.ReplacePatchesAsCommand(destinations, patches.Take(destinations.Count()));
                }

                return;
            }
            else if (format == "Valvavel.Device.JamMan.Phrase")
            {
                var row = GetDataGridRowFromPoint(point);
                if (row == null) return;
                var destVM = (PatchViewModel)row.DataContext;
                // Only the first dropped phrase is used, and it replaces the target patch's first
                // phrase.
                var phrase = ((IEnumerable<Phrase>)data).First();
                destVM.Model.Phrases[0] = phrase;
                return;
            }
            else if (format == "FileDrop")
            {
                // File drops carry the dropped paths as a string array, which the view model turns
                // into new patches.
                ViewModel.CreatePatchesForDroppedFilesAsCommand((string[])data);
                return;
            }


        }

        #endregion //IDragSource Members


        private IEnumerable<DataGridRow> GetVisibleDataGridRowsFromPoint(int maxRowCount, Point point)
        {
            // The starting row is the one under the point; when there is none, an empty array is
            // returned.
            var firstRow = GetDataGridRowFromPoint(point);
            if (firstRow == null) return new DataGridRow[0];

            // Rows are ordered by their vertical offset from the starting row, and hidden rows are
            // skipped.
            var rows =
                from r in (CachedRows.OrderBy(r => r.GetBoundsRelativeTo(firstRow).Value.Top))
                where r.Visibility == Visibility.Visible
                select r;

            // Example: with maxRowCount 3 and visible rows R4..R9 where R6 is the starting row,
            // the result is R6, R7 and R8.
            var rowsSub = rows.SkipWhile(r => r != firstRow).Take(maxRowCount); //take the first n

            return rowsSub;
        }

        private DataGridRow GetDataGridRowFromPoint(Point point)
        {
            // A linear scan of the snapshot; the point must be relative to the root visual, and
            // the first row whose bounds contain it wins, otherwise the result is null.
            var row = CachedRows.FirstOrDefault(r =>
                {
                    var bounds = r.GetBoundsRelativeTo(Application.Current.RootVisual);
                    return (bounds != null && bounds.Value.Contains(point));
                });

            return row;
        }

        private IEnumerable<DataGridRow> CachedRows
        {
            get
            {
                if (_cachedRows == null)
                {
                    // ToArray freezes the rows ordered by index, so the hit tests on each mouse
                    // move read an array instead of walking the visual tree; the loading and
                    // unloading handlers reset it.
                    _cachedRows = (from r in _dataGrid.GetVisualDescendentsOfType<DataGridRow>()
                                   orderby r.GetIndex()
                                   select r).ToArray();
                }

                return _cachedRows;
            }
        }

        private ListBoxItem GetPhraseItemFromPoint(Point point)
        {
            // Searches only inside the grid and returns the first ListBoxItem found at the point,
            // or null.
            var uiElements = VisualTreeHelper.FindElementsInHostCoordinates(point, _dataGrid);
            return (ListBoxItem)uiElements.FirstOrDefault(element => (element is ListBoxItem));
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;

            // IsChecked is nullable; comparing it with true turns an indeterminate state into
            // collapsing the row.
            SetRowDetailsVisibility(button.GetVisualAncestorOfType<DataGridRow>(), (bool)(button.IsChecked == true));
        }

        private void SetRowDetailsVisibility(DataGridRow row, bool visible)
        {
            if (visible)
            {
                // Expanding the row that is already expanded does nothing, so repeated Drag calls
                // over one row stay cheap.
                if (row == _expandedRow)
                    return;

                row.DetailsVisibility = Visibility.Visible;

                // The toggle is found by the name "detailsExpandButton"; First throws if the row
                // has no such button.
                var expandButton = (ToggleButton)(from decendent in row.GetVisualDescendants()
                                                  let button = decendent as ToggleButton
                                                  where button != null && button.Name == "detailsExpandButton"
                                                  select button).First();

                expandButton.IsChecked = true;

                // Shrink previously expanded row
                if (_expandedRow != null)
                {
                    _expandedRow.DetailsVisibility = Visibility.Collapsed;

                    var tglButton = (ToggleButton)(from decendent in _expandedRow.GetVisualDescendants()
                                                   let button = decendent as ToggleButton
                                                   where button != null && button.Name == "detailsExpandButton"
                                                   select button).First();
                    tglButton.IsChecked = false;
                }

                // After a new row is expanded, at most one row shows its details, and its toggle
                // is checked while the previous one is unchecked.
                _expandedRow = row;
            }
            else
            {
                var expandButton = (ToggleButton)(from decendent in row.GetVisualDescendants()
                                                  let button = decendent as ToggleButton
                                                  where button != null && button.Name == "detailsExpandButton"
                                                  select button).First();
                expandButton.IsChecked = false;

                row.DetailsVisibility = Visibility.Collapsed;
                // Collapsing any row clears the record of which row is expanded.
                _expandedRow = null;
            }
        }

        void artistAutoCompleteBox_Loaded(object sender, RoutedEventArgs e)
        {
            AutoCompleteBox box = (AutoCompleteBox)sender;
            box.ItemsSource = PatchAutoCompleteManager.Instance.ArtistList;
            // The Enter and Escape handling is attached to the box's inner TextBox when the box
            // loads, and detached when the box loses focus.
            WireAutoCompleteTextBoxKeyDownHandler(box);
        }

        void autoCompleteBox_LostFocus(object sender, RoutedEventArgs e)
        {
            AutoCompleteBox box = (AutoCompleteBox)sender;
            UnwireAutoCompleteTextBoxKeyDownHandler(box);
        }

        void tagsAutoCompleteBox_Loaded(object sender, RoutedEventArgs e)
        {
            AutoCompleteBox box = (AutoCompleteBox)sender;
            box.ItemsSource = PatchAutoCompleteManager.Instance.TagsList;
            box.TextFilter = tagsAutoCompleteBox_Filter;
            WireAutoCompleteTextBoxKeyDownHandler(box);
        }

        bool tagsAutoCompleteBox_Filter(string search, string text)
        {
            // Each comma-separated part of the search is trimmed and matched case-sensitively as a
            // substring; example: "rock, blu" matches "blues"; a trailing comma gives an empty
            // tag, which every text contains.
            var tags = search.Split(',');

            return tags.Any(tag => text.Contains(tag.Trim()));
        }

        void WireAutoCompleteTextBoxKeyDownHandler(AutoCompleteBox autoCompleteBox)
        {
            // Takes the first TextBox among the box's visual descendants, so the box's template
            // must already be applied.
            var autoCompleteTextBox = (TextBox)autoCompleteBox.
                GetVisualDescendants().
                First(element => ((element as TextBox) != null));

            autoCompleteTextBox.KeyDown += autoCompleteTextBox_KeyDown;
        }
        void UnwireAutoCompleteTextBoxKeyDownHandler(AutoCompleteBox autoCompleteBox)
        {
            var autoCompleteTextBox = (TextBox)autoCompleteBox.
                GetVisualDescendants().
                First(element => ((element as TextBox) != null));

            autoCompleteTextBox.KeyDown -= autoCompleteTextBox_KeyDown;
        }



        void autoCompleteTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            var textBox = (TextBox)sender;

            // The TextBox's DataContext must be an IPatch, or this cast throws.
            var dataContext = (IPatch)textBox.DataContext;
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // The ancestor box's name decides whether the typed text is written to Artist or
                // to TagsAsString.
                if (textBox.GetVisualAncestorOfType<AutoCompleteBox>().Name == "artistAutoCompleteBox")
                    dataContext.Artist = textBox.Text;
                else if (textBox.GetVisualAncestorOfType<AutoCompleteBox>().Name == "tagsAutoCompleteBox")
                    dataContext.TagsAsString = textBox.Text;

                _dataGrid.CommitEdit();

                //Go to next row 
                if (_dataGrid.SelectedIndex < ((ListCollectionView)_dataGrid.ItemsSource).Count - 1)
                    _dataGrid.SelectedIndex++;
            }

            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape discards the edit; other keys pass through unchanged.
                _dataGrid.CancelEdit();
            }
        }

        void LayoutUpdatedHandler(object sender, EventArgs e)
        {
            // Runs on every layout pass, so unregistering can repeat while the panel stays
            // detached.
            if (this.Parent == null)
            {
                DragDropManager.UnregisterDragSource(this);
                DragDropManager.UnregisterDropTarget(this);
            }
        }

        void playButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var patch = (PatchViewModel)button.DataContext;

            // While the media is active it is stopped and rewound; if the clicked patch was the
            // one playing, the click only stops it, otherwise the clicked patch starts next.
            if (PlaybackMediaElement.CurrentState != MediaElementState.Stopped && PlaybackMediaElement.CurrentState != MediaElementState.Closed)
            {
                bool wasPlaying = patch.IsPlaying;

                PlaybackMediaElement.Stop();
                PlaybackMediaElement.Position = TimeSpan.Zero;

                if (wasPlaying)
                    return;
            }

            patch.Play(PlaybackMediaElement);
        }

        static void _playbackMediaElement_CurrentStateChanged(ContentsListPanel instance, object sender, RoutedEventArgs e)
        {
            // Lets bindings read "TransportImage" again whenever the media element's state
            // changes.
            if (instance.PropertyChanged != null)
                instance.PropertyChanged(instance, new PropertyChangedEventArgs("TransportImage"));
        }

        void RandomNameButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var patch = (PatchViewModel)button.DataContext;
            // Overwrites the clicked row's patch name with a new random one.
            patch.Name = PatchContainerViewModel.GetRandomPatchName();
        }

        void StopModeLabel_Loaded(object sender, RoutedEventArgs e)
        {
            var label = (Control)sender;
            Binding binding = new Binding("StopModeVisibility");
            // These bindings use the panel's view model as their source rather than the element's
            // own DataContext; reading ViewModel throws if it is unset.
            binding.Source = this.ViewModel;
            label.SetBinding(Control.VisibilityProperty, binding);
        }

        void StopModeComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var cb = (Control)sender;
            Binding binding = new Binding("StopModeVisibility");
            binding.Source = this.ViewModel;
            cb.SetBinding(Control.VisibilityProperty, binding);
        }

        void ReverseCheckBox_Loaded(object sender, RoutedEventArgs e)
        {
            var cb = (Control)sender;
            Binding binding = new Binding("ReversePlaybackVisibility");
            binding.Source = this.ViewModel;
            cb.SetBinding(Control.VisibilityProperty, binding);
        }
        void _contextMenu_Opened(object sender, RoutedEventArgs e)
        {

        }

        void NameColumnTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            // Selecting all of the text on focus means typing replaces the whole name.
            textBox.SelectAll();
        }
    }
}
