using System;

namespace Valvavel.WebApp.Framework.Greenglass
{
	/// <summary>
	/// Action specified for DragDrop messages
	/// </summary>
	public enum DragDropAction : byte
	{
		/// <summary>
		/// Specifies a drag enters notification for a specified point
		/// </summary>
		Enter,
		/// <summary>The same as Enter: a drag from the desktop starts over the window.</summary>
		Start = Enter,
		/// <summary>
		/// Specifies a drag exited notification for a specified point
		/// </summary>
		Exit,
		/// <summary>
		/// Specifies a drag over notification for a specified point
		/// </summary>
		Drag,
		/// <summary>
		/// Specifies a drop occurred for a specified point
		/// </summary>
		Drop
	}
}
