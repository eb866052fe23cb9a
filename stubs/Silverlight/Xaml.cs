// Stand-in for Silverlight's XAML runtime: Application.LoadComponent builds the element tree of an
// embedded .xaml (xmlns to CLR namespace, attribute strings converted to the property's type,
// property elements, content, x:Key resources, StaticResource, merged dictionaries, event
// attributes bound to the root's handler methods, {Binding} kept on the element). Templates and
// styles are kept as XAML and built on demand. Attributes with no property here are skipped.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    public class ResourceDictionary : IDictionary<object, object>
    {
        private readonly Dictionary<object, object> _entries = new Dictionary<object, object>();
        private Uri _source;

        public PresentationFrameworkCollection<ResourceDictionary> MergedDictionaries { get; } = new PresentationFrameworkCollection<ResourceDictionary>();

        /// <summary>Loads the dictionary's entries from the XAML file named (relative to the application assembly).</summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                if (value != null)
                    Markup.XamlLoader.LoadComponent(this, value);
            }
        }

        public object this[object key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { _entries[key] = value; }
        }

        public bool Contains(object key)
        {
            object value;
            return TryGetValue(key, out value);
        }

        public bool TryGetValue(object key, out object value)
        {
            if (_entries.TryGetValue(key, out value))
                return true;
            foreach (var merged in MergedDictionaries.Reverse())
                if (merged.TryGetValue(key, out value))
                    return true;
            return false;
        }

        public void Add(object key, object value) { _entries.Add(key, value); }
        public bool ContainsKey(object key) { return Contains(key); }
        public bool Remove(object key) { return _entries.Remove(key); }
        public ICollection<object> Keys { get { return _entries.Keys; } }
        public ICollection<object> Values { get { return _entries.Values; } }
        public int Count { get { return _entries.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(KeyValuePair<object, object> item) { _entries.Add(item.Key, item.Value); }
        public void Clear() { _entries.Clear(); }
        public bool Contains(KeyValuePair<object, object> item) { return _entries.Contains(item); }
        public void CopyTo(KeyValuePair<object, object>[] array, int arrayIndex) { ((ICollection<KeyValuePair<object, object>>)_entries).CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<object, object> item) { return _entries.Remove(item.Key); }
        public IEnumerator<KeyValuePair<object, object>> GetEnumerator() { return _entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _entries.GetEnumerator(); }
    }

    /// <summary>XAML kept to be built later (templates, styles).</summary>
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal XElement Xaml;
        internal Markup.XamlLoader.Context Context;

        /// <summary>Builds a new copy of the template's content.</summary>
        public DependencyObject LoadContent()
        {
            var content = Xaml == null ? null : Xaml.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains("."));
            if (content == null)
                return null;
            var element = Context.Build(content, true);
            return element as DependencyObject;
        }
    }

    public class DataTemplate : FrameworkTemplate
    {
        public object DataType { get; set; }
    }

    public class HierarchicalDataTemplate : DataTemplate
    {
        public Binding ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
    }

    /// <summary>
    /// In this stub, a Style has no Setters collection: its setters stay inside the kept XAML.
    /// Silverlight's Style holds them as a SetterBaseCollection and does not derive from
    /// FrameworkTemplate.
    /// </summary>
    public class Style : FrameworkTemplate
    {
        public Style() { }
        public Style(Type targetType)
        {
            TargetType = targetType;
        }
        public Type TargetType { get; set; }
        public Style BasedOn { get; set; }
    }

    public class Setter
    {
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }

    public class ItemsPanelTemplate : FrameworkTemplate
    {
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }
        public string Name { get; private set; }
    }

    public static class XamlReader
    {
        public static object Load(string xaml)
        {
            var context = new XamlLoader.Context(null, Assembly.GetCallingAssembly());
            return context.Build(XElement.Parse(xaml), true);
        }
    }

    /// <summary>Converts XAML attribute strings (and binding results) to a property's type.</summary>
    public static class XamlValues
    {
        private static readonly char[] Separators = { ',', ' ' };

        public static object Convert(object value, Type type)
        {
            if (value == null || type == null || type.IsInstanceOfType(value))
                return value;
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
                return Convert(value, underlying);
            var s = value as string;
            if (s == null)
            {
                if (type == typeof(string))
                    return value.ToString();
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !type.IsEnum)
                    return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return value;
            }
            s = s.Trim();
            if (type == typeof(object))
                return s;
            if (type.IsEnum)
                return Enum.Parse(type, s, true);
            if (type == typeof(double))
                return s == "Auto" ? double.NaN : s == "Infinity" ? double.PositiveInfinity : double.Parse(s, CultureInfo.InvariantCulture);
            if (type == typeof(Uri))
                return new Uri(s, UriKind.RelativeOrAbsolute);
            if (type == typeof(ImageSource) || type == typeof(BitmapImage))
                return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            if (type == typeof(Brush) || type == typeof(SolidColorBrush))
                return new SolidColorBrush(ParseColor(s));
            if (type == typeof(Color))
                return ParseColor(s);
            if (type == typeof(Thickness))
            {
                var n = Numbers(s);
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(CornerRadius))
                return new CornerRadius(Numbers(s)[0]);
            if (type == typeof(GridLength))
            {
                if (s == "Auto")
                    return GridLength.Auto;
                if (s.EndsWith("*"))
                    return new GridLength(s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
                return new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Point))
            {
                var n = Numbers(s);
                return new Point(n[0], n[1]);
            }
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
            if (type == typeof(Duration))
                return new Duration(TimeSpan.Parse(s, CultureInfo.InvariantCulture));
            if (type == typeof(FontWeight))
                return typeof(FontWeights).GetProperty(s).GetValue(null);
            if (type == typeof(FontFamily))
                return new FontFamily(s);
            if (type == typeof(Cursor))
                return typeof(Cursors).GetProperty(s).GetValue(null);
            if (type == typeof(Type))
                return XamlLoader.FindType(s, XamlLoader.PresentationNamespaces);
            return System.Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }

        private static double[] Numbers(string s)
        {
            return s.Split(Separators, StringSplitOptions.RemoveEmptyEntries).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        }

        private static Color ParseColor(string s)
        {
            if (s.StartsWith("#"))
            {
                var hex = s.Substring(1);
                if (hex.Length == 6)
                    hex = "FF" + hex;
                var v = uint.Parse(hex, NumberStyles.HexNumber);
                return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            }
            var named = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            // An unknown color name gives Black in this stub, whereas Silverlight fails to parse
            // it.
            return named != null ? (Color)named.GetValue(null) : Colors.Black;
        }
    }

    public static class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        internal static readonly string[] PresentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes",
            "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Documents",
            "System.Windows.Data"
        };

        private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();

        /// <summary>Builds the XAML resource "/Assembly;component/path.xaml" into the component given.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var text = resourceLocator.OriginalString;
            Assembly assembly;
            string path;
            var marker = text.IndexOf(";component/", StringComparison.Ordinal);
            if (marker >= 0)
            {
                var name = text.Substring(0, marker).TrimStart('/');
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(name);
                path = text.Substring(marker + ";component/".Length);
            }
            else
            {
                assembly = Application.Current != null ? Application.Current.GetType().Assembly : Assembly.GetEntryAssembly();
                path = text.TrimStart('/');
            }
            // The path is read directly as a manifest resource name in this stub, whereas
            // Silverlight reads the compiled .xaml from the assembly's generated resources.
            using (var stream = assembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                    throw new IOException("XAML resource not found: " + resourceLocator.OriginalString);
                var root = XDocument.Load(stream).Root;
                new Context(component, assembly).Fill(component, root, true);
            }
        }

        internal static Type FindType(string name, IEnumerable<string> namespaces)
        {
            foreach (var ns in namespaces)
            {
                var full = ns + "." + name;
                Type type;
                lock (_typeCache)
                {
                    if (!_typeCache.TryGetValue(full, out type))
                        _typeCache[full] = type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(t => t != null);
                }
                if (type != null)
                    return type;
            }
            return null;
        }

        internal sealed class Context
        {
            private readonly object _root;
            private readonly Assembly _assembly;

            public Context(object root, Assembly assembly)
            {
                _root = root;
                _assembly = assembly;
            }

            private static IEnumerable<string> Namespaces(XNamespace xmlns)
            {
                var uri = xmlns.NamespaceName;
                if (uri.StartsWith("clr-namespace:"))
                    return new[] { uri.Substring("clr-namespace:".Length).Split(';')[0] };
                return PresentationNamespaces;
            }

            private static Type ResolveType(XName name)
            {
                var type = FindType(name.LocalName, Namespaces(name.Namespace));
                // In this stub, an unknown type throws InvalidOperationException, and so do a
                // missing event handler and an unfound StaticResource. Silverlight raises
                // XamlParseException for these.
                if (type == null)
                    throw new InvalidOperationException("XAML type not found: " + name);
                return type;
            }

            /// <summary>Creates the object of an element and fills it; a template builds a fresh name scope.</summary>
            public object Build(XElement element, bool newScope)
            {
                var obj = Activator.CreateInstance(ResolveType(element.Name));
                Fill(obj, element, newScope);
                return obj;
            }

            private FrameworkElement _scope;

            public void Fill(object obj, XElement element, bool newScope)
            {
                var outerScope = _scope;
                if (newScope && obj is FrameworkElement scopeRoot)
                {
                    scopeRoot.NameScope = new Dictionary<string, object>();
                    _scope = scopeRoot;
                }
                try
                {
                    FillCore(obj, element);
                }
                finally
                {
                    _scope = outerScope;
                }
            }

            private void FillCore(object obj, XElement element)
            {
                var type = obj.GetType();
                var name = (string)element.Attribute(X + "Name") ?? (string)element.Attribute("Name");
                if (name != null)
                {
                    if (obj is FrameworkElement fe)
                        fe.Name = name;
                    if (_scope != null)
                        _scope.NameScope[name] = obj;
                }
                foreach (var attribute in element.Attributes())
                {
                    if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace == X || attribute.Name.LocalName == "Name")
                        continue;
                    SetMember(obj, type, attribute.Name, attribute.Value);
                }
                if (obj is FrameworkTemplate template)
                {
                    template.Xaml = element;
                    template.Context = this;
                    return;
                }
                foreach (var child in element.Elements())
                {
                    var local = child.Name.LocalName;
                    if (local.Contains("."))
                        SetPropertyElement(obj, type, child);
                    else
                        AddContent(obj, Build(child, false), (string)child.Attribute(X + "Key"));
                }
                if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
                    AddContent(obj, element.Value.Trim(), null);
            }

            private void SetMember(object obj, Type type, XName attributeName, string text)
            {
                var local = attributeName.LocalName;
                if (local.Contains("."))
                {
                    var parts = local.Split('.');
                    var owner = FindType(parts[0], Namespaces(attributeName.Namespace == XNamespace.None ? XNamespace.Get("presentation") : attributeName.Namespace));
                    var dp = owner == null ? null : FindDependencyProperty(owner, parts[1]);
                    if (dp != null && obj is DependencyObject d)
                        Assign(d, dp, dp.PropertyType, text);
                    return;
                }
                var evt = type.GetEvent(local);
                if (evt != null)
                {
                    var method = _root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method == null)
                        throw new InvalidOperationException("XAML event handler not found: " + text);
                    evt.AddEventHandler(obj, Delegate.CreateDelegate(evt.EventHandlerType, _root, method));
                    return;
                }
                var property = type.GetProperty(local, BindingFlags.Instance | BindingFlags.Public);
                if (property == null)
                    return;
                var dependencyProperty = obj is DependencyObject ? FindDependencyProperty(type, local) : null;
                if (dependencyProperty != null)
                    Assign((DependencyObject)obj, dependencyProperty, property.PropertyType, text);
                else if (property.CanWrite)
                    property.SetValue(obj, Resolve(text, property.PropertyType, obj));
            }

            private void Assign(DependencyObject d, DependencyProperty dp, Type type, string text)
            {
                var value = Resolve(text, type, d);
                if (value is Binding binding && !typeof(BindingBase).IsAssignableFrom(type))
                    d.SetBindingCore(dp, binding);
                else
                    d.SetValue(dp, value);
            }

            internal static DependencyProperty FindDependencyProperty(Type type, string name)
            {
                var field = type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                return field == null ? null : field.GetValue(null) as DependencyProperty;
            }

            /// <summary>Converts an attribute string, handling the markup extensions.</summary>
            private object Resolve(string text, Type type, object target)
            {
                var t = text.Trim();
                if (t.StartsWith("{}"))
                    return XamlValues.Convert(t.Substring(2), type);
                if (!t.StartsWith("{") || !t.EndsWith("}"))
                    return XamlValues.Convert(text, type);
                var body = t.Substring(1, t.Length - 2).Trim();
                var space = body.IndexOf(' ');
                var kind = space < 0 ? body : body.Substring(0, space);
                var rest = space < 0 ? string.Empty : body.Substring(space + 1).Trim();
                switch (kind)
                {
                    case "x:Null":
                        return null;
                    case "StaticResource":
                        return XamlValues.Convert(FindResource(rest, target), type);
                    // A TemplateBinding gives null in this stub. Silverlight links the property to
                    // the same-named property of the control the template is applied to.
                    case "TemplateBinding":
                        return null;
                    case "Binding":
                        return ParseBinding(rest, target);
                    default:
                        return XamlValues.Convert(text, type);
                }
            }

            private object FindResource(string key, object target)
            {
                if (target is FrameworkElement fe)
                {
                    var found = fe.FindResource(key);
                    if (found != null)
                        return found;
                }
                if (_scope != null && _scope.FindResource(key) is object inScope)
                    return inScope;
                if (_root is ResourceDictionary rd && rd.Contains(key))
                    return rd[key];
                if (_root is Application app && app.Resources.Contains(key))
                    return app.Resources[key];
                if (_root is FrameworkElement rootElement && rootElement.Resources.Contains(key))
                    return rootElement.Resources[key];
                if (Application.Current != null && Application.Current.Resources.Contains(key))
                    return Application.Current.Resources[key];
                throw new InvalidOperationException("StaticResource not found: " + key);
            }

            private Binding ParseBinding(string text, object target)
            {
                var binding = new Binding();
                foreach (var part in SplitTopLevel(text))
                {
                    var eq = part.IndexOf('=');
                    if (eq < 0)
                    {
                        binding.Path = new PropertyPath(part);
                        continue;
                    }
                    var key = part.Substring(0, eq).Trim();
                    var value = part.Substring(eq + 1).Trim();
                    // Keys other than these eight, such as RelativeSource, StringFormat or
                    // FallbackValue, are dropped silently in this stub. Silverlight's binding
                    // parser applies them.
                    switch (key)
                    {
                        case "Path": binding.Path = new PropertyPath(value); break;
                        case "Mode": binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), value); break;
                        case "Converter": binding.Converter = (IValueConverter)Resolve(value, typeof(IValueConverter), target); break;
                        case "ConverterParameter": binding.ConverterParameter = Resolve(value, typeof(object), target); break;
                        case "ElementName": binding.ElementName = value; break;
                        case "Source": binding.Source = Resolve(value, typeof(object), target); break;
                        case "ValidatesOnExceptions": binding.ValidatesOnExceptions = bool.Parse(value); break;
                        case "NotifyOnValidationError": binding.NotifyOnValidationError = bool.Parse(value); break;
                    }
                }
                return binding;
            }

            private static IEnumerable<string> SplitTopLevel(string text)
            {
                int depth = 0, start = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '{') depth++;
                    else if (text[i] == '}') depth--;
                    else if (text[i] == ',' && depth == 0)
                    {
                        yield return text.Substring(start, i - start).Trim();
                        start = i + 1;
                    }
                }
                if (start < text.Length && text.Substring(start).Trim().Length > 0)
                    yield return text.Substring(start).Trim();
            }

            private void SetPropertyElement(object obj, Type type, XElement element)
            {
                var parts = element.Name.LocalName.Split('.');
                var children = element.Elements().Select(c => new KeyValuePair<string, object>((string)c.Attribute(X + "Key"), Build(c, false))).ToList();
                var ownerType = FindType(parts[0], Namespaces(element.Name.Namespace));
                if (ownerType != null && !ownerType.IsAssignableFrom(type))
                {
                    var dp = FindDependencyProperty(ownerType, parts[1]);
                    if (dp != null && obj is DependencyObject d && children.Count > 0)
                        d.SetValue(dp, children[0].Value);
                    return;
                }
                var property = type.GetProperty(parts[1], BindingFlags.Instance | BindingFlags.Public);
                if (property == null)
                    return;
                var current = property.GetValue(obj);
                var single = children.Count == 1 && property.PropertyType.IsInstanceOfType(children[0].Value);
                if (single && property.CanWrite && !(current is IList && !(children[0].Value is IList)))
                {
                    var dp = obj is DependencyObject ? FindDependencyProperty(type, parts[1]) : null;
                    if (dp != null)
                        ((DependencyObject)obj).SetValue(dp, children[0].Value);
                    else
                        property.SetValue(obj, children[0].Value);
                    return;
                }
                foreach (var child in children)
                    AddTo(current, child.Value, child.Key);
            }

            private static void AddTo(object collection, object item, string key)
            {
                if (collection is ResourceDictionary dictionary)
                {
                    if (key == null && item is ResourceDictionary merged)
                        dictionary.MergedDictionaries.Add(merged);
                    else
                        dictionary[key ?? ImplicitKey(item)] = item;
                }
                else if (collection is IList list)
                    list.Add(item);
                else
                    collection.GetType().GetMethod("Add", new[] { item.GetType() })?.Invoke(collection, new[] { item });
            }

            private static object ImplicitKey(object item)
            {
                if (item is Style style)
                    return style.TargetType;
                if (item is DataTemplate template)
                    return template.DataType;
                // An unkeyed resource that is neither a Style nor a DataTemplate is keyed by the
                // item itself in this stub. Silverlight requires an x:Key and reports a parse
                // error.
                return item;
            }

            private void AddContent(object obj, object child, string key)
            {
                var attribute = obj.GetType().GetCustomAttribute<ContentPropertyAttribute>(true);
                if (attribute != null)
                {
                    var property = obj.GetType().GetProperty(attribute.Name);
                    var current = property.GetValue(obj);
                    if (current is IList || current is ResourceDictionary)
                        AddTo(current, child, key);
                    else
                        property.SetValue(obj, XamlValues.Convert(child, property.PropertyType));
                    return;
                }
                switch (obj)
                {
                    case ResourceDictionary dictionary:
                        AddTo(dictionary, child, key);
                        break;
                    case Application app:
                        AddTo(app.Resources, child, key);
                        break;
                    case Panel panel:
                        panel.Children.Add((UIElement)child);
                        break;
                    case ItemsControl items:
                        items.Items.Add(child);
                        break;
                    case ContentControl content:
                        content.Content = child;
                        break;
                    case UserControl user:
                        user.Content = (UIElement)child;
                        break;
                    case Border border:
                        border.Child = (UIElement)child;
                        break;
                    case Viewbox viewbox:
                        viewbox.Child = (UIElement)child;
                        break;
                    case Controls.Primitives.Popup popup:
                        popup.Child = (UIElement)child;
                        break;
                    case TextBlock textBlock:
                        if (child is string s)
                            textBlock.Text = s;
                        else
                            textBlock.Inlines.Add((Documents.Inline)child);
                        break;
                    case TextBox textBox:
                        textBox.Text = (string)child;
                        break;
                    case Media.Animation.Storyboard storyboard:
                        storyboard.Children.Add((Media.Animation.Timeline)child);
                        break;
                    case TransformGroup group:
                        group.Children.Add((Transform)child);
                        break;
                    case IList list:
                        list.Add(child);
                        break;
                }
            }
        }
    }
}
