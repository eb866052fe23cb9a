/*
 * A DataGrid subclass that adds no behavior beyond what the base control provides.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Valvavel.Device.JamMan
{
    public class ContentsListDataGrid : DataGrid
    {
        public ContentsListDataGrid()
        {
        }
    }
}
