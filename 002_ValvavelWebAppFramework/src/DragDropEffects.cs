using System;

namespace Valvavel.WebApp.Framework
{
	/// <summary>
	/// Effects that a drag and drop operation can have
	/// </summary>
	[Flags]
	public enum DragDropEffects
	{
		/// <summary>
		/// No effect
		/// </summary>
		None = 0,

		/// <summary>
		/// The data is copied to the drop target
		/// </summary>
		Copy = 1,

		/// <summary>
		/// The data is moved to the drop target
		/// </summary>
		Move = 2,

		/// <summary>
		/// The data is linked to the drop target
		/// </summary>
		Link = 3,

		/// <summary>
		/// The drop target is scrolling
		/// </summary>
		Scroll = 4,

		/// <summary>
		/// All effects
		/// </summary>
		All = 7,
	}

	/// <summary>
	/// State of a drag operation relative to a drop target
	/// </summary>
	public enum DragState
	{
		/// <summary>
		/// The drag entered the drop target
		/// </summary>
		Enter = 0,

		/// <summary>
		/// The drag is over the drop target
		/// </summary>
		Over = 1,

		/// <summary>
		/// The drag left the drop target
		/// </summary>
		Leave = 2,
	}
}
