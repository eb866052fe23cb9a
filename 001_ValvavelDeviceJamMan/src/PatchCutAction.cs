/*
 * Cut runs the full delete with its audio backup forced on, then puts the resulting undo records
 * on the clipboard in the multi-loop format that paste reads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
    public sealed class PatchCutAction : PatchDeleteAction
    {
        public PatchCutAction(PatchContainerViewModel patchContainer)
            : base(patchContainer)
        {
            this.Command = AppCommands.Cut;
        }

        protected override void OnDeleteExecutedAsync(object memento)
        {
            base.OnDeleteExecutedAsync(memento);

            Valvavel.WebApp.Framework.Clipboard.SetData("Valvavel.Device.JamMan.Patch-Multi", memento);
        }
    }
}
