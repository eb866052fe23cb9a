/*
 * Two command actions that open the host's file dialog and pass the chosen WAV paths to a wrapped
 * import or export action. Each one gets its command by name and starts the dialog asynchronously.
 * Its result and any error come back through callbacks that run on the UI dispatcher. Neither
 * action offers an undo of its own.
 */
using System;
using System.Linq;
using System.Windows;
using Valvavel.WebApp.Framework;
using Valvavel.WebApp.Framework.Greenglass;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// Asks the host for the audio files to import (its open file dialog), then imports them.
	/// </summary>
	public sealed class InitiateImportAudioAction : CommandAction
	{
		private readonly PatchContainerViewModel _patchContainer;
		private readonly ICommandAction _importAction;

		public InitiateImportAudioAction(PatchContainerViewModel patchContainer, ICommandAction importAction)
		{
			if (patchContainer == null || importAction == null)
				throw new ArgumentNullException();

			_patchContainer = patchContainer;
			_importAction = importAction;
			this.Command = AppCommands.GetCommand("InitiateImportAudio");
		}

		public override bool CanExecute
		{
			// Import adds loops, so it is off for a fixed-size container, and also whenever the
			// wrapped import action cannot run.
			get { return !_patchContainer.IsFixedSize && _importAction.CanExecute; }
		}

		protected override object ExecuteCore(ref object args)
		{
			var host = DesktopIntegrationManager.Instance.HostEndPoint;
			// This call returns before the user chooses. Each chosen name is joined to the folder,
			// so picking a.wav and b.wav passes both combined paths to the import in one array.
			host.ShowOpenFileDialogAsync(Command.DefaultCaption, string.Empty, ".wav", host.UserMusicFolderPath, true, "WAV Audio Files (*.wav)|*.wav",
				(folder, fileNames) =>
				{
					// A cancelled dialog reports no files.
					if (fileNames != null && fileNames.Length > 0)
						_importAction.Execute(fileNames.Select(name => host.FileSystem.CombinePaths(folder, name)).ToArray());
				},
				ex => MessageBox.Show(ex.FormatExceptionMessage("The file dialog could not be shown."), "Import Failed", MessageBoxButton.OK),
				Deployment.Current.Dispatcher);

			// The import logs itself for undo.
			return null;
		}

		/// <summary>
		/// This action only opens a dialog, so it has nothing of its own to undo.
		/// </summary>
		public override bool CanUndo(object stateMemento)
		{
			return false;
		}

		protected override void UndoInternal(object stateMemento)
		{
			throw new InvalidOperationException();
		}
	}

	/// <summary>
	/// Asks the host where to export the current loop's audio (its save file dialog), then exports it.
	/// </summary>
	public sealed class InitiateExportAudioAction : CommandAction
	{
		private readonly PatchContainerViewModel _patchContainer;
		private readonly ICommandAction _exportAction;

		public InitiateExportAudioAction(PatchContainerViewModel patchContainer, ICommandAction exportAction)
		{
			if (patchContainer == null || exportAction == null)
				throw new ArgumentNullException();

			_patchContainer = patchContainer;
			_exportAction = exportAction;
			this.Command = AppCommands.GetCommand("InitiateExportAudio");
		}

		public override bool CanExecute
		{
			// Export leaves the container unchanged, so only the wrapped export action's state
			// decides.
			get { return _exportAction.CanExecute; }
		}

		protected override object ExecuteCore(ref object args)
		{
			var host = DesktopIntegrationManager.Instance.HostEndPoint;
			// The suggested name is the current loop's name plus ".wav", so a loop named Groove is
			// offered as Groove.wav.
			host.ShowSaveFileDialogAsync(Command.DefaultCaption, _patchContainer.CurrentPatch.Name + ".wav", ".wav", host.UserMusicFolderPath, "WAV Audio Files (*.wav)|*.wav",
				fileName =>
				{
					// A cancelled dialog reports no file.
					if (!string.IsNullOrEmpty(fileName))
						_exportAction.Execute(fileName);
				},
				ex => MessageBox.Show(ex.FormatExceptionMessage("The file dialog could not be shown."), "Export Failed", MessageBoxButton.OK),
				Deployment.Current.Dispatcher);

			// This returns at once; the export runs from the dialog callback only if a file was
			// chosen.
			return null;
		}

		public override bool CanUndo(object stateMemento)
		{
			return false;
		}

		protected override void UndoInternal(object stateMemento)
		{
			throw new InvalidOperationException();
		}
	}
}
