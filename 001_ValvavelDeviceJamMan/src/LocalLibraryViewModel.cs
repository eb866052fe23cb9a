/*
 * Wraps a LocalLibrary model in the shared patch-container view model and keeps its own typed
 * reference to that model.
 */
using Microsoft.Expression.Interactivity.Core;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
    public class LocalLibraryViewModel : PatchContainerViewModel
    {
        private LocalLibrary _model;

        public LocalLibraryViewModel(LocalLibrary libraryModel)
            : base(libraryModel)
        {
            _model = libraryModel;
        }
    }
}
