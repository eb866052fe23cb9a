namespace Valvavel.WebApp.Framework
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents an asynchronous operation iterating over a collection.
    /// </summary>
    /// <typeparam name="TItem">The type of item in the collection.</typeparam>
    /// <typeparam name="TException">
    /// The exception type to provide if the operation fails.
    /// </typeparam>
    public static class IterativeAsyncOperation<TItem, TException>
    {
        /// <summary>
        /// Executes the operation.
        /// </summary>
        /// <param name="enumerable">The collection to iterate.</param>
        /// <param name="itemAction">
        /// A delegate, called for the first item, with a failure handler callback
        /// to call if the item-specific operation fails.
        /// </param>
        /// <param name="successHandler">
        /// A delegate to call if the collection holds no items.
        /// </param>
        /// <param name="failureHandler">
        /// A delegate to call if any item's operation fails.
        /// </param>
        public static void Execute(IEnumerable<TItem> enumerable, Action<TItem, Action<TException>> itemAction, Action successHandler, Action<TException> failureHandler)
        {
            // Only the first item is started here. For an empty sequence, successHandler runs
            // synchronously before Execute returns.
            var enumerator = enumerable.GetEnumerator();
            
            if (enumerator.MoveNext())
            {
                var item = enumerator.Current;
                // The item action gets the caller's failure handler unchanged.
                itemAction(item, failureHandler);
            }
            else
                successHandler();
        }
    }
}
