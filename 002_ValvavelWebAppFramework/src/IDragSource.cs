using System.Windows;

namespace Valvavel.WebApp.Framework
{
	/// <summary>
	/// An element from which data can be dragged
	/// </summary>
	public interface IDragSource
	{
		/// <summary>
		/// Returns the effects allowed for the drag and outputs the elements being dragged.
		/// </summary>
		DragDropEffects BeginDrag(Point startPoint, Point currentPoint, out FrameworkElement[] elements);

		void DragCanceled();

		/// <summary>
		/// Called during the drag and on drop; dropping tells which case applies, and format names
		/// the returned data.
		/// </summary>
		object GetDragDropData(bool dropping, FrameworkElement[] draggedElements, DragDropEffects effect, out string format);
	}

	/// <summary>
	/// An element onto which data can be dropped
	/// </summary>
	public interface IDropTarget
	{
		/// <summary>
		/// Returns the effect the target accepts for this point and drag state.
		/// </summary>
		DragDropEffects Drag(Point point, DragState state, DragDropEffects availableEffects);

		void Drop(Point point, DragDropEffects effect);
	}
}
