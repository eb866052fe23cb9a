/*
 * Shows library nodes in a tree that is registered as both a drag source and a drop target, so a
 * JamList node can be dragged onto another list or a bank node to replace that container's items.
 * BeginDrag picks the hit TreeViewItem, and GetDragDropData exposes its JamList model under a
 * fixed format string. Drag then highlights valid targets, and Drop asks for confirmation before
 * calling CopyFromListAsync on the target. Renaming runs through each node's IsRenaming flag. A
 * click on an already-selected header while the panel has focus starts it, and Enter, Escape or
 * focus loss in the rename TextBox ends it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
	public sealed partial class LibraryTreePanel : UserControl, IDragSource, IDropTarget
	{
		public LibraryTreePanel()
		{
			InitializeComponent();
			// Registering in both roles lets the same control start a drag and accept one.
			DragDropManager.RegisterDragSource(this);
			DragDropManager.RegisterDropTarget(this);
		}

		/// <summary>
		/// Hit-tests the point against _treeView and returns the first TreeViewItem among the
		/// elements found there, or null when the point is over no item.
		/// </summary>
		private TreeViewItem GetTreeViewItemFromPoint(Point mousePoint)
		{
			return VisualTreeHelper.FindElementsInHostCoordinates(mousePoint, this._treeView)
			                       .FirstOrDefault(element => element is TreeViewItem)
				as TreeViewItem;
		}

		/// <summary>
		/// A TreeViewItem yields its DataContext and anything else is cast directly, so null input
		/// gives null and a non-node object throws InvalidCastException.
		/// </summary>
		private ITreeNode GetItemTreeNode(object item)
		{
			TreeViewItem treeViewItem = item as TreeViewItem;
			return treeViewItem != null ? (ITreeNode)treeViewItem.DataContext : (ITreeNode)item;
		}


		#region IDragSource Members

		/// <summary>
		/// Only a JamListTreeNode may be dragged; its item is returned in elements, and Move is the
		/// only effect offered.
		/// </summary>
		public DragDropEffects BeginDrag(Point startPoint, Point currentPoint, out FrameworkElement[] elements)
		{
			elements = null;
			var treeViewItem = GetTreeViewItemFromPoint(startPoint);
			if (treeViewItem == null || !(treeViewItem.DataContext is JamListTreeNode))
			{
				return DragDropEffects.None;
			}
			else
			{
				elements = new[] { treeViewItem };
				return DragDropEffects.Move;
			}
		}

		public void DragCanceled()
		{
		}

		/// <summary>
		/// Expects exactly one element, as BeginDrag supplies, and Drop relies on this format
		/// string. The model is returned only for Move, so any other effect gives null data.
		/// </summary>
		public object GetDragDropData(bool dropping, FrameworkElement[] draggedElements, DragDropEffects effect, out string format)
		{
			if (draggedElements == null)
			{
				throw new ArgumentNullException("draggedElements");
			}
			if (draggedElements.Length != 1)
			{
				throw new ArgumentException("draggedElements must contain a single item");
			}

			var listTreeNode = ((TreeViewItem)draggedElements[0]).DataContext as JamListTreeNode;
			if (listTreeNode == null)
			{
				throw new InvalidOperationException("Unexpected dropped item");
			}

			format = "Valvavel.Device.JamMan.JamList";
			return effect == DragDropEffects.Move ? listTreeNode.Model : null;
		}

		/// <summary>
		/// Accepts the drag only when the drop data is a JamList and the pointer is over an item.
		/// </summary>
		public DragDropEffects Drag(Point point, DragState state, DragDropEffects availableEffects)
		{
			var treeViewItem = GetTreeViewItemFromPoint(point);

			string format;
			var allowedDropList = DragDropManager.GetDropData(availableEffects, out format) as JamList;

			if (allowedDropList == null || treeViewItem == null)
			{
				DragHiliter.RemoveHilite(false);
				return DragDropEffects.None;
			}

			var listTreeNode = treeViewItem.DataContext as JamListTreeNode;
			var bankTreeNode = treeViewItem.DataContext as JamManBankTreeNode;
			// Valid targets are a different list or any bank node: dragging list A over list A
			// gives None, while over list B or a bank it gives Move with a highlight.
			if ((listTreeNode != null && listTreeNode.Model != allowedDropList) || bankTreeNode != null)
			{
				 DragHiliter.Hilite(this.LayoutRoot, treeViewItem);
				 return DragDropEffects.Move;
			}
			else
			{
				DragHiliter.RemoveHilite(false);
				return DragDropEffects.None;
			}
		}

		/// <summary>
		/// Only Copy or Move with JamList-format data proceeds, and the finally block clears the
		/// highlight on every return path, including the cancelled confirmation.
		/// </summary>
		public void Drop(Point point, DragDropEffects effect)
		{
			try
			{
				if (effect == DragDropEffects.Copy || effect == DragDropEffects.Move)
				{
					TreeViewItem treeViewItem = GetTreeViewItemFromPoint(point);
					string format;
					object data = DragDropManager.GetDropData(effect, out format);

					if (format == "Valvavel.Device.JamMan.JamList")
					{
						var target = treeViewItem.DataContext as IPatchContainerTreeNode;
						var sourceList = (IPatchContainer) data;
						string message = string.Format("Are you sure you want to replace the existing items in {0}?", target.Caption);
						var warningResult = MessageBox.Show(message, "Replace JamList", MessageBoxButton.OKCancel);
						if (warningResult == MessageBoxResult.Cancel)
						{
							return;
						}

						// The copy runs asynchronously; success needs no UI action here, and a
						// failure is shown in a message box with the formatted exception text.
						target.CopyFromListAsync(sourceList,
							() => 
							{
							},
							ex =>
							{
								MessageBox.Show(ex.FormatExceptionMessage("An error occurred during copying: "), "Copy Failed", MessageBoxButton.OK);
							});
					}
				}
			}
			finally
			{
				DragHiliter.RemoveHilite(true);
			}
		}


		#endregion

		/// <summary>
		/// The tree's selection may be a TreeViewItem, whose DataContext is the node, or the bound
		/// node itself. On set, non-selectable nodes are rejected. A top-level TreeViewItem bound
		/// to the node is selected directly; otherwise SelectItem must succeed. Cast and
		/// SingleOrDefault throw if Items holds a non-TreeViewItem or more than one match.
		/// </summary>
		public ITreeNode SelectedItem
		{
			get
			{
				var treeViewItem = this._treeView.SelectedItem as TreeViewItem;
				return treeViewItem != null
					? treeViewItem.DataContext as ITreeNode
					: this._treeView.SelectedItem as ITreeNode;
			}

			set
			{
				if (!value.IsSelectable)
				{
					throw new InvalidOperationException("The item is not selectable");
				}

				TreeViewItem scalarTreeViewItem = _treeView.Items.Cast<TreeViewItem>().SingleOrDefault(item => item.DataContext == value);
				if (scalarTreeViewItem != null)
				{
					scalarTreeViewItem.IsSelected = true;
				}
				else if (!this._treeView.SelectItem(value))
				{
					throw new ArgumentException("The item could not be selected");
				}
			}
		}

		public event EventHandler<TreeViewItemEventArgs> ItemDoubleClick;

		public event EventHandler SelectedItemChanged;

		internal void OnItemDoubleClick(TreeViewItem item)
		{
			if (ItemDoubleClick != null)
			{
				ItemDoubleClick(this, new TreeViewItemEventArgs(item));
			}
		}

		/// <summary>
		/// Undoes selection of the JamLists header at once, so that item never stays selected.
		/// </summary>
		private void _jamListsItem_Selected(object sender, RoutedEventArgs e)
		{
			this._jamListsItem.IsSelected = false;
		}

		/// <summary>
		/// Null new values are ignored. A non-selectable node sends the selection back to
		/// _libraryItem, which raises this handler again, so listeners only hear about selectable
		/// nodes.
		/// </summary>
		private void _treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			var oldItem = GetItemTreeNode(e.OldValue);
			var newItem = GetItemTreeNode(e.NewValue);

			if (newItem == null)
			{
				return;
			}

			if (!newItem.IsSelectable)
			{
				this._treeView.SelectItem(this._libraryItem);
			}
			else
			{
				if (SelectedItemChanged != null)
				{
					SelectedItemChanged(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// A TextBox outside any ITreeNode is hidden. Otherwise, each layout pass detaches the key
		/// and lost-focus handlers while the box is collapsed, and requests focus while it is
		/// visible.
		/// </summary>
		private void treeViewItemTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			var textBoxLoaded = (TextBox)sender;
			var dataContext = textBoxLoaded.DataContext as ITreeNode;
			if (dataContext != null)
			{
				// GotFocus events seem to be losing their way when these TextBoxes are displayed.
				// We'll just handle the LayoutUpdated event for now.
				textBoxLoaded.LayoutUpdated += (sender2, e2) => {
					if (textBoxLoaded.Visibility == Visibility.Collapsed)
					{
						textBoxLoaded.KeyDown -= this.treeViewItemTextBox_KeyDown;
						textBoxLoaded.LostFocus -= this.treeViewItemTextBox_LostFocus;
					}
					else
					{
						// Removing before adding keeps a single GotFocus subscription across
						// repeated layout passes.
						textBoxLoaded.GotFocus -= this.treeViewItemTextBox_GotFocus;
						textBoxLoaded.GotFocus += this.treeViewItemTextBox_GotFocus;
						textBoxLoaded.Focus();
					}
				};
			}
			else
			{
				textBoxLoaded.Visibility = Visibility.Collapsed;
			}
			return;
		}

		/// <summary>
		/// Key and lost-focus handlers live only while the box has focus, and SelectAll lets typing
		/// replace the whole name.
		/// </summary>
		private void treeViewItemTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			var senderAsTextBox = (TextBox)sender;
			senderAsTextBox.KeyDown += new KeyEventHandler(this.treeViewItemTextBox_KeyDown);
			senderAsTextBox.LostFocus += new RoutedEventHandler(this.treeViewItemTextBox_LostFocus);
			senderAsTextBox.SelectAll();
		}

		/// <summary>
		/// Handled stops Enter and Escape from bubbling to ancestors such as the tree.
		/// </summary>
		private void treeViewItemTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				this.CommitTreeViewItemNameEdit((TextBox)sender);
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				this.CancelTreeViewItemNameEdit((TextBox)sender);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Detaches first, then commits, so clicking away keeps the typed name.
		/// </summary>
		private void treeViewItemTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			var senderAsTextBox = (TextBox)sender;
			senderAsTextBox.KeyDown -= new KeyEventHandler(this.treeViewItemTextBox_KeyDown);
			senderAsTextBox.LostFocus -= new RoutedEventHandler(this.treeViewItemTextBox_LostFocus);
			this.CommitTreeViewItemNameEdit(senderAsTextBox);
		}

		/// <summary>
		/// Writes the text as the new Name, then clears IsRenaming; a DataContext that is not a
		/// node leaves everything unchanged.
		/// </summary>
		private void CommitTreeViewItemNameEdit(TextBox labelEditTextBox)
		{
			var dataContext = labelEditTextBox.DataContext as ITreeNode;
			if (dataContext == null)
			{
				return;
			}

			dataContext.Name = labelEditTextBox.Text;
			((ITreeNode)labelEditTextBox.DataContext).IsRenaming = false;
		}

		private void CancelTreeViewItemNameEdit(TextBox labelEditTextBox)
		{
			((ITreeNode)labelEditTextBox.DataContext).IsRenaming = false;
		}

		/// <summary>
		/// Each header button gets two handlers. A left press on an already-selected item while the
		/// panel has focus starts renaming a renamable container, so the second click renames. A
		/// double click raises ItemDoubleClick for the enclosing item.
		/// </summary>
		private void Header_Loaded(object sender, RoutedEventArgs e)
		{
			MouseButtonEventHandler closure0 = (s, args) =>
			{
				var item = ((Button)sender).GetVisualAncestorOfType<TreeViewItem>();
				if (item.IsSelected && _hasFocus)
				{
					var dataContext = item.DataContext as IPatchContainerTreeNode;
					if (dataContext != null && dataContext.IsRenamable)
					{
						dataContext.IsRenaming = true;
					}
				}
			};
			var headerButton = (TreeViewItemButton)sender;
			// handledEventsToo is true because a Button marks its own left mouse-down as handled.
			headerButton.AddHandler(MouseLeftButtonDownEvent, closure0, true);
			headerButton.LeftMouseButtonDoubleClick += (s, args) =>
			{
				var item = ((Button)sender).GetVisualAncestorOfType<TreeViewItem>();
				this.OnItemDoubleClick(item);
			};
		}

		/// <summary>
		/// Set by the focus overrides below, which see focus moving anywhere inside the panel. It
		/// keeps the first click into the panel from starting a rename.
		/// </summary>
		private bool _hasFocus;

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			_hasFocus = true;
			base.OnGotFocus(e);
		}

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			_hasFocus = false;
			base.OnLostFocus(e);
		}

		/// <summary>
		/// GetPosition(null) gives root coordinates, which are used for both the hit test and the
		/// menu offsets. A click off any item opens no menu.
		/// </summary>
		private void _treeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			_treeView.Focus();
			var mousePoint = e.GetPosition(null);

			var item = GetTreeViewItemFromPoint(mousePoint);
			if (item == null)
			{
				return;
			}
			item.IsSelected = true;

			// Create a context menu
			var contextMenu = new ContextMenu();

			// Add commands
			var addItem = new MenuItem();

			var renameCommand = AppCommands.GetCommand("InitiateRename");
			contextMenu.Items.AddCommandItem(renameCommand, "Graphics/Small/Rename.png");

			contextMenu.Items.AddCommandItem(AppCommands.Delete, "Graphics/Small/Delete.png");

			// Refreshed after selecting the item, so the Rename and Delete entries reflect the new
			// selection.
			CommandRouter.Instance.UpdateUiBindings();

			contextMenu.Style = (Style)Application.Current.Resources["ContextMenuStyle"];
			contextMenu.Foreground = (Brush)Application.Current.Resources["DefaultLabelBrush"];

			contextMenu.HorizontalOffset = mousePoint.X;
			contextMenu.VerticalOffset = mousePoint.Y;
			contextMenu.IsOpen = true;
		}
	}
}
