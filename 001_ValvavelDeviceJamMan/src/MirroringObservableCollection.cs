/*
 * Keeps an ObservableCollection of TItem in step with a source ObservableCollection of
 * TSourceItem, building each mirrored item by passing a source item to a factory delegate. The
 * constructor copies the items already in the source and then subscribes to the source's
 * CollectionChanged. The handler replays each add, remove, replace and move at the same indexes,
 * so positions in the two collections stay aligned. A Reset clears the mirror without rebuilding
 * it from the source.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// Provides a collection that is a reflection of another
	/// collection built from a user-specified factory method.
	/// </summary>
	public class MirroringObservableCollection<TItem, TSourceItem> : ObservableCollection<TItem>
	{
		INotifyCollectionChanged _sourceCollection;
		Func<TSourceItem, TItem> _itemFactory;

		/// <summary>
		/// Starts with a mirror of the items already in the source, then follows its changes.
		/// </summary>
		public MirroringObservableCollection(ObservableCollection<TSourceItem> sourceCollection, Func<TSourceItem, TItem> itemFactory)
		{
			_sourceCollection = sourceCollection;
			_itemFactory = itemFactory;
			foreach (var sourceItem in sourceCollection)
			{
				this.Add(itemFactory(sourceItem));
			}
			// Subscribing after the copy loop keeps the existing items from being added twice.
			_sourceCollection.CollectionChanged += _sourceCollection_CollectionChanged;
		}
                         
		private void _sourceCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					// Each new item goes at NewStartingIndex plus its offset, so a block of three
					// items added at index 4 lands at 4, 5 and 6, in order.
					for (int i = 0; i < e.NewItems.Count; i++)
					{
						TSourceItem sourceItem = (TSourceItem)e.NewItems[i];
						TItem newItem = _itemFactory(sourceItem);
						this.Insert(e.NewStartingIndex + i, newItem);
					}

					break;

				case NotifyCollectionChangedAction.Remove:
					// Removal runs from the last old item back to the first, so two items removed
					// from index 5 are taken at 6 and then at 5.
					for (int i = e.OldItems.Count - 1; i >= 0; i--)
					{
						this.RemoveAt(i + e.OldStartingIndex);
					}

					break;

				case NotifyCollectionChangedAction.Replace:
					for (int i = 0; i < e.NewItems.Count; i++)
					{
						this[i + e.NewStartingIndex] = _itemFactory((TSourceItem)e.NewItems[i]);
					}

					break;

				case NotifyCollectionChangedAction.Move:
					// Moves the item at OldStartingIndex to NewStartingIndex, one position per
					// event.
					this.Move(e.OldStartingIndex, e.NewStartingIndex);
					break;

				case NotifyCollectionChangedAction.Reset:
					this.Clear();
					break;
			}
		}
	}
}
