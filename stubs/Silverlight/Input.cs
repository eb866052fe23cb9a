// Stand-in for Silverlight's System.Windows.Input and the routed event types.
namespace System.Windows
{
    /// <summary>
    /// Input argument types only hold what internal callers pass in, and no platform input is read,
    /// so key codes, modifiers and focus reflect whatever the surrounding code assigned.
    /// </summary>
    public class RoutedEvent
    {
        internal RoutedEvent(string name)
        {
            Name = name;
        }
        internal string Name { get; private set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
        internal virtual bool HandledCore { get { return false; } }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public ExceptionRoutedEventArgs(Exception errorException)
        {
            ErrorException = errorException;
        }
        public Exception ErrorException { get; private set; }
    }
}

namespace System.Windows.Input
{
    public enum Key
    {
        None = 0, Back = 1, Tab = 2, Enter = 3, Shift = 4, Ctrl = 5, Alt = 6, CapsLock = 7, Escape = 8, Space = 9,
        PageUp = 10, PageDown = 11, End = 12, Home = 13, Left = 14, Up = 15, Right = 16, Down = 17, Insert = 18, Delete = 19,
        D0 = 20, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 30, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 56, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        NumPad0 = 68, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
        Multiply = 78, Add, Subtract, Decimal, Divide,
        Unknown = 255
    }

    [Flags]
    public enum ModifierKeys
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Windows = 8,
        Apple = 8
    }

    public static class Keyboard
    {
        /// <summary>The modifiers held while the current input is delivered.</summary>
        public static ModifierKeys Modifiers { get; internal set; }
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key)
        {
            Key = key;
        }
        public Key Key { get; private set; }
        /// <summary>
        /// Returns the Key enum value itself, whereas Silverlight reports the platform's native key
        /// code here.
        /// </summary>
        public int PlatformKeyCode { get { return (int)Key; } }
        public bool Handled { get; set; }
        internal override bool HandledCore { get { return Handled; } }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
        internal Point Position;

        internal MouseEventArgs(Point position)
        {
            Position = position;
        }

        /// <summary>The pointer relative to the element (root coordinates for null).</summary>
        public Point GetPosition(UIElement relativeTo)
        {
            if (relativeTo == null)
                return Position;
            // Only offsets by the element's RootOrigin, whereas Silverlight also maps the point
            // through the element's render transforms.
            var origin = relativeTo.RootOrigin;
            return new Point(Position.X - origin.X, Position.Y - origin.Y);
        }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public class MouseButtonEventArgs : MouseEventArgs
    {
        internal MouseButtonEventArgs(Point position) : base(position) { }
        public bool Handled { get; set; }
        public int ClickCount { get; internal set; }
        internal override bool HandledCore { get { return Handled; } }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public sealed class Cursor
    {
        internal Cursor(string name)
        {
            Name = name;
        }
        internal string Name { get; private set; }
    }

    public static class Cursors
    {
        public static Cursor Arrow { get; } = new Cursor("Arrow");
        public static Cursor Wait { get; } = new Cursor("Wait");
        public static Cursor Hand { get; } = new Cursor("Hand");
        public static Cursor IBeam { get; } = new Cursor("IBeam");
        public static Cursor None { get; } = new Cursor("None");
    }

    public static class FocusManager
    {
        internal static UIElement Focused;

        public static object GetFocusedElement()
        {
            return Focused;
        }
    }
}
