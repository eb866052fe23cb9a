/*
 * Turns a patch's deep modified status into a small icon for data binding, and works in one
 * direction only. The bitmaps are static, so every converter instance shares the same four images.
 * The flags are tested in order of precedence: settings and audio together, then settings alone,
 * then audio alone, then imported. A status with none of these gives no icon.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Valvavel.Device.JamMan;

namespace Valvavel.Device.JamMan
{
	public class PatchModifiedImageConverter : IValueConverter
	{
		private static BitmapImage _audioModifiedImage =
			new BitmapImage(new Uri("Graphics/Small/AudioMod.png", UriKind.Relative));

		private static BitmapImage _settingsModifiedImage =
			new BitmapImage(new Uri("Graphics/Small/Settings.png", UriKind.Relative));

		private static BitmapImage _allModifiedImage =
			new BitmapImage(new Uri("Graphics/Small/SettingsAndAudioMod.png", UriKind.Relative));

		private static BitmapImage _newPatchImage =
			new BitmapImage(new Uri("Graphics/Small/NewSong.png", UriKind.Relative));

		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			IPatch patch = value as IPatch;
			// Any value that is not an IPatch, null included, is rejected with ArgumentException.
			if (patch == null) { throw new ArgumentException(); }
            ModifiedStates deepModifiedStates = patch.DeepModifiedStatus;
		    // Both bits must be set, because the masked value has to equal the pair. For example,
		    // SettingsModified|Imported masks to SettingsModified alone, so it falls through to
		    // the settings icon.
		    if ((deepModifiedStates & (ModifiedStates.SettingsModified | ModifiedStates.AudioModified)) ==
		        (ModifiedStates.SettingsModified | ModifiedStates.AudioModified))
		    {
		        return _allModifiedImage;
		    }

            if ((deepModifiedStates & (ModifiedStates.SettingsModified)) ==
                ModifiedStates.SettingsModified)
            {
                return _settingsModifiedImage;
            }
            
            if ((deepModifiedStates & (ModifiedStates.AudioModified)) ==
                ModifiedStates.AudioModified)
            { 
                return _audioModifiedImage;
            }

            // Imported is tested last, so a patch that is imported and also modified shows its
            // modified icon instead of the new-patch icon.
            if ((deepModifiedStates & (ModifiedStates.Imported)) ==
                ModifiedStates.Imported)
            { 
                return _newPatchImage;
            }

          
            // Null means the bound image shows nothing.
            return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}
