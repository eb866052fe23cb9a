using System;
using System.Collections.Generic;
using System.Linq;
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
using System.ComponentModel;

namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// Imports audio files as new single-phrase loops, one per readable file, then saves the local
	/// library.
	/// </summary>
	public sealed class PatchCreateFromAudioAction : CommandAction
	{
		#region Fields (1)

		private PatchContainerViewModel _patchContainer;

		#endregion Fields


		#region Constructors (1)

		/// <summary>
		/// Constructor
		/// </summary>
		public PatchCreateFromAudioAction(PatchContainerViewModel patchContainer)
		{
			if (patchContainer == null)
				throw new ArgumentNullException();

			this.Command = AppCommands.GetCommand("ImportAudio");
			_patchContainer = patchContainer;
		}

		#endregion Constructors


		#region Properties (1)

		/// <summary>
		/// Ability to execute in general or on the selected item
		/// </summary>
		public override bool CanExecute
		{
			get { return true; }
		}

		#endregion Properties


		#region Methods (4)

		// Protected Methods (3) 

		/// <summary>
		/// Execute the conversion of audio to patch. This action code adds to the history.
		/// Arguments: A a collection of file paths as string
		/// </summary>
		protected override object ExecuteCore(ref object args)
		{
			// Args must be an enumerable of path strings; anything else is rejected before any
			// dialog opens.
			var fileNames = args as IEnumerable<string>;

			if (fileNames == null)
				throw new ArgumentException("An enumerable collection of file names is required");

			// find out whether we are redoing before laying foundation

			bool redoing = CommandRouter.Instance.ActionHistory.ExecutingRedo;

			List<Patch> newPatches = new List<Patch>(fileNames.Count());

			// launch progress dialog
			var dlg = new FileProgressDialog();
			dlg.CancelMode = DialogCancelMode.Disallowed;
			dlg.ProgressIsIndeterminate = true;
			dlg.Show();

			Action<Exception> failureHandler = ex =>
			{
				dlg.Close();
				string msg = ex.FormatExceptionMessage("Audio import could not be completed.");
				MessageBox.Show(msg, "Import Failed", MessageBoxButton.OK);
			};

			// This recursive action walks the files in order: each import calls it again when
			// done, and the final call closes the dialog and logs the import.
			var fileNamesEnum = fileNames.GetEnumerator();
			Action importFileAction = null;
			importFileAction = () =>
			{
				if (fileNamesEnum.MoveNext())
				{
					// Doubled slashes are collapsed so the same path shows in the status, the name
					// and the description.
					string fileName = fileNamesEnum.Current.Replace("//", "/");
					dlg.StatusText = "Importing " + fileName;

					// skip invalid files
					if (Phrase.CanImportAudioFile(fileName))
					{
						Patch newPatch = new Patch
						{
							Name = System.IO.Path.GetFileNameWithoutExtension(fileName),
							Description = "Imported loop from " + fileName,
						};
						var phrase = new Phrase
						{
							OriginalAudioFileName = fileName,
							Description = "Imported loop from " + fileName,
							RepeatMode = RepeatMode.Loop
						};

						newPatch.Phrases.Clear();
						newPatch.Phrases.Add(phrase);


						var fileSystem = DesktopIntegrationManager.Instance.HostEndPoint.FileSystem;
						var audioFilePath = new FileSystemPath(fileSystem, fileName);

						_patchContainer.AddPatchAsync(newPatch, new FileSystemPath[] { audioFilePath }, () =>
						{
							// The loop joins the undo list once added, and its length is then read
							// from the audio before moving to the next file.
							newPatches.Add(newPatch);
							((Phrase)newPatch.Phrases[0]).UpdateLengthFromAudioAsync(importFileAction, failureHandler);
						},
						failureHandler);
					}
					else
					{
						// Unreadable files are reported and skipped, so the history holds only
						// loops that were actually added.
						MessageBox.Show("File " + fileName + " is not a recognizable audio file and will not be imported.", "Import Failed", MessageBoxButton.OK);
						importFileAction();
					}
				}
				else
				{
					dlg.Close();
					// log history
					CommandRouter.Instance.ActionHistory.LogExecutedAction(this, CurrentCaption, newPatches, fileNames, redoing);
					LibraryViewModel.Instance.SaveLocalLibraryAsync(true, () => { }, ex =>
					{
						MessageBox.Show(ex.FormatExceptionMessage("Failed to save library"));
					});
				}
			};
			importFileAction();

			return null;
		}

		/// <summary>
		/// Undo the execution of ExecuteCore
		/// </summary>
		protected override void UndoInternal(object stateMemento)
		{
			// this gets the collection passed by ExecuteCore into memento's and Redo
			var patches = (System.Collections.Generic.List<Patch>)stateMemento;

			// Undo removes the same Patch instances logged above, by reference.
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
