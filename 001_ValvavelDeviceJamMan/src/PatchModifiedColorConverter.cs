/*
 * Turns a patch's modified status into a background brush for data binding. A value that is not an
 * IPatch, or an unmodified patch, gets opaque white; any other patch gets a faint tint.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace Valvavel.Device.JamMan
{
	public class PatchModifiedColorConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			IPatch patch = value as IPatch;
			if (patch != null && patch.DeepModifiedStatus != ModifiedStates.Unmodified)
			{
				byte blue = 0;
				byte green = 0;
				if ((patch.DeepModifiedStatus & ModifiedStates.Added) != 0)
					green = 255;
				if ((patch.DeepModifiedStatus & ModifiedStates.Removed) != 0)
					blue = 255;

				// Alpha 20 of 255 keeps the tint faint. Added lights the green channel and Removed
				// the red one, so both together give yellow. Any other modified status gives a
				// faint black.
				return new SolidColorBrush(Color.FromArgb((byte)20, blue, green, 0));
			}

			return new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
