// Stand-in for Silverlight's UIElement, FrameworkElement and Control: the element tree, name
// scopes, routed events, focus and Loaded. There is no layout and no rendering.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    public abstract class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));
        public static readonly DependencyProperty RenderTransformProperty = DependencyProperty.Register("RenderTransform", typeof(Transform), typeof(UIElement), new PropertyMetadata(null));
        public static readonly DependencyProperty IsHitTestVisibleProperty = DependencyProperty.Register("IsHitTestVisible", typeof(bool), typeof(UIElement), new PropertyMetadata(true));
        public static readonly DependencyProperty AllowDropProperty = DependencyProperty.Register("AllowDrop", typeof(bool), typeof(UIElement), new PropertyMetadata(false));

        public static readonly RoutedEvent KeyDownEvent = new RoutedEvent("KeyDown");
        public static readonly RoutedEvent KeyUpEvent = new RoutedEvent("KeyUp");
        public static readonly RoutedEvent GotFocusEvent = new RoutedEvent("GotFocus");
        public static readonly RoutedEvent LostFocusEvent = new RoutedEvent("LostFocus");
        public static readonly RoutedEvent MouseLeftButtonDownEvent = new RoutedEvent("MouseLeftButtonDown");
        public static readonly RoutedEvent MouseLeftButtonUpEvent = new RoutedEvent("MouseLeftButtonUp");
        public static readonly RoutedEvent MouseRightButtonDownEvent = new RoutedEvent("MouseRightButtonDown");
        public static readonly RoutedEvent MouseRightButtonUpEvent = new RoutedEvent("MouseRightButtonUp");
        public static readonly RoutedEvent MouseMoveEvent = new RoutedEvent("MouseMove");
        public static readonly RoutedEvent MouseEnterEvent = new RoutedEvent("MouseEnter");
        public static readonly RoutedEvent MouseLeaveEvent = new RoutedEvent("MouseLeave");

        private readonly Dictionary<RoutedEvent, List<KeyValuePair<Delegate, bool>>> _handlers = new Dictionary<RoutedEvent, List<KeyValuePair<Delegate, bool>>>();
        internal static UIElement MouseCaptured;

        internal UIElement VisualParent { get; set; }

        internal override DependencyObject InheritanceParent
        {
            get { return VisualParent; }
        }

        /// <summary>The elements this one holds (panel children, content, items, template parts).</summary>
        internal virtual IEnumerable<UIElement> VisualChildren
        {
            get { return Enumerable.Empty<UIElement>(); }
        }

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        public Transform RenderTransform
        {
            get { return (Transform)GetValue(RenderTransformProperty); }
            set { SetValue(RenderTransformProperty, value); }
        }

        public bool IsHitTestVisible
        {
            get { return (bool)GetValue(IsHitTestVisibleProperty); }
            set { SetValue(IsHitTestVisibleProperty, value); }
        }

        public bool AllowDrop
        {
            get { return (bool)GetValue(AllowDropProperty); }
            set { SetValue(AllowDropProperty, value); }
        }

        /// <summary>
        /// This stub always gives an empty Size because nothing is measured, while Silverlight
        /// holds the size computed by the last measure pass.
        /// </summary>
        public Size DesiredSize { get { return new Size(); } }

        /// <summary>
        /// With no layout, each element gets synthetic bounds for hit testing: numbered depth first
        /// from its top-level root, element k with n elements in its subtree covers the square from
        /// (10k, 10k) to (10(k + n) - 5, 10(k + n) - 5). The point (10k, 10k) thus hits element k
        /// and its ancestors only, and neighbours lie more than a drag threshold apart.
        /// </summary>
        internal virtual Point RootOrigin
        {
            get
            {
                var top = this;
                while (top.VisualParent != null)
                    top = top.VisualParent;
                var index = 0;
                foreach (var e in top.SelfAndDescendants())
                {
                    if (e == this)
                        break;
                    index++;
                }
                return new Point(index * SyntheticSpacing, index * SyntheticSpacing);
            }
        }

        private const double SyntheticSpacing = 10;

        /// <summary>The side of this element's synthetic bounds (see RootOrigin).</summary>
        internal double SyntheticSize
        {
            get { return (SelfAndDescendants().Count() - 0.5) * SyntheticSpacing; }
        }

        internal Rect SyntheticBounds
        {
            get
            {
                var origin = RootOrigin;
                return new Rect(origin.X, origin.Y, SyntheticSize, SyntheticSize);
            }
        }

        public void AddHandler(RoutedEvent routedEvent, Delegate handler, bool handledEventsToo)
        {
            List<KeyValuePair<Delegate, bool>> list;
            if (!_handlers.TryGetValue(routedEvent, out list))
                _handlers[routedEvent] = list = new List<KeyValuePair<Delegate, bool>>();
            list.Add(new KeyValuePair<Delegate, bool>(handler, handledEventsToo));
        }

        public void RemoveHandler(RoutedEvent routedEvent, Delegate handler)
        {
            List<KeyValuePair<Delegate, bool>> list;
            if (_handlers.TryGetValue(routedEvent, out list))
            {
                var index = list.FindLastIndex(p => Equals(p.Key, handler));
                if (index >= 0)
                    list.RemoveAt(index);
            }
        }

        /// <summary>Raises a routed event here and bubbles it up through the parents.</summary>
        internal void RaiseRoutedEvent(RoutedEvent routedEvent, RoutedEventArgs args)
        {
            if (args.OriginalSource == null)
                args.OriginalSource = this;
            for (var element = this; element != null; element = element.VisualParent)
            {
                element.OnRoutedEvent(routedEvent, args);
                List<KeyValuePair<Delegate, bool>> list;
                if (!element._handlers.TryGetValue(routedEvent, out list))
                    continue;
                foreach (var pair in list.ToArray())
                    if (pair.Value || !args.HandledCore)
                        pair.Key.DynamicInvoke(element, args);
            }
        }

        /// <summary>Raises a routed event on this element alone.</summary>
        internal void RaiseDirectEvent(RoutedEvent routedEvent, RoutedEventArgs args)
        {
            List<KeyValuePair<Delegate, bool>> list;
            if (_handlers.TryGetValue(routedEvent, out list))
                foreach (var pair in list.ToArray())
                    pair.Key.DynamicInvoke(this, args);
        }

        internal virtual void OnRoutedEvent(RoutedEvent routedEvent, RoutedEventArgs args)
        {
        }

        public event KeyEventHandler KeyDown { add { AddHandler(KeyDownEvent, value, false); } remove { RemoveHandler(KeyDownEvent, value); } }
        public event KeyEventHandler KeyUp { add { AddHandler(KeyUpEvent, value, false); } remove { RemoveHandler(KeyUpEvent, value); } }
        public event RoutedEventHandler GotFocus { add { AddHandler(GotFocusEvent, value, false); } remove { RemoveHandler(GotFocusEvent, value); } }
        public event RoutedEventHandler LostFocus { add { AddHandler(LostFocusEvent, value, false); } remove { RemoveHandler(LostFocusEvent, value); } }
        public event MouseButtonEventHandler MouseLeftButtonDown { add { AddHandler(MouseLeftButtonDownEvent, value, false); } remove { RemoveHandler(MouseLeftButtonDownEvent, value); } }
        public event MouseButtonEventHandler MouseLeftButtonUp { add { AddHandler(MouseLeftButtonUpEvent, value, false); } remove { RemoveHandler(MouseLeftButtonUpEvent, value); } }
        public event MouseButtonEventHandler MouseRightButtonDown { add { AddHandler(MouseRightButtonDownEvent, value, false); } remove { RemoveHandler(MouseRightButtonDownEvent, value); } }
        public event MouseButtonEventHandler MouseRightButtonUp { add { AddHandler(MouseRightButtonUpEvent, value, false); } remove { RemoveHandler(MouseRightButtonUpEvent, value); } }
        public event MouseEventHandler MouseMove { add { AddHandler(MouseMoveEvent, value, false); } remove { RemoveHandler(MouseMoveEvent, value); } }
        public event MouseEventHandler MouseEnter { add { AddHandler(MouseEnterEvent, value, false); } remove { RemoveHandler(MouseEnterEvent, value); } }
        public event MouseEventHandler MouseLeave { add { AddHandler(MouseLeaveEvent, value, false); } remove { RemoveHandler(MouseLeaveEvent, value); } }

        /// <summary>
        /// Capture is always granted here and simply taken from whichever element held it.
        /// Silverlight can refuse it and return false, for instance while another element holds the
        /// capture.
        /// </summary>
        public bool CaptureMouse()
        {
            MouseCaptured = this;
            return true;
        }

        public void ReleaseMouseCapture()
        {
            if (MouseCaptured == this)
                MouseCaptured = null;
        }

        /// <summary>
        /// This method and the two below have empty bodies, so no measure or arrange pass runs and
        /// none of them raises LayoutUpdated. In Silverlight they drive the layout system.
        /// </summary>
        public void UpdateLayout()
        {
        }

        public void InvalidateArrange()
        {
        }

        public void InvalidateMeasure()
        {
        }

        /// <summary>
        /// Offsets come from the synthetic origins described at RootOrigin, not from arranged
        /// positions as in Silverlight. A null visual is measured from the point (0, 0).
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            var from = RootOrigin;
            var to = visual == null ? new Point() : visual.RootOrigin;
            return new TranslateTransform { X = from.X - to.X, Y = from.Y - to.Y };
        }

        /// <summary>This element and all below it, depth first.</summary>
        internal IEnumerable<UIElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in VisualChildren.ToArray())
                if (child != null)
                    foreach (var d in child.SelfAndDescendants())
                        yield return d;
        }

        /// <summary>Makes this element the parent of a child it has taken in.</summary>
        internal void Adopt(object child)
        {
            var element = child as UIElement;
            if (element == null)
                return;
            element.VisualParent = this;
            if (this is FrameworkElement fe && fe.IsLoaded)
                FrameworkElement.RaiseLoadedTree(element);
        }

        internal void Disown(object child)
        {
            var element = child as UIElement;
            if (element == null || element.VisualParent != this)
                return;
            // The focus leaves an element taken out of the tree.
            for (var e = FocusManager.Focused; e != null; e = e.VisualParent)
                if (e == element)
                    FocusManager.Focused = null;
            element.VisualParent = null;
        }

        /// <summary>The change of a property that holds a child: the old one leaves, the new one is taken in.</summary>
        internal static void Reparent(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var parent = (UIElement)d;
            parent.Disown(e.OldValue);
            parent.Adopt(e.NewValue);
        }
    }

    public abstract class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty TagProperty = DependencyProperty.Register("Tag", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(FrameworkElement), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty StyleProperty = DependencyProperty.Register("Style", typeof(Style), typeof(FrameworkElement), new PropertyMetadata(null));
        public static readonly DependencyProperty MarginProperty = DependencyProperty.Register("Margin", typeof(Thickness), typeof(FrameworkElement), new PropertyMetadata(new Thickness()));
        public static readonly DependencyProperty CursorProperty = DependencyProperty.Register("Cursor", typeof(Cursor), typeof(FrameworkElement), new PropertyMetadata(null));

        private ResourceDictionary _resources;
        internal Dictionary<string, object> NameScope;

        static FrameworkElement()
        {
            DataContextProperty.Inherits = true;
        }

        public object DataContext { get { return GetValue(DataContextProperty); } set { SetValue(DataContextProperty, value); } }
        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        /// <summary>
        /// MinWidth, MinHeight, MaxWidth, MaxHeight, the two alignments and FlowDirection are plain
        /// properties here, with no dependency property behind them, so they take no binding and
        /// raise no change callback. In Silverlight each is a dependency property.
        /// </summary>
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public object Tag { get { return GetValue(TagProperty); } set { SetValue(TagProperty, value); } }
        public string Name { get { return (string)GetValue(NameProperty); } set { SetValue(NameProperty, value); } }
        public Style Style { get { return (Style)GetValue(StyleProperty); } set { SetValue(StyleProperty, value); } }
        public Thickness Margin { get { return (Thickness)GetValue(MarginProperty); } set { SetValue(MarginProperty, value); } }
        public Cursor Cursor { get { return (Cursor)GetValue(CursorProperty); } set { SetValue(CursorProperty, value); } }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public FlowDirection FlowDirection { get; set; }

        public ResourceDictionary Resources
        {
            get { return _resources ?? (_resources = new ResourceDictionary()); }
            set { _resources = value; }
        }

        public DependencyObject Parent
        {
            get { return VisualParent; }
        }

        /// <summary>
        /// This stub returns Width, or 0 when Width is unset. Silverlight reports the size produced
        /// by layout, which can differ from Width because of alignment, margins and min/max limits.
        /// </summary>
        public double ActualWidth
        {
            get { return double.IsNaN(Width) ? 0 : Width; }
        }

        public double ActualHeight
        {
            get { return double.IsNaN(Height) ? 0 : Height; }
        }

        internal bool IsLoaded { get; private set; }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event EventHandler LayoutUpdated;
        public event SizeChangedEventHandler SizeChanged;

        public virtual void OnApplyTemplate()
        {
        }

        public BindingExpressionBase SetBinding(DependencyProperty dp, Binding binding)
        {
            return BindingOperations.SetBinding(this, dp, binding);
        }

        /// <summary>Looks the name up in the nearest name scope, then below this element.</summary>
        public object FindName(string name)
        {
            for (UIElement e = this; e != null; e = e.VisualParent)
            {
                object found;
                if (e is FrameworkElement fe && fe.NameScope != null && fe.NameScope.TryGetValue(name, out found))
                    return found;
            }
            // This fallback search by Name below the element reaches past name scopes.
            // Silverlight's FindName looks only in the name scope and returns null for names not
            // registered there.
            return SelfAndDescendants().OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
        }

        /// <summary>Raises Loaded on the element and everything below it, once each.</summary>
        internal static void RaiseLoadedTree(UIElement root)
        {
            foreach (var fe in root.SelfAndDescendants().OfType<FrameworkElement>().ToArray())
                if (!fe.IsLoaded)
                {
                    fe.IsLoaded = true;
                    fe.Loaded?.Invoke(fe, new RoutedEventArgs { OriginalSource = fe });
                }
        }

        /// <summary>A layout pass over the element and everything below it: LayoutUpdated is raised on each.</summary>
        internal static void RaiseLayoutUpdated(UIElement root)
        {
            foreach (var fe in root.SelfAndDescendants().OfType<FrameworkElement>().Where(e => e.IsLoaded).ToArray())
                fe.LayoutUpdated?.Invoke(fe, EventArgs.Empty);
        }

        internal static void RaiseUnloadedTree(UIElement root)
        {
            foreach (var fe in root.SelfAndDescendants().OfType<FrameworkElement>().ToArray())
                if (fe.IsLoaded)
                {
                    fe.IsLoaded = false;
                    fe.Unloaded?.Invoke(fe, new RoutedEventArgs { OriginalSource = fe });
                }
        }

        internal object FindResource(object key)
        {
            for (UIElement e = this; e != null; e = e.VisualParent)
                if (e is FrameworkElement fe && fe._resources != null && fe._resources.Contains(key))
                    return fe._resources[key];
            var app = Application.Current;
            return app != null && app.Resources.Contains(key) ? app.Resources[key] : null;
        }
    }

    public enum FlowDirection { LeftToRight, RightToLeft }

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; internal set; }
        public Size PreviousSize { get; internal set; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(Control), new PropertyMetadata(null));
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(Control), new PropertyMetadata(null));
        public static readonly DependencyProperty TemplateProperty = DependencyProperty.Register("Template", typeof(ControlTemplate), typeof(Control), new PropertyMetadata(null));
        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Register("FontWeight", typeof(FontWeight), typeof(Control), new PropertyMetadata(FontWeights.Normal));

        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        public ControlTemplate Template { get { return (ControlTemplate)GetValue(TemplateProperty); } set { SetValue(TemplateProperty, value); } }
        public FontWeight FontWeight { get { return (FontWeight)GetValue(FontWeightProperty); } set { SetValue(FontWeightProperty, value); } }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public double FontSize { get; set; } = 11;
        public FontFamily FontFamily { get; set; }
        public FontStyle FontStyle { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }
        public bool IsTabStop { get; set; } = true;
        public int TabIndex { get; set; }
        protected object DefaultStyleKey { get; set; }

        public event DependencyPropertyChangedEventHandler IsEnabledChanged;

        internal override void OnValueChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnValueChanged(e);
            if (e.Property == IsEnabledProperty)
                IsEnabledChanged?.Invoke(this, e);
        }

        /// <summary>
        /// This stub always returns true, runs OnApplyTemplate on every call and builds no tree
        /// from Template. Silverlight builds the template's visual tree and returns whether it was
        /// applied.
        /// </summary>
        public bool ApplyTemplate()
        {
            OnApplyTemplate();
            return true;
        }

        /// <summary>
        /// The lookup goes through FindName, so it can return elements outside the control's
        /// template. Silverlight's GetTemplateChild looks only in the applied template's name
        /// scope.
        /// </summary>
        protected DependencyObject GetTemplateChild(string childName)
        {
            return FindName(childName) as DependencyObject;
        }

        /// <summary>Moves the keyboard focus here, raising LostFocus and GotFocus.</summary>
        public bool Focus()
        {
            // Focus is always granted here, whatever IsEnabled, IsTabStop or Visibility say.
            // Silverlight returns false and leaves the focus where it was when a control cannot
            // take it.
            var old = FocusManager.Focused;
            if (old == this)
                return true;
            FocusManager.Focused = this;
            if (old != null)
                old.RaiseRoutedEvent(LostFocusEvent, new RoutedEventArgs { OriginalSource = old });
            RaiseRoutedEvent(GotFocusEvent, new RoutedEventArgs { OriginalSource = this });
            return true;
        }

        internal override void OnRoutedEvent(RoutedEvent routedEvent, RoutedEventArgs args)
        {
            if (routedEvent == GotFocusEvent)
                OnGotFocus(args);
            else if (routedEvent == LostFocusEvent)
                OnLostFocus(args);
            else if (routedEvent == MouseLeftButtonDownEvent && args.OriginalSource == this)
                OnMouseLeftButtonDown((MouseButtonEventArgs)args);
            else if (routedEvent == KeyDownEvent)
                OnKeyDown((KeyEventArgs)args);
        }

        protected virtual void OnGotFocus(RoutedEventArgs e) { }
        protected virtual void OnLostFocus(RoutedEventArgs e) { }
        protected virtual void OnMouseLeftButtonDown(MouseButtonEventArgs e) { }
        protected virtual void OnKeyDown(KeyEventArgs e) { }
    }
}

namespace System.Windows
{
    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);
}
