using System;
using System.ComponentModel;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Represents an IPatchContainer instance in a way that is suitable for displaying in a tree node.
    /// </summary>
    public interface IPatchContainerTreeNode : ITreeNode, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or creates a view model that is bound to the Patches collection of the IPatchContainer object
        /// represented by this node.
        /// </summary>
        PatchContainerViewModel GetPatchListViewModel(bool createIfNecessary);

        /// <summary>
        /// Gets the model object represented by the tree node.
        /// </summary>
        IPatchContainer Model { get; }

        /// <summary>
        /// Copies all the patches from the specified IPatchContainer model into the IPatchContainer model
        /// represented by this node.
        /// </summary>
        /// <param name="sourceList">The source IPatchContainer model.</param>
        /// <param name="successHandler">Callback to be invoked if the copy completes without error.</param>
        /// <param name="failureHandler">Callback to be invoked if the copy completes with errors.</param>
        void CopyFromListAsync(IPatchContainer sourceList, Action successHandler, Action<Exception> failureHandler);
    }
}
