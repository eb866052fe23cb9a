// Namespaces that files import but that hold no types of their own.
namespace Valvavel.WebApp.Framework.EditableData
{
}

namespace Valvavel.WebApp.Framework.Greenglass.PlaybackFile
{
}
