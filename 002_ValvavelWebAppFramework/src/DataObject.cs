/*
 * Implements IDataObject over a format-to-value dictionary held in a static field, so every
 * DataObject instance reads and writes the same store. Writes go straight into that dictionary and
 * overwrite any value under the same format. Reads check presence first, then return values only
 * for the Serializable format or for custom format names. Outside GetFormats, the autoConvert
 * arguments are accepted but don't change the outcome.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Valvavel.WebApp.Framework
{
    public class DataObject : IDataObject
    {
        private static Dictionary<string, object> _dataStore = new Dictionary<string, object>();

        public object GetData(string format)
        {
            return GetData(format, true);
        }

        public object GetData(System.Type format)
        {
            if (format == null)
            {
                throw new System.ArgumentNullException("format");
            }
            return GetData(format.FullName, true);
        }

        /// <summary>
        /// A missing format throws ArgumentException. A present FileDrop, Text or System.String
        /// format throws InvalidOperationException. Any other format goes through DeepCopier.Copy,
        /// so data stored for typeof(System.Uri) is read back under "System.Uri" and returned.
        /// </summary>
        public object GetData(string format, bool autoConvert)
        {
            if (GetDataPresent(format, autoConvert))
            {
                if (format == DataFormats.Serializable || !DataFormats.GetFormats().Contains(format))
                {
                    return DeepCopier.Copy(_dataStore[format]);
                }
                else
                {
                    throw new System.InvalidOperationException("Format not supported");
                }
            }
            else
            {
                throw new System.ArgumentException("No data is available for the data format");
            }
        }

        public bool GetDataPresent(string format)
        {
            return GetDataPresent(format, true);
        }

        /// <summary>
        /// Answers only for string, by checking the "System.String" key. Every other type reports
        /// false.
        /// </summary>
        public bool GetDataPresent(System.Type format)
        {
            if (format != typeof(string))
            {
                return false;
            }
            return GetDataPresent(DataFormats.StringFormat, true);
        }

        public bool GetDataPresent(string format, bool autoConvert)
        {
            return _dataStore.ContainsKey(format);
        }

        public string[] GetFormats()
        {
            return GetFormats(true);
        }

        /// <summary>
        /// The parameterless overload passes true and so always throws. Only false lists the stored
        /// keys.
        /// </summary>
        public string[] GetFormats(bool autoConvert)
        {
            if (autoConvert)
            {
                throw new System.NotImplementedException();
            }

            string[] formats = new string[_dataStore.Count];
            _dataStore.Keys.CopyTo(formats, 0);
            return formats;
        }

        /// <summary>
        /// Untyped data is stored under the Serializable format "PersistentObject".
        /// </summary>
        public void SetData(object data)
        {
            SetData(DataFormats.Serializable, data);
        }

        public void SetData(string format, object data)
        {
            SetData(format, data, true);
        }

        public void SetData(System.Type format, object data)
        {
            if (format == null)
            {
                throw new System.ArgumentNullException("format");
            }
            SetData(format.FullName, data);
        }

        public void SetData(string format, object data, bool autoConvert)
        {
            if (format == null)
            {
                throw new System.ArgumentNullException("format");
            }
            _dataStore[format] = data;
        }
    }
}
