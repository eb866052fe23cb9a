using System.ComponentModel;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Defines an interface for UI objects that are a supported by the element type
    /// for a tree control.
    /// </summary>
    public interface ITreeNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the displayable name of the node.
        /// </summary>
        string Caption { get; }

        /// <summary>
        /// Gets the image for the node with respect to the current state.
        /// </summary>
        string SmallImage { get; }

        /// <summary>
        /// When false, IsRenaming should not be set; the JamMan bank node throws if it is.
        /// </summary>
        bool IsRenamable { get; }

        string Name { get; set; }

        /// <summary>
        /// True while an in-place edit of Name is in progress.
        /// </summary>
        bool IsRenaming { get; set; }

        /// <summary>
        /// False keeps the node from becoming the tree's selected item.
        /// </summary>
        bool IsSelectable { get; }

        /// <summary>
        /// True while the node's content is still being fetched asynchronously.
        /// </summary>
        bool IsLoading { get; set; }
    }
}
