/*
 * Declares a data container whose contents are read, tested and stored by format. The format is
 * given as a string or a Type, and some overloads also take an autoConvert flag.
 */
using System;

namespace Valvavel.WebApp.Framework
{
	/// <summary>
	/// Format-independent container for transferred data
	/// </summary>
	public interface IDataObject
	{
		object GetData(string format);
		object GetData(Type format);
		object GetData(string format, bool autoConvert);

		bool GetDataPresent(string format);
		bool GetDataPresent(Type format);
		bool GetDataPresent(string format, bool autoConvert);

		string[] GetFormats();
		string[] GetFormats(bool autoConvert);

		void SetData(object data);
		void SetData(string format, object data);
		void SetData(Type format, object data);
		void SetData(string format, object data, bool autoConvert);
	}
}
