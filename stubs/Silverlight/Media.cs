// Stand-in for Silverlight's System.Windows.Media (brushes, transforms, images, the visual tree
// helper, media playback types) and System.Windows.Media.Animation. Nothing is drawn or played:
// transforms compute, storyboards complete at once.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace System.Windows.Media
{
    /// <summary>
    /// Transforms here compute real point mappings, but easing, animations and storyboards only
    /// jump to their end values, so no timing or intermediate frames ever occur.
    /// </summary>
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return "#" + A.ToString("X2") + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color Blue { get { return Color.FromArgb(255, 0, 0, 255); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color LightGray { get { return Color.FromArgb(255, 211, 211, 211); } }
        public static Color DarkGray { get { return Color.FromArgb(255, 169, 169, 169); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    public abstract class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1;
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color)
        {
            Color = color;
        }
        public Color Color { get; set; }
        public override string ToString()
        {
            return Color.ToString();
        }
    }

    public abstract class ImageSource : DependencyObject
    {
    }

    public abstract class Geometry : DependencyObject
    {
    }

    public abstract class GeneralTransform : DependencyObject
    {
        public Point Transform(Point point)
        {
            return Apply(point);
        }

        internal abstract Point Apply(Point p);
        public abstract GeneralTransform Inverse { get; }

        public bool TryTransform(Point inPoint, out Point outPoint)
        {
            // Always succeeds, unlike Silverlight, where TryTransform returns false when the point
            // cannot be transformed.
            outPoint = Transform(inPoint);
            return true;
        }

        public Rect TransformBounds(Rect rect)
        {
            // Only the top-left and bottom-right corners are mapped, so under a rotation the
            // result is not the four-corner bounding box that Silverlight returns.
            var a = Transform(new Point(rect.Left, rect.Top));
            var b = Transform(new Point(rect.Right, rect.Bottom));
            return new Rect(a, b);
        }
    }

    public abstract class Transform : GeneralTransform
    {
        internal abstract Point Unapply(Point p);

        public override GeneralTransform Inverse
        {
            get { return new InverseTransform(this); }
        }

        private sealed class InverseTransform : Transform
        {
            private readonly Transform _of;
            public InverseTransform(Transform of) { _of = of; }
            internal override Point Apply(Point p) { return _of.Unapply(p); }
            internal override Point Unapply(Point p) { return _of.Apply(p); }
        }
    }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
        internal override Point Apply(Point p) { return new Point(p.X + X, p.Y + Y); }
        internal override Point Unapply(Point p) { return new Point(p.X - X, p.Y - Y); }
    }

    public sealed class ScaleTransform : Transform
    {
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(ScaleTransform), new PropertyMetadata(1.0));
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY", typeof(double), typeof(ScaleTransform), new PropertyMetadata(1.0));
        public double ScaleX { get { return (double)GetValue(ScaleXProperty); } set { SetValue(ScaleXProperty, value); } }
        public double ScaleY { get { return (double)GetValue(ScaleYProperty); } set { SetValue(ScaleYProperty, value); } }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        internal override Point Apply(Point p) { return new Point(CenterX + (p.X - CenterX) * ScaleX, CenterY + (p.Y - CenterY) * ScaleY); }
        internal override Point Unapply(Point p) { return new Point(CenterX + (p.X - CenterX) / ScaleX, CenterY + (p.Y - CenterY) / ScaleY); }
    }

    public sealed class RotateTransform : Transform
    {
        public double Angle { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        private Point Rotate(Point p, double degrees)
        {
            var r = degrees * Math.PI / 180;
            double x = p.X - CenterX, y = p.Y - CenterY;
            return new Point(CenterX + x * Math.Cos(r) - y * Math.Sin(r), CenterY + x * Math.Sin(r) + y * Math.Cos(r));
        }
        internal override Point Apply(Point p) { return Rotate(p, Angle); }
        internal override Point Unapply(Point p) { return Rotate(p, -Angle); }
    }

    public sealed class TransformCollection : PresentationFrameworkCollection<Transform>
    {
    }

    public sealed class TransformGroup : Transform
    {
        public TransformCollection Children { get; set; } = new TransformCollection();
        internal override Point Apply(Point p) { return Children.Aggregate(p, (q, t) => t.Apply(q)); }
        internal override Point Unapply(Point p) { return Children.Reverse().Aggregate(p, (q, t) => t.Unapply(q)); }
    }

    public enum MediaElementState
    {
        Closed = 0,
        Opening = 1,
        Buffering = 2,
        Playing = 3,
        Paused = 4,
        Stopped = 5,
        Individualizing = 6,
        AcquiringLicense = 7
    }

    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            return (reference as UIElement)?.VisualParent;
        }

        public static int GetChildrenCount(DependencyObject reference)
        {
            return reference is UIElement e ? e.VisualChildren.Count() : 0;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).VisualChildren.ElementAt(childIndex);
        }

        /// <summary>The visible elements under the point, topmost (deepest, last) first.</summary>
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree)
        {
            var roots = new List<UIElement> { subtree };
            if (subtree != null && subtree == Application.Current?.RootVisual)
                roots.AddRange(Controls.Primitives.Popup.OpenPopups.Where(p => p.Child != null).Select(p => p.Child));
            var hits = new List<UIElement>();
            foreach (var root in roots.Where(r => r != null))
                Collect(root, intersectingPoint, hits);
            hits.Reverse();
            return hits;
        }

        private static void Collect(UIElement element, Point point, List<UIElement> hits)
        {
            if (element.Visibility != Visibility.Visible)
                return;
            if (!element.SyntheticBounds.Contains(point))
                return;
            hits.Add(element);
            foreach (var child in element.VisualChildren.ToArray())
                Collect(child, point, hits);
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }
        public Uri UriSource { get; set; }
        public override string ToString()
        {
            return UriSource == null ? string.Empty : UriSource.OriginalString;
        }
    }
}

namespace System.Windows.Media.Animation
{
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }

    public interface IEasingFunction
    {
        double Ease(double normalizedTime);
    }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; }
        /// <summary>
        /// Returns the input unchanged for every subclass and EasingMode, whereas Silverlight
        /// applies the named curve.
        /// </summary>
        public double Ease(double normalizedTime) { return normalizedTime; }
    }

    public class QuinticEase : EasingFunctionBase { }
    public class CubicEase : EasingFunctionBase { }

    public abstract class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public event EventHandler Completed;
        internal void RaiseCompleted() { Completed?.Invoke(this, EventArgs.Empty); }
        internal virtual void ApplyFinalValue() { }
    }

    public sealed class TimelineCollection : PresentationFrameworkCollection<Timeline>
    {
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public double? By { get; set; }
        public IEasingFunction EasingFunction { get; set; }

        internal override void ApplyFinalValue()
        {
            var target = Storyboard.GetTargetCore(this);
            var path = Storyboard.GetTargetPropertyCore(this);
            // Only To is honoured and From and By are ignored, so a By-only animation leaves the
            // property untouched instead of ending at base plus By. The value is also set locally
            // rather than held as an animated value.
            if (target != null && path != null && To.HasValue)
            {
                if (path.Parameter is DependencyProperty dp)
                    target.SetValue(dp, To.Value);
                else
                    target.GetType().GetProperty(path.Path)?.SetValue(target, To.Value);
            }
        }
    }

    /// <summary>Runs to its end at once: final values are set and Completed is raised on the UI thread.</summary>
    public sealed class Storyboard : Timeline
    {
        private static readonly Dictionary<Timeline, DependencyObject> _targets = new Dictionary<Timeline, DependencyObject>();
        private static readonly Dictionary<Timeline, PropertyPath> _paths = new Dictionary<Timeline, PropertyPath>();

        public TimelineCollection Children { get; } = new TimelineCollection();

        public static void SetTarget(Timeline timeline, DependencyObject value) { _targets[timeline] = value; }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { _paths[element] = path; }
        /// <summary>
        /// Does nothing, so a timeline given only a target name is never applied, whereas
        /// Silverlight resolves the name when the storyboard begins.
        /// </summary>
        public static void SetTargetName(Timeline element, string name) { }

        internal static DependencyObject GetTargetCore(Timeline t)
        {
            DependencyObject target;
            return _targets.TryGetValue(t, out target) ? target : null;
        }

        internal static PropertyPath GetTargetPropertyCore(Timeline t)
        {
            PropertyPath path;
            return _paths.TryGetValue(t, out path) ? path : null;
        }

        public void Begin()
        {
            Dispatcher.BeginInvoke(() =>
            {
                foreach (var child in Children)
                {
                    // A nested Storyboard child gets the base no-op ApplyFinalValue, so its own
                    // children are never applied or completed, unlike in Silverlight.
                    child.ApplyFinalValue();
                    child.RaiseCompleted();
                }
                RaiseCompleted();
            });
        }

        /// <summary>
        /// Empty, so values already set by Begin stay, whereas Silverlight's Stop returns animated
        /// properties to their base values.
        /// </summary>
        public void Stop() { }
        public void Pause() { }
        public void Resume() { }
    }
}
