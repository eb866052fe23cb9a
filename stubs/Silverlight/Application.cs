// Stand-in for Silverlight's Application, Deployment, MessageBox and the plug-in host surface
// (SilverlightHost, Content). Silverlight.Hosting.PlugIn is what the host program calls to run the
// application: it is the stand-in's own door, not a Silverlight type.
using System.Collections.Generic;
using System.IO;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class StartupEventArgs : EventArgs
    {
        internal StartupEventArgs(IDictionary<string, string> initParams)
        {
            InitParams = initParams;
        }
        public IDictionary<string, string> InitParams { get; private set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        private UIElement _rootVisual;

        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            Host = new SilverlightHost();
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }
        public SilverlightHost Host { get; private set; }

        public UIElement RootVisual
        {
            get { return _rootVisual; }
            set
            {
                if (_rootVisual != null)
                    throw new InvalidOperationException("RootVisual can be set only once");
                _rootVisual = value;
                FrameworkElement.RaiseLoadedTree(value);
            }
        }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Markup.XamlLoader.LoadComponent(component, resourceLocator);
        }

        internal void RaiseStartup(IDictionary<string, string> initParams)
        {
            Host.InitParams = initParams;
            Startup?.Invoke(this, new StartupEventArgs(initParams));
        }

        internal void RaiseExit()
        {
            Exit?.Invoke(this, EventArgs.Empty);
        }

        internal static void ReportUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            if (Current != null && Current.UnhandledException != null)
                Current.UnhandledException(Current, args);
            if (!args.Handled)
                Silverlight.Hosting.PlugIn.Fail(ex);
        }
    }

    public class Deployment : DependencyObject
    {
        private static readonly Deployment _current = new Deployment();
        public static Deployment Current
        {
            get { return _current; }
        }
    }

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    /// <summary>
    /// Modal: prints the box and waits for the user's answer line ("ok" or "cancel").
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var answer = Silverlight.Hosting.PlugIn.Ask("[MessageBox] " + caption + "\n" + messageBoxText + "\n" +
                (button == MessageBoxButton.OK ? "[answer: ok]" : "[answer: ok | cancel]"));
            if (button == MessageBoxButton.OKCancel && (answer == null || answer.Trim().Equals("cancel", StringComparison.OrdinalIgnoreCase)))
                return MessageBoxResult.Cancel;
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public SilverlightHost()
        {
            Content = new Content();
            InitParams = new Dictionary<string, string>();
        }
        public Content Content { get; private set; }
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public class Content
    {
        public double ActualWidth
        {
            get { return 1024; }
        }
        public double ActualHeight
        {
            get { return 768; }
        }
        public event EventHandler Resized;
    }
}

namespace Silverlight.Hosting
{
    using System;
    using System.Windows;

    /// <summary>
    /// The host program's side of the plug-in stand-in: it creates the application on the UI
    /// thread, raises Startup and Exit, and supplies the console the modal boxes use.
    /// </summary>
    public static class PlugIn
    {
        /// <summary>Where modal boxes and dialogs print.</summary>
        public static TextWriter Output { get; set; } = TextWriter.Synchronized(Console.Out);

        /// <summary>Shows the prompt and reads the user's answer line (null when input ended).</summary>
        public static Func<string, string> Ask { get; set; } = prompt =>
        {
            Output.WriteLine(prompt);
            return Console.ReadLine();
        };

        /// <summary>Called with an exception nothing handled; the default prints it.</summary>
        public static Action<Exception> Failed { get; set; }

        /// <summary>Runs work on the UI thread.</summary>
        public static void Invoke(Action work)
        {
            Deployment.Current.Dispatcher.BeginInvoke(work);
        }

        public static void Start(Func<Application> createApplication, System.Collections.Generic.IDictionary<string, string> initParams)
        {
            Invoke(() => createApplication().RaiseStartup(initParams));
        }

        public static void Exit()
        {
            Invoke(() => Application.Current?.RaiseExit());
        }

        /// <summary>
        /// A key pressed with the modifiers held: KeyDown goes to the element given, else the focused
        /// element, else the root visual, and bubbles up. Returns whether a handler handled it.
        /// </summary>
        public static bool PressKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers, UIElement target = null)
        {
            target = target ?? System.Windows.Input.FocusManager.Focused ?? Application.Current?.RootVisual;
            var args = new System.Windows.Input.KeyEventArgs(key);
            System.Windows.Input.Keyboard.Modifiers = modifiers;
            try
            {
                target.RaiseRoutedEvent(UIElement.KeyDownEvent, args);
            }
            finally
            {
                System.Windows.Input.Keyboard.Modifiers = System.Windows.Input.ModifierKeys.None;
            }
            return args.Handled;
        }

        internal static void Fail(Exception ex)
        {
            if (Failed != null)
                Failed(ex);
            else
                Output.WriteLine("[Unhandled] " + ex);
        }
    }
}
