/*
 * Keeps an application-local clipboard as a single IDataObject in a static field, separate from
 * the system clipboard. Every setter and Clear replace that object wholesale and then raise
 * ContentsChanged with a null sender. Listeners learn of each change but not what changed.
 */
using System.Windows;

namespace Valvavel.WebApp.Framework
{
    public static class Clipboard
    {
        private static IDataObject _dataObject;

        public static event System.EventHandler ContentsChanged;

        public static void Clear()
        {
            _dataObject = null;
            OnContentsChanged();
        }

        public static bool ContainsData(string format)
        {
            if (_dataObject == null)
            {
                return false;
            }
            else
            {
                return _dataObject.GetDataPresent(format);
            }
        }

        /// <summary>
        /// Unlike ContainsData, this does not check for an empty clipboard, so callers should test
        /// ContainsData first. With nothing set, the call throws.
        /// </summary>
        public static object GetData(string format)
        {
            return _dataObject.GetData(format);
        }

        public static IDataObject GetDataObject()
        {
            return _dataObject;
        }

        /// <summary>
        /// Wraps the value in a new DataObject. See DataObject for how its formats are stored and
        /// read back.
        /// </summary>
        public static void SetData(string format, object data)
        {
            var dataObject = new DataObject();
            dataObject.SetData(format, data);
            SetDataObject(dataObject);
        }

        public static void SetDataObject(IDataObject dataObject)
        {
            _dataObject = dataObject;
            OnContentsChanged();
        }

        public static void SetText(string text)
        {
            var dataObject = new DataObject();
            dataObject.SetData("Text", text);
            SetDataObject(dataObject);
        }

        private static void OnContentsChanged()
        {
            if (ContentsChanged != null)
            {
                ContentsChanged(null, System.EventArgs.Empty);
            }
        }
    }
}
