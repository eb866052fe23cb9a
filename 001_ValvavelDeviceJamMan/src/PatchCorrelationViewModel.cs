/*
 * Presents one device patch's pairing with a library patch to the sync screen: the chosen
 * SyncAction, the name the patch gets on import, its one-based slot number and the setting
 * differences. SettingsDifferences merges patch-level and phrase-level differences from the
 * correlation. StatusItemElements turns the device patch's deep modified status, plus those
 * differences, into WPF TextBlocks. Setting Action raises change notifications for every property
 * derived from the action, so bound controls refresh together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
	public class PatchCorrelationViewModel : PropertyChangedNotifier
	{
		int _devicePatchIndex;
		PatchCorrelation _correlation;
		SyncAction _action;
		SyncViewModel _owner;
		string _importPatchName;

		public PatchCorrelationViewModel(SyncViewModel owner, PatchCorrelation correlation, int devicePatchIndex)
		{
			_devicePatchIndex = devicePatchIndex; 
			_correlation = correlation;
			// Every correlation starts as CreateNew, so a patch is selected for import, with an
			// editable name, until its Action is changed.
			_action = SyncAction.CreateNew;
			_owner = owner;

			// Seeds the import name from the device patch; SyncViewModel may then renumber it to
			// make it unique.
			this.ImportPatchName = correlation.DeviceObject.Name;
		}
                                                     
		public System.Windows.Visibility SyncActionVisibility
		{
			// The action choice is visible only when a matched library patch exists; otherwise it
			// is collapsed.
			get { return (_correlation.LibraryObject == null) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; }
		}

		public bool PatchNameIsReadOnly
		{
			// The name can be edited only for CreateNew; any other action makes it read-only.
			get { return _action != SyncAction.CreateNew; }
		}

		public SyncAction Action
		{
			get { return _action; }
			set
			{
				_action = value;
				this.OnPropertyChanged("ActionIsNone");
				this.OnPropertyChanged("ActionIsCreateNew");
				this.OnPropertyChanged("ActionIsSync");
				this.OnPropertyChanged("Action");
				this.OnPropertyChanged("PatchNameIsReadOnly");
			}
		}

		public bool ActionIsCreateNew
		{
			get { return _action == SyncAction.CreateNew; }
			// This setter writes _action directly, so unlike Action it raises no change
			// notifications; false maps to None.
			set { if (value) _action = SyncAction.CreateNew; else _action = SyncAction.None; }
		}

		public string ImportPatchName
		{
			get { return _importPatchName; }
			set 
			{
				_importPatchName = value;
				this.OnPropertyChanged("ImportPatchName");
			}
		}

		public int DevicePatchLocationNumber
		{
			// Slots are shown one-based, so device index 0 is location 1.
			get { return _devicePatchIndex + 1; }
		}
	
		public bool HasSettingsDifferences
		{
			get
			{
				// Runs the whole lazy query each time, building fresh view models.
				return this.SettingsDifferences.Count() > 0;
			}
		}
		
		public IEnumerable<SettingDifferenceViewModel> SettingsDifferences
		{
			get
			{
				// Differences are reported only when a library patch exists; a device patch with
				// no library match yields an empty sequence.
				if (_correlation.LibraryObject != null)
				{
					var phraseSettingsDifferences =
						_correlation.PhraseCorrelations.SelectMany(pc => pc.SettingsDifferences);

					// Patch-level differences are flagged false and phrase-level ones true;
					// SettingDifferenceViewModel defines no Equals, so Union compares references
					// and keeps every newly built item.
					var viewModelDifferences = 
						_correlation.SettingsDifferences.Select(d => new SettingDifferenceViewModel(d, false))
						.Union(
							phraseSettingsDifferences.Select(d => new SettingDifferenceViewModel(d, true)));

					// Returned unevaluated, so each enumeration re-runs the query and creates new
					// objects.
					return viewModelDifferences;
				}
				else
				{
					return Enumerable.Empty<SettingDifferenceViewModel>();
				}				
			}
		}

		public IEnumerable<System.Windows.FrameworkElement> StatusItemElements
		{
			get
			{
				// The checks test single flag bits of a combined status, and New wins: a new patch
				// shows only "New" even if its audio bit is also set.
				if ((_correlation.DeviceObject.DeepModifiedStatus & ModifiedStates.New) == ModifiedStates.New) 
				{
					yield return new System.Windows.Controls.TextBlock { Text = "New" };
				}
				else if ((_correlation.DeviceObject.DeepModifiedStatus & ModifiedStates.AudioModified) == ModifiedStates.AudioModified) 
				{
					var txt = new System.Windows.Controls.TextBlock();
					txt.Inlines.Add(new System.Windows.Documents.Run { Text = "Audio", FontWeight = System.Windows.FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red) });
					txt.Inlines.Add(new System.Windows.Documents.Run { Text = " has changed", FontWeight = System.Windows.FontWeights.Normal });
					txt.FontWeight = System.Windows.FontWeights.Normal;
					
					yield return txt;
				}

				// One line per difference follows the status line; phrase-level settings get a
				// "Loop " prefix.
				foreach (var diff in this.SettingsDifferences)
				{
					var txt = new System.Windows.Controls.TextBlock();

					if (diff.IsPhraseSetting)
					{
						txt.Inlines.Add(new System.Windows.Documents.Run { Text = "Loop " + diff.SettingName, FontWeight = System.Windows.FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red) });
					}
					else
					{
						txt.Inlines.Add(new System.Windows.Documents.Run { Text = diff.SettingName, FontWeight = System.Windows.FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red) });
					}
					
					txt.Inlines.Add(new System.Windows.Documents.Run { Text = " is set to ", FontWeight = System.Windows.FontWeights.Normal });
					txt.Inlines.Add(new System.Windows.Documents.Run { Text = diff.LibraryDisplayValue, FontWeight = System.Windows.FontWeights.Bold });
					// Plain strings added to Inlines become runs that take the TextBlock's normal
					// weight.
					txt.Inlines.Add(" in the library and ");
					txt.Inlines.Add(new System.Windows.Documents.Run { Text = diff.DeviceDisplayValue, FontWeight = System.Windows.FontWeights.Bold });
					txt.Inlines.Add(" on the device");
					
					yield return txt;
				}
			}
		}

		/// <summary>
		/// Exposes the underlying correlation so SyncViewModel can reach its device and library
		/// patches.
		/// </summary>
		public PatchCorrelation Model
		{
			get { return _correlation; }
		}
	}
}
