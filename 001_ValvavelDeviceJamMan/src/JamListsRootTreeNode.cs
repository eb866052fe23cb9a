/*
 * Shows the library's jam lists as a fixed root node of a tree: its name, caption and icon are
 * constants, and it cannot be renamed or selected. Its children are built by giving
 * LocalLibrary.JamLists and a factory that wraps each JamList in a JamListTreeNode to a
 * MirroringObservableCollection. That collection is exposed read-only.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Valvavel.Device.JamMan
{
	public class JamListsRootTreeNode : ITreeNode, INotifyPropertyChanged
	{
		private ReadOnlyObservableCollection<JamListTreeNode> _jamLists;
		private LocalLibrary _localLibraryModel;

		public JamListsRootTreeNode(LocalLibrary localLibraryModel)
		{
			// The library is required because its JamLists collection is the only source of child
			// nodes.
			if (localLibraryModel == null) { throw new ArgumentNullException("localLibraryModel"); }
			_localLibraryModel = localLibraryModel;
			var mirroringObservableCollection =
				new MirroringObservableCollection<JamListTreeNode, JamList>(localLibraryModel.JamLists,
				                                                            sourceItem => new JamListTreeNode(sourceItem));
			// The read-only wrapper lets the tree bind to the children without being able to add
			// or remove them.
			_jamLists = new ReadOnlyObservableCollection<JamListTreeNode>(mirroringObservableCollection);
		}
		public ReadOnlyObservableCollection<JamListTreeNode> JamLists
		{
			get { return _jamLists; }
		}

		public string SmallImage
		{
			get { return "/Graphics/Small/Jamlists.png"; }
		}

		public string Caption
		{
			get { return Name; }
		}

		public bool IsRenamable
		{
			get { return false; }
		}

		#region ITreeNode Members

		public string Name
		{
			get { return "JamLists"; }
			// The setters throw because this node's name and its renaming and loading states are
			// fixed.
			set { throw new NotImplementedException(); }
		}

		public bool IsRenaming
		{
			get { return false; }
			set { throw new NotImplementedException(); }
		}

		public bool IsSelectable
		{
			get { return false; }
		}

		public bool IsLoading
		{
			get { return false; }
			set { throw new NotImplementedException(); }
		}

		/// <summary>
		/// Subscriptions are discarded and no change is ever raised, which matches every property
		/// returning a constant.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add { }
			remove { }
		}

		#endregion
	}
}
