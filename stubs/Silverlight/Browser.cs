// Stand-in for Silverlight's System.Windows.Documents text elements, System.Windows.Browser (the
// hosting page, which the desktop host does not have: its calls do nothing) and
// IsolatedStorageSettings, kept in a file beside the program.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Xml;

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public Brush Foreground { get; set; }
        public FontWeight FontWeight { get; set; }
        public double FontSize { get; set; }
    }

    public abstract class Inline : TextElement
    {
    }

    public sealed class Run : Inline
    {
        public string Text { get; set; }
    }

    public sealed class LineBreak : Inline
    {
    }

    public sealed class InlineCollection : PresentationFrameworkCollection<Inline>
    {
        public void Add(string text)
        {
            Add(new Run { Text = text });
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static HtmlDocument Document { get; } = new HtmlDocument();
        public static BrowserInformation BrowserInformation { get; } = new BrowserInformation();
        /// <summary>
        /// Always false in this stub. In Silverlight this is true when the plug-in runs in a page
        /// with access to the page's HTML enabled.
        /// </summary>
        public static bool IsEnabled { get { return false; } }
    }

    public sealed class BrowserInformation
    {
        /// <summary>The platform the plug-in runs on, as the browser names it.</summary>
        public string Platform
        {
            // Here the platform is picked from three fixed names by the desktop operating system.
            // In Silverlight it is the platform string that the hosting browser reports.
            get { return OperatingSystem.IsWindows() ? "Win32" : OperatingSystem.IsMacOS() ? "MacIntel" : "Linux x86_64"; }
        }
    }

    public sealed class HtmlWindow
    {
        public object Eval(string code)
        {
            // Runs nothing and gives null, unlike Silverlight, which evaluates the script in the
            // hosting page and returns its result.
            return null;
        }
    }

    public sealed class HtmlDocument
    {
        public HtmlElement Body { get; } = new HtmlElement();
    }

    public sealed class HtmlElement
    {
        public bool AttachEvent(string eventName, EventHandler<HtmlEventArgs> handler)
        {
            // Keeps no handler and returns true, so the handler is never called. Silverlight
            // attaches it to the page element's DOM event.
            return true;
        }
        public void Focus()
        {
        }
    }

    public sealed class HtmlEventArgs : EventArgs
    {
        public bool AltKey { get; internal set; }
        public bool CtrlKey { get; internal set; }
        public void PreventDefault() { }
        public void StopPropagation() { }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The application's settings, saved to "settings.xml" in the folder named by the
    /// environment variable SILVERLIGHT_ISOLATED_STORAGE (else the user's local application data).
    /// </summary>
    public sealed class IsolatedStorageSettings : IEnumerable<KeyValuePair<string, object>>
    {
        private static IsolatedStorageSettings _application;
        private readonly Dictionary<string, object> _values;
        private readonly string _file;

        private IsolatedStorageSettings(string file)
        {
            _file = file;
            _values = new Dictionary<string, object>();
            if (File.Exists(file))
                using (var reader = XmlReader.Create(file))
                    _values = (Dictionary<string, object>)Serializer.ReadObject(reader);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Save();
        }

        private static DataContractSerializer Serializer
        {
            get { return new DataContractSerializer(typeof(Dictionary<string, object>), new[] { typeof(DateTime), typeof(bool), typeof(int), typeof(string), typeof(double) }); }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (_application == null)
                {
                    var folder = Environment.GetEnvironmentVariable("SILVERLIGHT_ISOLATED_STORAGE");
                    if (string.IsNullOrEmpty(folder))
                        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IsolatedStorage");
                    Directory.CreateDirectory(folder);
                    _application = new IsolatedStorageSettings(Path.Combine(folder, "settings.xml"));
                }
                return _application;
            }
        }

        public object this[string key]
        {
            get { lock (_values) return _values[key]; }
            set { lock (_values) _values[key] = value; }
        }

        public int Count { get { lock (_values) return _values.Count; } }

        public bool Contains(string key)
        {
            lock (_values)
                return _values.ContainsKey(key);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (_values)
            {
                object stored;
                if (_values.TryGetValue(key, out stored) && stored is T typed)
                {
                    value = typed;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        public void Add(string key, object value)
        {
            lock (_values)
                _values.Add(key, value);
        }

        public bool Remove(string key)
        {
            lock (_values)
                return _values.Remove(key);
        }

        public void Save()
        {
            lock (_values)
                using (var writer = XmlWriter.Create(_file))
                    Serializer.WriteObject(writer, _values);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            lock (_values)
                return _values.ToList().GetEnumerator();
        }

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
