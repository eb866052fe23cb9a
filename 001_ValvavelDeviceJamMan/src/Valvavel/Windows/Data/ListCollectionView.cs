/*
 * Keeps a filtered snapshot of a source list along with a current item. The whole snapshot is
 * rebuilt whenever the source reports a change or the filter is set. Each rebuild raises a Reset
 * change, so listeners re-read everything. Reads go to the snapshot, and every member that would
 * change the list throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Valvavel.Windows.Data
{
	/// <summary>
	/// A filtered view over a list that follows its changes, with a current item.
	/// </summary>
	public class ListCollectionView : IList, INotifyCollectionChanged
	{
		private readonly IList _source;
		private List<object> _view;
		private Predicate<object> _filter;

		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event EventHandler CurrentChanged;

		public ListCollectionView(IList source)
		{
			_source = source;
			var notifying = source as INotifyCollectionChanged;
			if (notifying != null)
				notifying.CollectionChanged += (s, e) => Refresh();
			// Builds the first snapshot so that Count and the indexer work before any change
			// arrives.
			Refresh();
		}

		/// <summary>
		/// Items the filter refuses are left out of the view.
		/// </summary>
		public Predicate<object> Filter
		{
			get { return _filter; }
			set
			{
				_filter = value;
				Refresh();
			}
		}

		public object CurrentItem { get; private set; }

		public void Refresh()
		{
			// A null filter keeps every item. For example, source [a, b, c] with a filter that
			// accepts only b gives a view of [b].
			_view = _source.Cast<object>().Where(i => _filter == null || _filter(i)).ToList();
			// A current item that gets filtered out is cleared, which raises CurrentChanged before
			// the Reset.
			if (CurrentItem != null && !_view.Contains(CurrentItem))
				MoveCurrentTo(null);
			if (CollectionChanged != null)
				CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Makes the item current; an item not in the view leaves no current item.
		/// </summary>
		public bool MoveCurrentTo(object item)
		{
			CurrentItem = _view.Contains(item) ? item : null;
			if (CurrentChanged != null)
				CurrentChanged(this, EventArgs.Empty);
			// True only when the item was found in the view.
			return CurrentItem != null;
		}

		public int Count { get { return _view.Count; } }
		/// <summary>
		/// Indices are positions in the filtered view, not in the source.
		/// </summary>
		public object this[int index] { get { return _view[index]; } set { throw new NotSupportedException(); } }
		public int IndexOf(object value) { return _view.IndexOf(value); }
		public bool Contains(object value) { return _view.Contains(value); }
		public IEnumerator GetEnumerator() { return _view.GetEnumerator(); }
		public bool IsReadOnly { get { return true; } }
		public bool IsFixedSize { get { return false; } }
		public bool IsSynchronized { get { return false; } }
		public object SyncRoot { get { return this; } }
		public int Add(object value) { throw new NotSupportedException(); }
		public void Clear() { throw new NotSupportedException(); }
		public void Insert(int index, object value) { throw new NotSupportedException(); }
		public void Remove(object value) { throw new NotSupportedException(); }
		public void RemoveAt(int index) { throw new NotSupportedException(); }
		public void CopyTo(Array array, int index) { ((ICollection)_view).CopyTo(array, index); }
	}
}
