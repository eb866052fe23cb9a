// Stand-in for Silverlight's dependency property system: a value store with change callbacks,
// attached properties, inherited DataContext and bindings that are read and written on demand.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) : this(null, propertyChangedCallback) { }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }
        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class DependencyProperty
    {
        public static readonly object UnsetValue = new object();

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata, bool attached)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            Metadata = metadata ?? new PropertyMetadata(null, null);
            IsAttached = attached;
        }

        internal string Name { get; private set; }
        internal Type PropertyType { get; private set; }
        internal Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }
        internal bool IsAttached { get; private set; }
        internal bool Inherits { get; set; }

        /// <summary>The metadata default; a null default of a value type reads as that type's default.</summary>
        internal object DefaultValue
        {
            get
            {
                var value = Metadata.DefaultValue;
                if (value == null && PropertyType.IsValueType && Nullable.GetUnderlyingType(PropertyType) == null)
                    value = Activator.CreateInstance(PropertyType);
                return value;
            }
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata, false);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata, true);
        }

        public override string ToString()
        {
            return OwnerType.Name + "." + Name;
        }
    }

    public abstract class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();
        private readonly Dictionary<DependencyProperty, Binding> _bindings = new Dictionary<DependencyProperty, Binding>();

        public Dispatcher Dispatcher
        {
            get { return Dispatcher.UI; }
        }

        public bool CheckAccess()
        {
            return Dispatcher.CheckAccess();
        }

        /// <summary>The parent that inherited values (DataContext) come from.</summary>
        internal virtual DependencyObject InheritanceParent
        {
            get { return null; }
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            if (_values.TryGetValue(dp, out value))
                return value;
            Binding binding;
            if (_bindings.TryGetValue(dp, out binding))
                return binding.Evaluate(this, dp);
            if (dp.Inherits && InheritanceParent != null)
                return InheritanceParent.GetValue(dp);
            return dp.DefaultValue;
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : DependencyProperty.UnsetValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            Binding binding;
            if (_bindings.TryGetValue(dp, out binding))
            {
                if (binding.Mode == BindingMode.TwoWay)
                {
                    var before = GetValue(dp);
                    binding.WriteBack(this, value);
                    Changed(dp, before, GetValue(dp));
                    return;
                }
                _bindings.Remove(dp);
            }
            var old = GetValue(dp);
            _values[dp] = value;
            Changed(dp, old, value);
        }

        public void ClearValue(DependencyProperty dp)
        {
            var old = GetValue(dp);
            _values.Remove(dp);
            _bindings.Remove(dp);
            Changed(dp, old, GetValue(dp));
        }

        internal void SetBindingCore(DependencyProperty dp, Binding binding)
        {
            var old = GetValue(dp);
            _values.Remove(dp);
            _bindings[dp] = binding;
            Changed(dp, old, GetValue(dp));
        }

        /// <summary>The properties whose bindings write back to their source.</summary>
        internal IEnumerable<DependencyProperty> TwoWayProperties
        {
            get
            {
                foreach (var pair in _bindings)
                    if (pair.Value.Mode == BindingMode.TwoWay)
                        yield return pair.Key;
            }
        }

        internal Binding GetBindingCore(DependencyProperty dp)
        {
            Binding binding;
            _bindings.TryGetValue(dp, out binding);
            return binding;
        }

        private void Changed(DependencyProperty dp, object old, object value)
        {
            if (Equals(old, value))
                return;
            var args = new DependencyPropertyChangedEventArgs(dp, old, value);
            if (dp.Metadata.PropertyChangedCallback != null)
                dp.Metadata.PropertyChangedCallback(this, args);
            OnValueChanged(args);
        }

        internal virtual void OnValueChanged(DependencyPropertyChangedEventArgs e)
        {
        }
    }

    public class PropertyPath
    {
        public PropertyPath(object parameter)
        {
            Parameter = parameter;
            Path = parameter as string ?? (parameter is DependencyProperty dp ? dp.Name : null);
        }

        public PropertyPath(string path, params object[] pathParameters)
        {
            Path = path;
        }

        public string Path { get; private set; }
        internal object Parameter { get; private set; }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode
    {
        OneWay = 1,
        OneTime = 2,
        TwoWay = 3
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
    }

    public class BindingExpressionBase
    {
    }

    /// <summary>
    /// A binding is kept on its target and read (or, TwoWay, written) through reflection when the
    /// target property is read or set; no change notifications are listened to.
    /// </summary>
    public class Binding : BindingBase
    {
        public Binding()
        {
            Mode = BindingMode.OneWay;
        }

        public Binding(string path) : this()
        {
            Path = new PropertyPath(path);
        }

        public object Source { get; set; }
        public BindingMode Mode { get; set; }
        public PropertyPath Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public string ElementName { get; set; }
        public bool ValidatesOnExceptions { get; set; }
        public bool NotifyOnValidationError { get; set; }

        private object ResolveSource(DependencyObject target, bool dataContextTarget = false)
        {
            if (Source != null)
                return Source;
            if (ElementName != null && target is FrameworkElement fe)
                return fe.FindName(ElementName);
            if (dataContextTarget)
                return target.InheritanceParent == null ? null : target.InheritanceParent.GetValue(FrameworkElement.DataContextProperty);
            return target.GetValue(FrameworkElement.DataContextProperty);
        }

        private static string[] Steps(PropertyPath path)
        {
            var text = path == null ? null : path.Path;
            if (string.IsNullOrEmpty(text) || text == ".")
                return new string[0];
            // Each dot-separated step is looked up only as a public instance property of the
            // current value. Indexers such as [0] and parenthesized attached properties in a path
            // therefore never resolve here, although Silverlight's property path syntax accepts
            // both.
            return text.Split('.');
        }

        internal object Evaluate(DependencyObject target, DependencyProperty dp)
        {
            object value = ResolveSource(target, dp == FrameworkElement.DataContextProperty);
            if (Path != null && Path.Parameter is DependencyProperty sourceDp)
                value = value is DependencyObject d ? d.GetValue(sourceDp) : null;
            else
                foreach (var step in Steps(Path))
                {
                    // A path that does not resolve leaves the target at its default value.
                    var property = value == null ? null : value.GetType().GetProperty(step, BindingFlags.Public | BindingFlags.Instance);
                    if (property == null)
                        return dp.DefaultValue;
                    value = property.GetValue(value);
                }
            if (Converter != null)
                value = Converter.Convert(value, dp.PropertyType, ConverterParameter, CultureInfo.CurrentCulture);
            // As the binding engine does, the value is converted to the target property's type.
            return Markup.XamlValues.Convert(value, dp.PropertyType);
        }

        internal void WriteBack(DependencyObject target, object value)
        {
            object source = ResolveSource(target);
            var steps = Steps(Path);
            for (int i = 0; i < steps.Length - 1 && source != null; i++)
                source = source.GetType().GetProperty(steps[i]).GetValue(source);
            if (source == null || steps.Length == 0)
                return;
            var property = source.GetType().GetProperty(steps[steps.Length - 1]);
            try
            {
                if (Converter != null)
                    value = Converter.ConvertBack(value, property.PropertyType, ConverterParameter, CultureInfo.CurrentCulture);
                property.SetValue(source, Markup.XamlValues.Convert(value, property.PropertyType));
            }
            catch (Exception ex)
            {
                // The source refuses the value and keeps its own: the binding engine reports it as
                // a validation error where the binding asks for that, and drops it otherwise.
                while (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                // The refused value only writes a line to the plug-in output. No error is attached
                // to the target and NotifyOnValidationError is never read, whereas Silverlight
                // records the error on the target and, when that flag is set, raises
                // BindingValidationError.
                if (ValidatesOnExceptions)
                    Silverlight.Hosting.PlugIn.Output.WriteLine("[Validation] " + ex.Message);
            }
        }
    }

    public static class BindingOperations
    {
        public static BindingExpressionBase SetBinding(DependencyObject target, DependencyProperty dp, BindingBase binding)
        {
            target.SetBindingCore(dp, (Binding)binding);
            // Each call returns a fresh, empty expression that is tied to neither the target nor
            // the binding. Silverlight instead returns a BindingExpression that exposes its
            // binding and its data item.
            return new BindingExpressionBase();
        }
    }
}
