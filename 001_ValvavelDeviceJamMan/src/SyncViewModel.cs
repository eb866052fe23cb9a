/*
 * Drives the import of a JamMan bank's changed patches into the local library. The constructor
 * builds one PatchCorrelationViewModel per changed device slot, makes their import names unique,
 * and defaults to creating a new jam list named after today's date. SyncJamManBankToLibraryAsync
 * then walks the patches whose action isn't None, one at a time: each completion callback advances
 * the progress dialog and starts the next, and the last step adds the jam list to the library.
 * SyncPatchAsync either copies a device patch into a new library patch or synchronizes it into its
 * matched one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
	public class SyncViewModel
	{
		JamManBank _bank;
		LocalLibrary _library;
		IEnumerable<PatchCorrelationViewModel> _patchCorrelations;
		
		public SyncViewModel(JamManBank bankToSync, LocalLibrary library)
		{
			_bank = bankToSync;
			_library = library;

			// ToArray fixes the instances, so the user's choices persist; enumerating
			// GetPatchCorrelations again would build new view models.
			_patchCorrelations = this.GetPatchCorrelations().ToArray();

			foreach (var pc in _patchCorrelations)
			{
				// Each check covers the library and the other CreateNew view models, so when two
				// names clash the later one is renumbered.
				this.ForceUniqueImportPatchName(pc);
			}

			this.CreateNewJamList = true;
			this.NewJamListName = DateTime.Now.ToLongDateString();
		}

		public bool CreateNewJamList { get; set; }

		public string NewJamListName { get; set; }

		public bool KeepPatchLocations { get; set; }

		public LocalLibrary Library
		{
			get { return _library; }
		}

		/// <summary>
		/// Yields only the filled patches whose deep status is not Unmodified; the index passed is
		/// the device slot, not the position in the result.
		/// </summary>
		private IEnumerable<PatchCorrelationViewModel> GetPatchCorrelations()
		{
			for (int i = 0; i < _bank.Patches.Count; i++)
			{
				var jmp = (JamManPatch)_bank.Patches[i];

				// Skips both unchanged patches and empty default slots.
				if (jmp.DeepModifiedStatus != ModifiedStates.Unmodified && jmp.DeepModifiedStatus != ModifiedStates.DefaultEmpty)
				{
					var correlation = jmp.CreateLibraryPatchCorrelation();
					yield return new PatchCorrelationViewModel(this, correlation, i);
				}
			}
		}
	
		public IEnumerable<PatchCorrelationViewModel> PatchCorrelations
		{
			get { return _patchCorrelations; }
		}

		IEnumerable<PatchCorrelationViewModel> SelectedPatchCorrelations
		{
			get { return _patchCorrelations.Where(c => c.Action != SyncAction.None); }
		}

		public void SyncJamManBankToLibraryAsync(Action successHandler, Action<Exception> errorHandler)
		{
			var dialog = new FileProgressDialog
			{
				Title = "Sync Progress",
				CancelMode = DialogCancelMode.ClientCloses
			};

			dialog.Show();			
			JamList newJamList = null;
			if (this.CreateNewJamList)
			{
				newJamList = new JamList
				{
					Name = this.NewJamListName,
				};
			}

			// The callbacks below share this enumerator and advance it once per finished patch, so
			// patches sync one after another.
			var selectedCorrelationsEnum = this.SelectedPatchCorrelations.GetEnumerator();
			// The total is the sum of the selected patches' ProgressLength values, and the same
			// amounts are added back after each patch succeeds or fails.
			dialog.ProgressMax = this.SelectedPatchCorrelations.Sum(c => c.Model.DeviceObject.ProgressLength);
			// Starting at -1 makes the first increment give slot 0 when locations aren't kept.
			int sourcePatchIndex = -1;

			Action patchSyncAction = null;

			patchSyncAction = delegate()
			{
				if (selectedCorrelationsEnum.MoveNext())
				{
					var correlation = selectedCorrelationsEnum.Current;

					// Cancel is checked only before starting the next patch, so a running patch
					// finishes; the handler then reports success and no jam list is added.
					if (dialog.Canceling)
					{
						dialog.Close();
						successHandler();
						
						return;
					}

					dialog.StatusText = "Adding " + correlation.ImportPatchName.Quoted() + " to your library";

					this.SyncPatchAsync(correlation,
						(syncedLibPatch) =>
						{
							if (this.CreateNewJamList)
							{
								// Ensure a patch index isn't used more than once.
								if (this.KeepPatchLocations)
								{
									// With KeepPatchLocations a patch from device slot 7 goes to
									// list slot 7; otherwise synced patches are packed from slot 0
									// in order.
									sourcePatchIndex = _bank.Patches.IndexOf(correlation.Model.DeviceObject);
								}
								else
								{
									sourcePatchIndex++;
								}
								
								newJamList.Patches[sourcePatchIndex] = syncedLibPatch;
							}

							dialog.ProgressValue += correlation.Model.DeviceObject.ProgressLength;
							patchSyncAction();
						},
						(ex) =>
						{
							// A failure is shown in a message box, counted as progress and
							// skipped, and the chain goes on.
							MessageBox.Show(ex.FormatExceptionMessage("An error occurred while attempting to import a loop. "), "Loop Sync Failed", MessageBoxButton.OK);
							dialog.ProgressValue += correlation.Model.DeviceObject.ProgressLength;
							patchSyncAction();
						});
				}
				else
				{					
					dialog.Close();
					                                                                
					// finally makes successHandler run even if adding the jam list throws.
					try
					{
						if (this.CreateNewJamList)
						{
							this.Library.JamLists.Add(newJamList);
						}
					}
					finally
					{
						successHandler();
					}
				}
			};
			
			patchSyncAction();
		}

		private void SyncPatchAsync(PatchCorrelationViewModel correlationViewModel, Action<Patch> completionHandler, Action<Exception> errorHandler)
		{
			var correlation = correlationViewModel.Model;

			var target = correlation.LibraryObject;
			var action = IntegrationAction.Synchronize;
			

			if (correlationViewModel.Action == SyncAction.CreateNew)
			{
				// CreateNew copies the device patch into a fresh Patch; any other action
				// synchronizes into the existing library patch.
				action = IntegrationAction.CopyAllAsUnique;
				target = new Patch();
			}

			target.IntegrateFromAsync(correlation.DeviceObject, action,
				() => 
				{
					// Both the device and library patches take the chosen import name, and the
					// library copy is stamped with the sync time.
					correlation.DeviceObject.Name = target.Name = correlationViewModel.ImportPatchName;
					target.LastSyncDate = DateTime.Now;

					if (correlationViewModel.Action == SyncAction.CreateNew)
					{
						// Only new patches are added, because synchronized ones already sit in the
						// library.
						this.Library.Patches.Add(target);
					}

					// Clearing the deep status makes GetPatchCorrelations skip this patch on a
					// later sync unless it changes again.
					correlation.DeviceObject.ClearDeepModifiedStatus();
					
					completionHandler(target);
				}
			, errorHandler);			
		}

		internal void ForceUniqueImportPatchName(PatchCorrelationViewModel correlation)
		{
			var match = 2;
			// Matches a space and digits at the very end, as in "Groove 3".
			var numberPatteren = new System.Text.RegularExpressions.Regex(@" \d+\z");
			var finalName = correlation.ImportPatchName;

			// Loops until no library patch and no other CreateNew correlation uses the name:
			// "Groove" becomes "Groove 2", then "Groove 3" if that is taken too.
			while (this.Library.Patches.Any(p => p.Name == finalName) ||
				this.PatchCorrelations.Any(c => c != correlation && c.ActionIsCreateNew && c.ImportPatchName == finalName))
			{
				var m = numberPatteren.Match(finalName);

				if (m.Success)
				{
					match = int.Parse(m.Value) + 1;
					finalName = finalName.Substring(0, m.Index) + " " + match;
				}
				else
				{
					// On the first pass match is still 2; after that the name carries a number and
					// takes the branch above.
					finalName = finalName + " " + match;
				}
			}

			correlation.ImportPatchName = finalName;
		}
	}
}
