using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Valvavel.WebApp.Framework;
using System.Net.NetworkInformation;
using System.Windows.Threading;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// Adds an empty loop, selects it and starts editing its name.
	/// </summary>
	public sealed class NewPatchAction : CommandAction
	{
		#region Fields (1)

		private PatchContainerViewModel _patchContainer;

		#endregion Fields


		#region Constructors (1)

		/// <summary>
		/// Wire up the execution method (no need to override)
		/// </summary>
		public NewPatchAction(PatchContainerViewModel patchContainer)
		{
			if (patchContainer == null)
				throw new ArgumentException();

			_patchContainer = patchContainer;
			this.Command = AppCommands.GetCommand("NewLoop");
		}



		#endregion Constructors


		#region Properties (1)

		/// <summary>
		/// Returns whether or not the action is possible
		/// </summary>
		public override bool CanExecute
		{
			// Fixed-size containers have set slots, so no loops can be added to them.
			get { return !_patchContainer.IsFixedSize; }
		}

		#endregion Properties


		#region Methods (4)

		// Protected Methods (3) 

		/// <summary>
		/// Add the new patch and returns the index of the new item (for undo purposes)
		/// </summary>
		protected override object ExecuteCore(ref object args)
		{
			Patch newPatch = _patchContainer.AddNewPatch();
			_patchContainer.ViewPatches.MoveCurrentTo(newPatch);
			_patchContainer.View.BeginEditPatchName(newPatch);

			// The new loop's position is the memento, so undo is only correct while the loop stays
			// at that index.
			int index = _patchContainer.Model.Patches.IndexOf(newPatch);
			return index;
		}
		/// <summary>
		/// Indicate whether the command can undo
		/// <param name="stateMemento">This should be the same format as passed by the ExecuteCore method</param>
		/// </summary>
		public override bool CanUndo(object stateMemento)
		{
			// this technique will always work
			return true;
		}
		/// <summary>
		/// Remove the added patch
		/// </summary>
		protected override void UndoInternal(object stateMemento)
		{
			int index = (int)stateMemento;
			_patchContainer.RemovePatchAt(index);
		}

		#endregion Methods
	}
}
