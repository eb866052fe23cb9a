/*
 * Base for command actions tied to a patch container view model, whose caption and enabled state
 * follow the container's current and selected patches. Both of the container's change events raise
 * property change notifications for CurrentCaption and CanExecute, so that bound controls read
 * them again.
 */
using System;
using System.Linq;

using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
  // An Action that maintains a reference to a PatchContainer, in order to monitor the SelectedPatches property of the container.
  // This Action's caption changes to reflect the currently selected patch
  public abstract class PatchContainerMonitoringAction : CommandAction
  {
    PatchContainerViewModel _patchContainer;
    protected PatchContainerViewModel PatchContainer {
      get {
        if (_patchContainer == null)
          throw new InvalidOperationException ("Attempting to access a disposed object");
        return _patchContainer;
      }
    }

    public PatchContainerMonitoringAction (PatchContainerViewModel patchContainer)
    {
      if (patchContainer == null)
        throw new ArgumentNullException ();
      _patchContainer = patchContainer;
      // Each event gets its own listener; the handler is static and receives the action as a
      // parameter, so the subscription itself holds no closure over this.
      var el = new WeakEventListener<PatchContainerMonitoringAction,PatchContainerViewModel,EventArgs> (this, patchContainer);
      _patchContainer.CurrentPatchChanged  += el.OnEvent;
      el.OnEventAction = _patchContainer_SelectedOrCurrentPatchChanged;

      el = new WeakEventListener<PatchContainerMonitoringAction,PatchContainerViewModel,EventArgs> (this, patchContainer);
      _patchContainer.SelectedPatchesChanged  += el.OnEvent;
      el.OnEventAction = _patchContainer_SelectedOrCurrentPatchChanged;
    }

    static void _patchContainer_SelectedOrCurrentPatchChanged ( PatchContainerMonitoringAction instance, object sender, EventArgs e)
    {
      instance.OnPropertyChanged ("CurrentCaption");
      instance.OnPropertyChanged ("CanExecute");
    }

    public override string CurrentCaption {
      get {
        // When executable, a current patch with at least one phrase is required, otherwise this
        // throws. One selected patch gives the default caption plus its quoted name; any other
        // count gives the caption followed by "selected loops".
        if (CanExecute) {
          if (PatchContainer.CurrentPatch == null || PatchContainer.CurrentPatch.Phrases.Count == 0)
            throw new InvalidOperationException ();
          var selectedCount = PatchContainer.SelectedViewPatches.Count ();
          if (selectedCount == 1)
            return this.Command.DefaultCaption + " " + PatchContainer.CurrentPatch.Name.Quoted ();
          else
            return this.Command.DefaultCaption + " selected loops";
        }
        else {
          return base.CurrentCaption;
        }
      }
    }

  }
}
