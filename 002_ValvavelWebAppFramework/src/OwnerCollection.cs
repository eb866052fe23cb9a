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
            // the old owners.
            base.OnCollectionChanged(args);
            // Clear raises Reset, which carries no OldItems, so items removed that way keep their
            // Owner.
            if (args.NewItems != null)
            {
                foreach (TItem vr in args.NewItems)
                {
                    vr.Owner = _owner;
                }
            }
            if (args.OldItems != null)
            {
                foreach (TItem vr in args.OldItems)
                {
                    vr.Owner = null;
                }
            }
        }
    }
}
