/*
 * Wraps a LocalLibrary as a tree node, using the library's name as caption and name, with a fixed
 * image. A LocalLibraryViewModel is created lazily and held only weakly, so it can be collected
 * once no one uses it. The node is selectable but not renamable, and setting Name or IsRenaming,
 * or copying into it, throws NotSupportedException. Its command action list is created empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
	public class LocalLibraryTreeNode : IPatchContainerTreeNode, ICommandTarget
	{
		private LocalLibrary _model;
		private WeakReference _patchListViewModelRef;
		private List<ICommandAction> _actions;

		public LocalLibraryTreeNode(LocalLibrary model)
		{
			if (model == null)
			{
				throw new ArgumentNullException();
			}

			this._model = model;
			this._actions = new List<ICommandAction>();
		}

		public string Caption
		{
			get { return this._model.Name; }
		}


		/// <summary>
		/// Runs under a lock on the node. When no live view model exists and createIfNecessary is
		/// true, it builds one; with createIfNecessary false, the result is null.
		/// </summary>
		public PatchContainerViewModel GetPatchListViewModel(bool createIfNecessary)
		{
			lock (this)
			{
				if (this._patchListViewModelRef == null || !this._patchListViewModelRef.IsAlive)
				{
					if (createIfNecessary)
					{
						var viewModel = new LocalLibraryViewModel(this._model);
						this._patchListViewModelRef = new WeakReference(viewModel);
						// Returns the local rather than reading Target back, because the weak
						// reference alone does not keep the new object alive.
						return viewModel;
					}
				}

				return this._patchListViewModelRef != null ? (PatchContainerViewModel) this._patchListViewModelRef.Target : null;
			}
		}

		public IPatchContainer Model
		{
			get { return this._model; }
		}

		/// <summary>
		/// A local library is never a copy target; this explicit implementation throws.
		/// </summary>
		void IPatchContainerTreeNode.CopyFromListAsync(IPatchContainer sourceList, Action successHandler, Action<Exception> failureHandler)
		{
			throw new NotSupportedException();
		}

		public LocalLibrary ModelAsLibrary
		{
			get { return this._model; }
		}

		public string SmallImage
		{
			get { return "/Graphics/Small/Library.png"; }
		}

		public bool IsRenamable
		{
			get { return false; }
		}

		#region ITreeNode Members

		public string Name
		{
			get { return this._model.Name; }
			set { throw new NotSupportedException(); }
		}

		public bool IsRenaming
		{
			get { return false; }
			set { throw new NotSupportedException(); }
		}

		public bool IsSelectable
		{
			get { return true; }
		}

		#endregion

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		#region ICommandTarget Members

		IEnumerable<ICommandAction> ICommandTarget.Actions
		{
			get { return _actions; }
		}

		#endregion

		#region IBusyObject Members

		/// <summary>
		/// Always false, and assignments are ignored.
		/// </summary>
		public bool IsLoading
		{
			get
			{
				return false;
			}
			set
			{
				// nop
			}
		}

		#endregion

	}
}
