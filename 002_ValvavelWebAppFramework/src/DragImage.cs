using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvavel.WebApp.Framework
{
    /// <summary>
    /// What moves with the pointer during a drag: the dragged elements, offset by the hotspot
    /// transform, with the current drop effect.
    /// </summary>
    internal class DragImage : Control
    {
        public DragDropEffects DragDropEffect { get; set; }
        public FrameworkElement[] DragElements { get; set; }
        public Transform DragOffsetXform { get; set; }
    }
}
