using System.Net.Sockets;
using Valvavel.WebApp.Framework.Greenglass;



namespace Valvavel.WebApp.Framework
{
    /// <summary>
    /// An observable collection that sets each added item's Owner to this collection's owner and
    /// clears it to null on removal.
    /// </summary>
    public class OwnerCollection<TItem, TOwner> : System.Collections.ObjectModel.ObservableCollection<TItem>
        where TItem : IOwnable<TOwner>
        where TOwner : class
    {
        private TOwner _owner = null;

        public OwnerCollection() : base()
        {
        }

        public TOwner Owner
        {
            get { return _owner;}
            set { _owner = value;}
        }

        public OwnerCollection(TOwner owner) : base()
        {
            _owner = owner;
        }

        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            // Base handlers run before the Owner values change, so collection listeners still see
            // the old owners. Old items are let go before new ones are taken, so an item both
            // removed and added (a move, or a replace with itself) keeps this owner.
            base.OnCollectionChanged(args);
            if (args.OldItems != null)
            {
                foreach (TItem vr in args.OldItems)
                {
                    vr.Owner = null;
                }
            }
            if (args.NewItems != null)
            {
                foreach (TItem vr in args.NewItems)
                {
                    vr.Owner = _owner;
                }
            }
        }

        /// <summary>
        /// Clear raises Reset, which carries no OldItems, so the cleared items are let go here.
        /// </summary>
        protected override void ClearItems()
        {
            var removedItems = new System.Collections.Generic.List<TItem>(this);
            base.ClearItems();
            foreach (TItem vr in removedItems)
            {
                vr.Owner = null;
            }
        }
    }
}
