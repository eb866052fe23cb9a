/*
 * Wraps one SettingDifference for display, records whether it came from a phrase rather than from
 * the patch, and formats the device and library values the same way.
 */
namespace Valvavel.Device.JamMan
{
	public class SettingDifferenceViewModel
	{
		SettingDifference _difference;
		bool _isPhraseSetting;

		public SettingDifferenceViewModel(SettingDifference difference, bool isPhraseSetting)
		{
			_difference = difference;
			_isPhraseSetting = isPhraseSetting;
		}

		public string SettingName
		{
			get { return _difference.SettingName; }
		}

		public string DeviceDisplayValue
		{
			get
			{
				return this.FormatValue(_difference.DeviceValue);
			}
		}

		public string LibraryDisplayValue
		{
			get
			{
				return FormatValue(_difference.LibraryValue);
			}
		}

		public bool IsPhraseSetting
		{
			get { return _isPhraseSetting; }
		}   
		                             
		private string FormatValue(object value)
		{
			// A formatter supplied with the difference takes precedence; without one, the value's
			// own ToString is used.
			if (_difference.DisplayFormatter != null)
				return _difference.DisplayFormatter(value);
			else
				return value.ToString();
		}
	}
}
