/*
 * Turns an XDocument into a string that keeps its XML declaration, by saving it through a string
 * writer.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Valvavel.WebApp.Framework.Greenglass
{
    public static class XDocumentExtensions
    {
        /// <summary>The whole XML text, with the document's declaration (which ToString leaves out).</summary>
        public static string SaveAsString(this XDocument document, SaveOptions options = SaveOptions.None)
        {
            var writer = new Utf8StringWriter();
            document.Save(writer, options);
            return writer.ToString();
        }

        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                // Save writes this encoding's name into the declaration, so the text says utf-8; a
                // plain StringWriter would report UTF-16 there instead.
                get { return Encoding.UTF8; }
            }
        }
    }
}
