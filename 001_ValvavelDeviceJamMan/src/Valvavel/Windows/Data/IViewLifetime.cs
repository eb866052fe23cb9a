/*
 * Gives an implementer one readable and writable untyped value slot.
 */
namespace Valvavel.Windows.Data
{
    internal interface IViewLifetime
    {
        object ViewManagerData { get; set; }
    }
}
