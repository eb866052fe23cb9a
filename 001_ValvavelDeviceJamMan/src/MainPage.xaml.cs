/*
 * Drives the main page of the library manager. The constructor creates a temp folder and, in that
 * folder's callback, loads the library. When the library has loaded, the page builds the
 * copy-to-device menus, attaches the tree panel and shows the selected patch container in the
 * primary pane. It then starts a dated update check. A change of tree selection drives the primary
 * pane, and a double-click opens the secondary pane, with the two view model fields and the
 * previous/current node pair shared between these paths. After every pane change
 * UpdateContentSplitOrientation lays out the grid again. A disconnect request from the host saves
 * the library, deletes the temp folder and shuts the host down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Windows.Browser;
using System.Windows.Media.Animation;
using System.Collections.Specialized;
using System.Reflection;
using System.ComponentModel;

using Divelements.SandRibbon;
using MenuItem = Divelements.SandRibbon.MenuItem;
using Toolbar = Divelements.SandRibbon.ToolBar;
using ToolTip = System.Windows.Controls.ToolTip;

using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;
using Valvavel.Device;
using Valvavel.Device.Greenglass;

namespace Valvavel.Device.JamMan
{
	#region MainPage Class
	
	public partial class MainPage : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Picks which content border OpenContentViewForTreeNode fills: Primary follows the tree
		/// selection, Secondary is opened by a double-click and has a close button.
		/// </summary>
		private enum ContentViewPane
		{
			Primary,
			Secondary
		}

		/// <summary>
		/// Passed to the host's LaunchProcessAsync by _help_Activate.
		/// </summary>
		private const string helpUrl = "http://help.example/webhelp/jammanager/JamManager_Help.htm";

		// constants
		const double splitterSize = 6;
        #region Fields (6) 

		/// <summary>
		/// Assigned inside the CreateTempFolder success callback, not directly in the constructor;
		/// the members that use it assume that callback has already run.
		/// </summary>
		LibraryViewModel _librarian = null;
		
		/// <summary>
		/// Node that was current before the last change to a container selection; a secondary open
		/// restores it to the primary pane, because the first click of a double-click has usually
		/// just made the clicked node current.
		/// </summary>
		IPatchContainerTreeNode _previousPatchListTreeNode = null;
		/// <summary>
		/// Container node last selected in the tree, which is the one the primary pane is asked to
		/// show.
		/// </summary>
		IPatchContainerTreeNode _currentPatchListTreeNode = null;

		// member data
        PatchContainerViewModel _primaryPatchesViewModel;
        /// <summary>
        /// Null whenever the secondary pane is closed; UpdateContentSplitOrientation collapses the
        /// splitter and the second pane based on this null.
        /// </summary>
        PatchContainerViewModel _secondaryPatchesViewModel;
        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Only wires things up here; the pane contents and device menus appear later, in the
        /// LibraryLoaded handler.
        /// </summary>
        public MainPage()
		{
			InitializeComponent();

			AllowDrop = true;

            // Holding Shift while the page is constructed opts into prerelease updates for
            // BeginApplicationUpdateCheck; nothing here resets the flag to false.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                AppSettings.Instance.UsePrereleaseUpdates = true;
            }

			// disable back stack for this app
			CommandRouter.Instance.ActionHistory.MaximumActionCount = 1;

			// prevent context menus for root
			MouseRightButtonDown += (s, e) => {e.Handled = true;};

			// load app settings and local library db
			try
			{
				// Library loading waits on the temp folder's success callback; the surrounding
				// catch only covers exceptions raised while this call itself is running.
				AppSettings.Instance.CreateTempFolder(()=>{
					
					// create & load the librarian
                    _librarian = LibraryViewModel.Instance;
					// Order matters: menus follow device adds and removes, the tree panel becomes
					// the library's view, both nodes are seeded so a first secondary open has a
					// node to restore, the primary pane opens, and only then does the update check
					// start.
					_librarian.LibraryLoaded += (sender, args) => 
						{
							_librarian.DevicesRoot.Devices.CollectionChanged += (s, e)=>UpdateDeviceMenus();
							
							UpdateDeviceMenus();
							_librarian.View = _treePanel;
							
						    // The cast requires the selected node, or the local library when
						    // nothing is selected, to be a patch container node.
						    _previousPatchListTreeNode = _currentPatchListTreeNode = (IPatchContainerTreeNode) (_librarian.SelectedNode ?? _librarian.LocalLibrary);
						    
							OpenContentViewForTreeNode(_currentPatchListTreeNode, ContentViewPane.Primary);
				
							// true makes the check respect the stored next-check date.
							BeginApplicationUpdateCheck(true);
						};
				},
					(ex)=>{throw ex;}	// crash
				);
				
				
				// setup navigation
                _treePanel.SelectedItemChanged += new EventHandler(_treePanel_SelectedItemChanged);
                // Double-click is the only path that opens the secondary pane.
                _treePanel.ItemDoubleClick += new EventHandler<TreeViewItemEventArgs>(_treePanel_ItemDoubleClick);
				
			}
			catch (Exception ex)
			{
			    string message = ex.FormatExceptionMessage("The library database could not be loaded");
				
				MessageBox.Show(message, "Load Failed", MessageBoxButton.OK);
			}

			// Captured by the disconnect handler below, so it persists across events and keeps the
			// non-re-entrant DoShutdown from running twice; a disabled page ignores disconnect
			// requests altogether.
			bool shuttingDown = false;


			// handle disconnect messages
            DesktopIntegrationManager.Instance.HostEndPoint.WantsToDisconnect += (sender, args) =>
                                                          {
                                                              if (!shuttingDown && IsEnabled)
                                                              {
                                                                  shuttingDown = true;
                                                                  DoShutdown();
                                                              }
                                                          };
			
			// handle app exit 
			Application.Current.Exit += new EventHandler(Application_Exit);
			
			// Lets XAML bindings reach SearchHintVisibility, CanSyncToLibrary and CanCopyToDevice,
			// which OnPropertyChanged refreshes by name.
			DataContext = this;
            // HostReady is sent from Loaded, so the host is told only once the visual tree exists.
            Loaded += MainPage_Loaded;
		}
        #endregion Constructors 

        #region Properties (2) 

        /// <summary>
        /// Makes this page the root for command routing first, then sends HostReady with argument
        /// 0; success does nothing and the failure callback rethrows.
        /// </summary>
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // route global commands to this form from children first
            CommandRouter.Instance.RootVisual = this;

            DesktopIntegrationManager.Instance.HostEndPoint.SendCommandAsync(CommandID.HostReady,
                                                                             0,
                                                                             () => { },
                                                                             ex => { throw ex; },
                                                                             Deployment.Current.Dispatcher);
        }
        #endregion Properties 

        #region Methods (35) 

        // Private Methods (30) 

		/// <summary>
		/// This method is called when the user wants to disconnect the host.
		/// It attempts to save the local library and then send a disconnect event.
		/// This function is not re-entrant.
		/// </summary>
		private void DoShutdown()
		{
			// stop audio of (high risk of crash otherwise)
			_mediaElement.Stop();
			
			// Shutdown is requested on both the success and the failure callback of the folder
			// delete, so a delete error never blocks exit.
			Action deleteTempAndShutdown = () =>
			{
				AppSettings.Instance.DeleteTempFolder(
					() => DesktopIntegrationManager.Instance.HostEndPoint.ShutdownAsync(),
					(ex) => DesktopIntegrationManager.Instance.HostEndPoint.ShutdownAsync()
				);
			};
			
			// With no local library there is nothing to save, so the code goes straight to
			// cleanup.
			if (_librarian.LocalLibrary == null)
			{
				deleteTempAndShutdown();
				return;
			}
			
			// If the save fails, the user sees the error and the host is shut down without the
			// temp folder being deleted.
			_librarian.SaveLocalLibraryAsync(false,
				() => deleteTempAndShutdown(),
				// save failed
				(ex) => 
					{
						MessageBox.Show("A failure occurred while attempting to save the library database. " + ex.ToString(), "Save Failed", MessageBoxButton.OK);
						DesktopIntegrationManager.Instance.HostEndPoint.ShutdownAsync();
					}
			);
		}	
		
		/// <summary>
		/// Ignores nodes that are not patch containers. For Primary, the node's model is either
		/// moved over from the secondary pane, left alone if it is already shown, or given a fresh
		/// view. For Secondary, the previous node goes back into primary and the clicked node gets
		/// a new view with a close button.
		/// </summary>
		void OpenContentViewForTreeNode(ITreeNode node, ContentViewPane targetPane)
		{
			var patchContainerNode = node as IPatchContainerTreeNode;
			
			if (patchContainerNode == null)
				return;
			
			if (targetPane == ContentViewPane.Primary)
			{
				// Used here only for an identity check against the two shown models; a null result
				// falls through to the else branch, which asks again with true.
				PatchContainerViewModel newModel = patchContainerNode.GetPatchListViewModel(false);
				
				// if this node is equal to secondary content
				// swap the contents
				if (newModel != null && newModel == _secondaryPatchesViewModel)
				{
					// sanity check
					if (_secondaryPatchesViewModel.View != _secondaryContentBorder.Child)
					{
						// The secondary model's view must be the child of the secondary border, or
						// the swap below would leave view and border out of sync.
						throw new InvalidOperationException();
					}
					
					// swap the contents of the two
					if (_primaryPatchesViewModel != null)
					{
						_primaryPatchesViewModel.View = null;
					}
					// The view moves to a pane without a close button, so its close subscription
					// is dropped before the move.
					_secondaryPatchesViewModel.View.CloseRequested -= new EventHandler(SecondaryContentView_CloseRequested);
					// The border releases the view first, since an element can have only one
					// parent before it is set as the primary border's child.
					_secondaryContentBorder.Child = null;
					
					// The secondary model keeps its existing view and becomes primary; the null
					// secondary then makes the layout collapse the second pane.
					_primaryPatchesViewModel = _secondaryPatchesViewModel;
					_secondaryPatchesViewModel = null;
				}
				else if (newModel != null && newModel == _primaryPatchesViewModel)
				{
					// already shown, nothing to do
					return;
				}
				else
				{
					// The outgoing model's view is detached so that only one model ever points at
					// the primary border.
					if (_primaryPatchesViewModel != null)
					{
						_primaryPatchesViewModel.View = null;
					}
					
					// open the content view
					var view = new ContentsListPanel();
					// Every panel shares the page's single media element, which is why DoShutdown
					// can stop all playback with one call.
					view.PlaybackMediaElement = _mediaElement;
					_primaryPatchesViewModel = patchContainerNode.GetPatchListViewModel(true);
					_primaryPatchesViewModel.View = view;
				}
				
				// close button not relevant in this mode

				_primaryPatchesViewModel.View.HasCloseButton = false;
				// Setting the selection can raise SelectedItemChanged, which calls back in for the
				// same node; if the node returns the same model, that call ends at the
				// already-shown check.
				_primaryContentBorder.Child = _primaryPatchesViewModel.View;
				
				// force this node into selection since it has to be visible to display in this fashion
				_treePanel.SelectedItem = node;
			}
			else /* targetPane == ContentViewPane.Secondary */
			{
				// Double-clicking the node remembered as previous does nothing.
				if (patchContainerNode == _previousPatchListTreeNode)
					return;
					
				// open closes primary
				if (_previousPatchListTreeNode  != null)
				{
					OpenContentViewForTreeNode(_previousPatchListTreeNode, ContentViewPane.Primary);
				}
				
				if (_secondaryPatchesViewModel != null)
				{
					// The old secondary view is unsubscribed and detached before it is replaced,
					// so its close button can no longer reach this page.
					_secondaryPatchesViewModel.View.CloseRequested -= new EventHandler(SecondaryContentView_CloseRequested);
					_secondaryPatchesViewModel.View = null;
				}
				
				// open the content view
				_secondaryPatchesViewModel = patchContainerNode.GetPatchListViewModel(true);
				// The clicked node's model must have no view; a model still shown in primary would
				// fail here.
				if (_secondaryPatchesViewModel.View != null)
				{
					throw new InvalidOperationException();
				}
                var view = new ContentsListPanel();
				view.PlaybackMediaElement = _mediaElement;
				_secondaryPatchesViewModel.View = view;
				
				// close button relevant
				_secondaryPatchesViewModel.View.HasCloseButton = true;
				
				// Every other path unsubscribes before it drops the view, so each secondary view
				// holds at most one subscription.
				_secondaryPatchesViewModel.View.CloseRequested +=  new EventHandler(SecondaryContentView_CloseRequested);
				_secondaryContentBorder.Child = _secondaryPatchesViewModel.View;
			}

			// Reached only after a pane changes; the early returns above leave the layout as it
			// is.
			UpdateContentSplitOrientation();
		}
		
		/// <summary>
		/// Exposes the shared player that every content panel is given.
		/// </summary>
		public MediaElement PlaybackMediaElement
		{
			get{ return _mediaElement; }
		}
		
		
		/// <summary>
		/// Undoes the secondary setup in reverse order and then focuses the primary view, which it
		/// assumes exists.
		/// </summary>
		void SecondaryContentView_CloseRequested(object sender, EventArgs e)
		{
			_secondaryContentBorder.Child = null;
			_secondaryPatchesViewModel.View.CloseRequested -= new EventHandler(SecondaryContentView_CloseRequested);
			_secondaryPatchesViewModel.View = null;
			_secondaryPatchesViewModel = null;
			_primaryPatchesViewModel.View.Focus();
			UpdateContentSplitOrientation();
		}

		/// <summary>
		/// With horizontal checked, the panes sit in columns 0 and 2 with the splitter in column 1,
		/// each spanning three rows. Otherwise they stack in rows 0 and 2 with the splitter in row
		/// 1, each spanning three columns. The splitter is 6 thick along the split axis and NaN,
		/// meaning auto size, across it.
		/// </summary>
		void UpdateContentSplitOrientation()
		{
			// .Value requires the radio button not to be in the indeterminate (null) state.
			if (_horizontalStackRadioBtn.IsChecked.Value)
			{
				_contentPanesSplitter.Width = splitterSize;
				_contentPanesSplitter.Height = Double.NaN;
				
				Grid.SetColumn(_primaryContentBorder, 0);
				Grid.SetColumn(_contentPanesSplitter, 1);
				Grid.SetColumn(_secondaryContentBorder, 2);
				
				Grid.SetColumnSpan(_primaryContentBorder, 1);
				Grid.SetColumnSpan(_contentPanesSplitter, 1);
				Grid.SetColumnSpan(_secondaryContentBorder, 1);
				
				Grid.SetRow(_primaryContentBorder, 0);
				Grid.SetRow(_contentPanesSplitter, 0);
				Grid.SetRow(_secondaryContentBorder, 0);
				
				Grid.SetRowSpan(_primaryContentBorder, 3);
				Grid.SetRowSpan(_contentPanesSplitter, 3);
				Grid.SetRowSpan(_secondaryContentBorder, 3);

				if (_secondaryPatchesViewModel == null)
				{
					// hide secondary
					_contentSplitterGrid.ColumnDefinitions[1].Width = new GridLength(0);
					// A MaxWidth of 0 collapses the secondary column whatever its defined width;
					// the radio buttons hide because orientation only matters with two panes.
					_contentSplitterGrid.ColumnDefinitions[2].MaxWidth = 0;
					_horizontalStackRadioBtn.Visibility = _verticalStackRadioBtn.Visibility = Visibility.Collapsed;
				}
				else
				{
					// show secondary
					_contentSplitterGrid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Auto);
					// Lifting the cap lets the column take its defined width again.
					_contentSplitterGrid.ColumnDefinitions[2].MaxWidth = Double.PositiveInfinity;
					
					_horizontalStackRadioBtn.Visibility = _verticalStackRadioBtn.Visibility = Visibility.Visible;
				}
			}
			else
			{
				_contentPanesSplitter.Width = Double.NaN;
				_contentPanesSplitter.Height = splitterSize;
				
				Grid.SetColumn(_primaryContentBorder, 0);
				Grid.SetColumn(_contentPanesSplitter, 0);
				Grid.SetColumn(_secondaryContentBorder, 0);
				
				Grid.SetColumnSpan(_primaryContentBorder, 3);
				Grid.SetColumnSpan(_contentPanesSplitter, 3);
				Grid.SetColumnSpan(_secondaryContentBorder, 3);
				
				Grid.SetRow(_primaryContentBorder, 0);
				Grid.SetRow(_contentPanesSplitter, 1);
				Grid.SetRow(_secondaryContentBorder, 2);
				
				Grid.SetRowSpan(_primaryContentBorder, 1);
				Grid.SetRowSpan(_contentPanesSplitter, 1);
				Grid.SetRowSpan(_secondaryContentBorder, 1);

				if (_secondaryPatchesViewModel == null)
				{
					// hide secondary
					_contentSplitterGrid.RowDefinitions[1].Height = new GridLength(0);
					// Same collapse as the column case, applied to the row track.
					_contentSplitterGrid.RowDefinitions[2].MaxHeight = 0;
					_horizontalStackRadioBtn.Visibility = _verticalStackRadioBtn.Visibility = Visibility.Collapsed;
				}
				else
				{
					// show secondary
					_contentSplitterGrid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Auto);
					_contentSplitterGrid.RowDefinitions[2].MaxHeight = Double.PositiveInfinity;
					
					_horizontalStackRadioBtn.Visibility = _verticalStackRadioBtn.Visibility = Visibility.Visible;
				}

			}
		}

		void Application_Exit(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// This function handles a change of the selected tree node.
		/// </summary>
        void _treePanel_SelectedItemChanged(object sender, EventArgs e)
        {
			// Only container nodes move the previous/current pair; selecting any other node leaves
			// the panes as they are but still refreshes the two command properties.
			if (_treePanel.SelectedItem as IPatchContainerTreeNode != null)
			{
				_previousPatchListTreeNode = _currentPatchListTreeNode;
				_currentPatchListTreeNode = _treePanel.SelectedItem as IPatchContainerTreeNode;
			}
			
			// update sync command
			OnPropertyChanged("CanSyncToLibrary");
			OnPropertyChanged("CanCopyToDevice");
			
			// Reopening the current node when it is already shown returns early without relayout.
			OpenContentViewForTreeNode(_currentPatchListTreeNode, ContentViewPane.Primary);
        }
        
        void _treePanel_ItemDoubleClick(object sender, TreeViewItemEventArgs e)
        {
        	OpenContentViewForTreeNode(e.Item.DataContext as ITreeNode, ContentViewPane.Secondary);
		}
        
        /// <summary>
        /// Checked can be raised while the XAML is still loading, before the named field is set;
        /// the null check skips layout until then.
        /// </summary>
        void StackOrientationRadioBtn_Checked(object sender, RoutedEventArgs e)
        {
        	if (_horizontalStackRadioBtn != null)
	        {
	        	UpdateContentSplitOrientation();
        	}
        }
        
        void _searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        	// The filter goes to both panes and assumes a primary model exists; the hint binding
        	// is then refreshed.
        	this._primaryPatchesViewModel.PatchFilter = _searchTextBox.Text;
        	
        	if (this._secondaryPatchesViewModel != null)
        	{
        		this._secondaryPatchesViewModel.PatchFilter = _searchTextBox.Text;
        	}
        	
        	OnPropertyChanged("SearchHintVisibility");
		}
        
        void addToLibrary_Activate(object sender, Divelements.SandRibbon.ActivateEventArgs e)
		{
			InitateSyncToLibrary();			
		}
        
        /// <summary>
        /// Builds a sync model from the selected bank's model and the local library. The dialog
        /// does not block, so the sync runs in the Closed handler and only on a true result. A
        /// successful sync is followed by a library save, and each failure is shown to the user.
        /// </summary>
        public void InitateSyncToLibrary()
		{
			// show the sync dialog
			var treeNode = _treePanel.SelectedItem as JamManBankTreeNode;
			var viewModel = new SyncViewModel(treeNode.ModelAsJamManBank, _librarian.LocalLibrary.ModelAsLibrary);
			
			var dlg = new SyncDialog();
			dlg.ViewModel = viewModel;
			dlg.Closed += (sender_, e_) => 
			{
				var theDialog = (SyncDialog) sender_;
				
				// DialogResult is nullable; .Value requires the dialog to have set it.
				if (theDialog.DialogResult.Value)
				{
					viewModel.SyncJamManBankToLibraryAsync(
						() =>
						{
							
							_librarian.SaveLocalLibraryAsync(false, () => {},
							(ex) => MessageBox.Show(ex.FormatExceptionMessage("Unable to save library"), "Save Failed", MessageBoxButton.OK));
						},
						(ex) => MessageBox.Show(ex.FormatExceptionMessage("Sync to library was unsuccessful."), "Sync Failed", MessageBoxButton.OK)
					);
				}
			};
			
			dlg.Show();
		}

		/// <summary>
		/// Sets the progress bar range to the duration of the opened media.
		/// </summary>
		void _mediaElement_MediaOpened(object sender, RoutedEventArgs e)
		{
			// update progress bar with duration
			_mediaProgressBar.Maximum = _mediaElement.NaturalDuration.TimeSpan.TotalSeconds;
		}
		
		/// <summary>
		/// Seeks by the click's fraction of the bar's width. Example: width 200 and a click at X=50
		/// give 0.25, so an 80 s clip seeks to 20 s.
		/// </summary>
		void _mediaProgressBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var pos = e.GetPosition(_mediaProgressBar);
			
			double percent = pos.X / _mediaProgressBar.ActualWidth;
			
			// seek by percentage
			_mediaElement.Position = new TimeSpan((long) (_mediaElement.NaturalDuration.TimeSpan.Ticks * percent));
		}
		
		/// <summary>
		/// Focuses the HTML body after attaching the handler so browser key events reach it.
		/// </summary>
		private void InstallAltKeyHandler()
		{
			// install winform alt key handler
			HtmlPage.Document.Body.AttachEvent("onkeydown", OnHtmlDocKeyDown); 
			HtmlPage.Document.Body.Focus();
		}
		
		// block system alt key behavior
		void OnHtmlDocKeyDown(object sender, HtmlEventArgs e) { 
			// Alt key downs are cancelled and stopped so the browser's own Alt handling does not
			// run.
			if (e.AltKey) {
				e.PreventDefault(); 
				e.StopPropagation(); 
			} 
		} 

        #endregion Methods 
        

        /// <summary>
        /// The hint is visible only while the search text is empty; TextChanged raises the change
        /// notification.
        /// </summary>
        public Visibility SearchHintVisibility
		{
			get
			{
				if (_searchTextBox.Text.Length == 0)
					return Visibility.Visible;
					
				return Visibility.Collapsed;
			}
		}
		
		#region INotifyPropertyChanged Interface
		
		// notify when our public properties change, so they can bind us
		
		protected void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		#endregion

		
		#region Devices Menu
        /// <summary>
        /// Rebuilds the copy-target menu from scratch. It runs when the device collection changes
        /// and when any device's bank collection changes.
        /// </summary>
        void UpdateDeviceMenus()
        {
        	// destroy all children
        	_copyTargetDeviceMenu.Items.Clear();
        	
        	// First throws if no merged dictionary has this source, so each rebuild requires that
        	// theme dictionary to be merged.
        	Application.Current.Resources.MergedDictionaries.First(r=>r.Source.OriginalString == "Themes/Toolbar.xaml");
			
			foreach (JamManDeviceTreeNode device in _librarian.DevicesRoot.Devices)
			{
				// update when device loops change (adds/removes)
				// unregister first so we don't double register
				device.PatchBanks.CollectionChanged -= PatchBanks_CollectionChanged;
				// Removing before adding keeps exactly one subscription per device across repeated
				// rebuilds.
				device.PatchBanks.CollectionChanged += PatchBanks_CollectionChanged;
				

				// make sure we have user banks on the device
				if (device.PatchBanks.Count != 0)
				{
					// create the device item
					var deviceMenuItem = new MenuItem()
					{
						Text = device.Caption,
						Tag = device
					};
					
					// Only devices with at least one bank get here; each device item hosts a popup
					// that holds a menu of its banks.
					var banksMenu = new Menu();
					var popup = new RibbonPopup();
					popup.Items.Add(banksMenu);
					// weird but important for all Sandrive stuff
					deviceMenuItem.Content = popup;
					
					// create all bank target items
					foreach (JamManBankTreeNode bank in device.PatchBanks)
					{
						// The bank node is stored in Tag, and CopyJamListTargetBankItem_Activate
						// reads it back from there.
						var bankItem = new MenuItem
						{
							Text = bank.Caption,
							Tag = bank
						};
						
						// add event handler
						bankItem.Activate += CopyJamListTargetBankItem_Activate;
						
						// add to banks menu
						banksMenu.Items.Add(bankItem);
					}
					
					// add to devices menu
					_copyTargetDeviceMenu.Items.Add(deviceMenuItem);
					
					// refresh bank targets ui
					_copyTargetDeviceMenu.ApplyTemplate();
				}
			}
			
		}

		public bool CanSyncToLibrary
		{
			get
			{
				// True only when a device or bank node is selected.
				return 	_treePanel.SelectedItem is JamManDeviceTreeNode ||
						_treePanel.SelectedItem is JamManBankTreeNode;
			}
		}
		
		public bool CanCopyToDevice
		{
			get
			{
				// True only for jam list nodes, matching the cast in the copy handler.
				return 	_treePanel.SelectedItem is JamListTreeNode;
			}
		}
		#endregion

        #region Commands
        private void CopyJamListTargetBankItem_Activate(object sender, ActivateEventArgs e)
		{
			// The target comes from the menu item's Tag; the source is the current tree selection,
			// which the cast requires to be a jam list.
			var targetBank = (JamManBankTreeNode) ((Control) sender).Tag;
			var sourceJamList = (JamListTreeNode) _treePanel.SelectedItem;
			
			CopyJamListToDevice(sourceJamList, targetBank);
		}
		
		private void CopyJamListToDevice(JamListTreeNode sourceJamList, JamManBankTreeNode targetBank)
		{
			// The copy goes through the source's patch list model; success does nothing and
			// failures are shown.
			sourceJamList.GetPatchListViewModel(true).CopyPatchesWithWarningAsync(targetBank.ModelAsJamManBank,
				() => {},
				(ex) =>
					{
						string message = ex.FormatExceptionMessage("Unable to copy loops.");
						MessageBox.Show(message, "Copy Failed", MessageBoxButton.OK);
					}
			);
		}
		#endregion
		
		void PatchBanks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Any bank add or remove triggers a full menu rebuild.
			UpdateDeviceMenus();
		}

		/// <summary>
		/// Show help by launching the web browser to the specified URL.
		/// </summary>
		private void _help_Activate(object sender, Divelements.SandRibbon.ActivateEventArgs e)
		{
			HostEndPoint hostEndPoint = DesktopIntegrationManager.Instance.HostEndPoint;
			
			// The launch result is ignored; only a failure is reported.
			hostEndPoint.LaunchProcessAsync(helpUrl, null, true, (x) => {},
				(ex) => MessageBox.Show(ex.FormatExceptionMessage("Unable to show help."), "Help Failed", MessageBoxButton.OK),
				Deployment.Current.Dispatcher);


		}
		
		private void _about_Activate(object sender, Divelements.SandRibbon.ActivateEventArgs e)
		{
			// The about dialog is given the devices root of the loaded library.
			var dialog = new AboutDialog(_librarian.DevicesRoot);
			dialog.Show();
		}

		/// <summary>
		/// Starts update check routine. With checkDate false the stored next-check date is not
		/// waited for, as the retry after a failed download does.
		/// </summary>
		public void BeginApplicationUpdateCheck(bool checkDate)
		{
			// cache once, we can't change this without restarting anyway
			HostEndPoint endPoint = DesktopIntegrationManager.Instance.HostEndPoint;

			// Skips the check while an update is in progress.
			if (AppSettings.Instance.IsUpdating)
				return;

			// check that we haven't already checked recently
			if (checkDate && DateTime.Now < AppSettings.Instance.GetNextUpdateCheckDate(endPoint))
				return;

		    // The running assembly's version is what the update engine compares against.
		    string fullName = Assembly.GetExecutingAssembly().FullName;
			var assemblyName = new AssemblyName(fullName);

			UpdateEngine updater = new UpdateEngine();

			updater.CheckForUpdatesAsync(
				endPoint,
                AppSettings.Instance.UsePrereleaseUpdates,
				assemblyName.Version,
			    revisions =>
			    {
			        // Checked again in the callback because a retry may have started an update in
			        // the meantime.
			        if (AppSettings.Instance.IsUpdating)
			            return;

			        // Recorded whether or not any revisions come back, so the next dated check
			        // waits until the stored date.
			        AppSettings.Instance.SetUpdateChecked(endPoint);
			        
					// Only the highest version is offered. Example: revisions 1.2, 1.4 and 1.3
					// sort to 1.4.
					if (revisions.Any())
			        {
			            // get latest version
			            RevisionInfo updateRevision = revisions.OrderBy(r => r.Version).Last();

			            // show just the latest available version in the prompt
			            MessageBoxResult result = MessageBox.Show(
			                "A new version of JamManager (version " + updateRevision.Version + ") is available. Do you want to install it?",
			                "Software Update Available",
							MessageBoxButton.OKCancel);

			            // return here because the user doesn't want an update
			            if (result == MessageBoxResult.Cancel)
			                return;

			            // Set only after the user accepts; only the download failure path resets
			            // it.
			            AppSettings.Instance.IsUpdating = true;
                        
                        if(!string.IsNullOrEmpty(updateRevision.PreInstructions))
                        {
                            MessageBox.Show(
                                updateRevision.PreInstructions,
                                "Important",
                                MessageBoxButton.OK);
                        }
			            
						// show progress
						FileProgressDialog dlg = new FileProgressDialog();
						dlg.Title = "Copying Software";
						dlg.StatusText = "Downloading software from the server";
						dlg.CancelMode = DialogCancelMode.ClientCloses;
						// With a maximum of 1, progress values fill the bar on a 0 to 1 scale.
						dlg.ProgressMax = 1;
						dlg.Show();

						// continue with update if user wants
						dlg.StatusText = "Downloading JamManager software update";
						
						// download from server to app folder
                        var tempFolder = new FileSystemPath(endPoint.FileSystem, (string)endPoint.SystemProperties[PropertyID.TemporaryFolder]);

                        // Downloads into the host's temporary folder, taken from the host's system
                        // properties.
                        updater.DownloadUpdateAsync(tempFolder, updateRevision,
                            progress =>
                            {
                                dlg.ProgressValue = progress;
                                // Returning false asks the download to stop once the user cancels
                                // the dialog.
                                return !dlg.Canceling;
                            },
                            fileName =>
                            {
                                dlg.Close();

                                // A null file name means no installer was produced, so after the
                                // dialog closes nothing more happens.
                                if (fileName != null)
                                {
                                    // if download is successful
                                    // launch the updated exe with arguments
                                    // close dialog
                                    // close this instance

                                    if (!string.IsNullOrEmpty(updateRevision.PostInstructions))
                                    {
                                        MessageBox.Show(
                                            updateRevision.PostInstructions,
                                            "Important",
                                            MessageBoxButton.OK);
                                    }

                                    MessageBox.Show(
                                        "JamManager will now close, so the update installer can be launched.",
                                        "Close Required",
                                        MessageBoxButton.OK);

                                    DesktopIntegrationManager.Instance.HostEndPoint.LaunchProcessAsync(fileName, null,
                                        true,
                                        handle =>
                                        {
                                            // The host shuts down once the installer process has
                                            // launched.
                                            DesktopIntegrationManager.Instance.HostEndPoint.ShutdownAsync();
                                        },
                                        ex =>
                                        {
                                            string message =
                                                ex.FormatExceptionMessage("The installer could not be launched.",
                                                                          "You may need to manually run the installer from its downloaded location at \"" +
                                                                          fileName + "\"");
                                            
                                            MessageBox.Show(message, "Installer Launch Failed", MessageBoxButton.OK);
                                        },
                                        Deployment.Current.Dispatcher);
                                }
                            },
                            ex =>
                            {
                                dlg.Close();
                                string message =
                                    ex.FormatExceptionMessage("The software update could not be retrieved from the server", "Would you like to reattempt the download?");

                                // Cleared before the retry prompt so the retry's own IsUpdating
                                // check lets it through.
                                AppSettings.Instance.IsUpdating = false;

                                if (MessageBox.Show(message, "Download Failed", MessageBoxButton.OKCancel) ==
                                    MessageBoxResult.OK)
                                {
                                    BeginApplicationUpdateCheck(false);
                                }
                            }
                    );
			        }
			    },
				ex =>
				{
		            // A failed detection is recorded too, so it is not retried before the next
		            // dated check.
		            AppSettings.Instance.SetUpdateChecked(endPoint);
		            
					// failed
					string message = ex.FormatExceptionMessage("Update detection failed.", "Make sure your computer is connected to the internet and your proxy settings are valid.");
					MessageBox.Show(message, "Update Detection Failed", MessageBoxButton.OK);
				}
			);
		}

		#region Events used together to stretch transient context menus to fit content

		void _resourcesContextMenu_Loaded(object sender, RoutedEventArgs e)
		{
		}
		
		/// <summary>
		/// Needed to prevent text wrapping in headers when content grid is too small
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void MenuItem_Loaded(object sender, RoutedEventArgs e)
		{
			((System.Windows.Controls.MenuItem) sender).UpdateLayout();
		}
		#endregion

		#region Ribbon Config Menu
		void _prefsBtnActivate(object sender, ActivateEventArgs e)
		{
			var dialog = new PreferencesDialog();
			dialog.Show();
		}
		#endregion
	}
	#endregion
}
