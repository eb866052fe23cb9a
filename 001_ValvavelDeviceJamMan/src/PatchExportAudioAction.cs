using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Valvavel.WebApp.Framework;
using System.Windows.Shapes;
using Valvavel.WebApp.Framework.Greenglass;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.IO;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// Copies the first phrase's audio file of the current loop to a file name chosen by the user.
	/// </summary>
	public sealed class PatchExportAudioAction : CommandAction
	{
		#region Fields (1)

		private PatchContainerViewModel _patchContainer;

		#endregion Fields


		#region Constructors (1)

		/// <summary>
		/// Constructor
		/// </summary>
		public PatchExportAudioAction(PatchContainerViewModel patchContainer)
		{
			if (patchContainer == null)
				throw new ArgumentNullException();

			this.Command = AppCommands.GetCommand("ExportAudio");
			_patchContainer = patchContainer;
		}

		#endregion Constructors


		#region Properties (1)

		/// <summary>
		/// Ability to execute in general or on the selected item
		/// </summary>
		public override bool CanExecute
		{
			// there must be a current patch with audio
			get
			{
				// Only the first phrase is checked, because that is the one exported.
				var currentPatch = this._patchContainer.CurrentPatch;
				return currentPatch != null && currentPatch.Phrases.Count > 0 &&
					((Phrase)currentPatch.Phrases[0]).HasAudio;
			}
		}

		#endregion Properties


		#region Methods (4)

		// Protected Methods (3) 

		/// <summary>
		/// Export the audio of the current patch to a file.
		/// Arguments: the target file name as string
		/// </summary>
		protected override object ExecuteCore(ref object args)
		{
			string fileName = args as string;
			if (fileName == null)
				throw new ArgumentException("An file name is required");

			// current patch
			Patch currentPatch = this._patchContainer.CurrentPatch;

			// launch progress dialog
			var dlg = new FileProgressDialog();
			dlg.ProgressIsIndeterminate = true;
			dlg.CancelMode = DialogCancelMode.Disallowed;
			dlg.Title = "Exporting Audio";
			dlg.Show();

			var fileSys = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
			var sourcePath = ((Phrase)currentPatch.Phrases[0]).AudioFilePath;
			dlg.StatusText = "Exporting to " + fileName;

			// The copy is allowed to overwrite, and its callbacks are posted to the UI dispatcher
			// so the dialog can be closed from them.
			FileSystem.CopyFileAsync(sourcePath.FileSystem, sourcePath.Path, fileSys, fileName, true,
				() => dlg.Close(),
				ex =>
				{
					dlg.Close();
					MessageBox.Show("Unable to export audio: " + ex.Message, "Export Failed", MessageBoxButton.OK);
				},
				Deployment.Current.Dispatcher
			);

			// Returns null as the memento.
			return null;
		}

		/// <summary>
		/// Undo the execution of ExecuteCore
		/// </summary>
		protected override void UndoInternal(object stateMemento)
		{
			if (this._patchContainer.IsFixedSize)
				return;

			var patches = (List<Patch>)stateMemento;

			patches.ForEach(patch => _patchContainer.Model.Patches.Remove(patch));
		}
		#endregion // Methods

		#region ICommandAction Implementation

		/// <summary>
		/// Indicate whether the command can undo
		/// <param name="stateMemento">This should be the same format as passed by the ExecuteCore method</param>
		/// </summary>
		public override bool CanUndo(object stateMemento)
		{
			// note: here we are assuming that there is historical data for what to undo
			return true;
		}
		#endregion // ICommandActionImplementation
	}
}
